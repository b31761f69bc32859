/*
 * Scrolls a text RectTransform to the left in a coroutine for as long as scrolling is active. Once
 * the text has moved past its own width, it jumps back to its start and pauses one second.
 * ScrollText records the start position and raises _currentlyScrolling, which stops a second
 * coroutine from running at the same time. When scrolling ends, or the component is disabled, the
 * text is put back at that start position.
 */
using System.Collections;
using UnityEngine;

public class HorizontalTextScroller : MonoBehaviour
{
    [SerializeField]
    private float _scrollSpeed = 1f;
    [SerializeField]
    private float _minSizeToScroll = 1f;
    [SerializeField]
    private RectTransform _textToScrollRect = default;
    [SerializeField]
    private bool _allowZeroSize = true;

    private bool _textScrollingActive;
    private bool _currentlyScrolling;
    private Vector2 _scrollStartPos;
    public void SetTextScrollingActive(bool active)
    {
        // A zero threshold with zero size disallowed is replaced by this object's own rect width,
        // so the text scrolls only when it is wider than its container.
        if (_minSizeToScroll == 0 && !_allowZeroSize)
        {
            _minSizeToScroll = GetComponent<RectTransform>().rect.width;
        }
        _textScrollingActive = active;
        if (active)
        {
            StartCoroutine(ScrollText());
        }
    }

    public void SetMinSizeToScroll(float minSize)
    {
        _minSizeToScroll = minSize;
    }

    private void OnDisable()
    {
        if (_currentlyScrolling)
        {
            // Deactivating the GameObject stops the coroutine, so its own final reset never runs;
            // the position and flag are restored here instead.
            _textToScrollRect.anchoredPosition = _scrollStartPos;
            _currentlyScrolling = false;
        }
    }

    private IEnumerator ScrollText()
    {
        // A call made while a scroll is already running ends at once, so repeated activation never
        // stacks coroutines.
        if (_currentlyScrolling == true)
        {
            yield break;
        }

        _currentlyScrolling = true;
        Vector2 startPos = _textToScrollRect.anchoredPosition;
        _scrollStartPos = startPos;
        // Text narrower than the threshold is left in place and the busy flag is cleared.
        if (_textToScrollRect.sizeDelta.x < _minSizeToScroll)
        {
            _currentlyScrolling = false;
            yield break;
        }
        yield return new WaitForSeconds(1f);
        do
        {
            _textToScrollRect.anchoredPosition = new Vector2(_textToScrollRect.anchoredPosition.x - _scrollSpeed * Time.deltaTime, startPos.y);
            // Restarts once the sum drops below -5: with a width of 200, the position reaching
            // -206 gives -6, so the text jumps back to startPos.
            if (_textToScrollRect.sizeDelta.x + _textToScrollRect.anchoredPosition.x < -5f)
            {
                _textToScrollRect.anchoredPosition = startPos;
                yield return new WaitForSeconds(1f);
            }
            yield return null;
        }
        while (_textScrollingActive);

        _textToScrollRect.anchoredPosition = startPos;
        _currentlyScrolling = false;
    }
}
