/*
 * Slides an info banner in and out by animating its RectTransform pivot. ShowInfo sets the text
 * and either starts opening or, if the banner is already shown, pushes back the hide time. Update
 * runs a state machine: opening, then showing for showTime seconds, then closing. Hide jumps
 * straight to closing. Instance holds the most recently awakened copy.
 */
using UnityEngine;
using UnityEngine.UI;

public class InfoViewModel : MonoBehaviour
{
    public static InfoViewModel Instance { get; private set; }

    public Text infoText;
    public float showTime = 3;

    private float _hideTime;
    private bool _isClosing;
    private bool _isOpening;
    private bool _isShowing;

    /// <summary>
    /// Pivot y runs from -0.3 when hidden to 1 when fully shown.
    /// </summary>
    private Vector2 _pivot = new Vector2(0.5f, -0.3f);
    private RectTransform _rectTransform;

    public void Hide()
    {
        if (_isShowing || _isOpening)
        {
            _isOpening = false;
            _isShowing = false;
            _isClosing = true;
        }
    }

    public void ShowInfo(string message)
    {
        infoText.text = message;
        if (_isShowing)
        {
            // Repeated messages while shown restart the full showTime countdown from now.
            _hideTime = Time.time + showTime;
        }
        else
        {
            _isOpening = true;
        }
    }

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        _rectTransform = GetComponent<RectTransform>();
        _rectTransform.pivot = _pivot;
    }

    private void Update()
    {
        if (_isOpening)
        {
            // Opens at 4 units per second, so the 1.3 span takes about 0.33 s. Closing below moves
            // at 2 per second and takes about 0.65 s.
            _pivot.y += Time.deltaTime * 4;
            if (_pivot.y >= 1)
            {
                _pivot.y = 1;
                _isOpening = false;
                _isShowing = true;
                // The display timer starts only once the banner is fully open.
                _hideTime = Time.time + showTime;
            }

            _rectTransform.pivot = _pivot;
        }
        else if (_isShowing)
        {
            if (Time.time > _hideTime)
            {
                _isShowing = false;
                _isClosing = true;
            }
        }
        else if (_isClosing)
        {
            _pivot.y -= Time.deltaTime * 2;
            if (_pivot.y < -0.3f)
            {
                _pivot.y = -0.3f;
                _isClosing = false;
            }

            _rectTransform.pivot = _pivot;
        }
    }
}
