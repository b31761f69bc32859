/*
 * Positions a tooltip at the owner's bottom-left corner, then shows it after a delay and hides it
 * after a display time. Two timestamps drive this, each polled in Update, with zero meaning no
 * timer is pending. ShowTooltip sets the text, arms a timer and enables the component so that
 * Update runs. HideTooltip clears both timers, hides the root and disables the component again.
 */
using UnityEngine;
using UnityEngine.UI;

public class MenuTipViewModel : MonoBehaviour
{
    [SerializeField]
    private GameObject toolTipRoot = default;

    [SerializeField]
    private Text titleText = default;

    [SerializeField]
    private Text descriptionText = default;

    [SerializeField]
    private float tooltipDelayTime = 1f;
    
    [SerializeField]
    private float tooltipShowTime = 5f;

    /// <summary>
    /// Time.time at which the hidden tooltip appears; zero when no delay is pending.
    /// </summary>
    private float _tipDelayTime;
    /// <summary>
    /// Time.time at which the visible tooltip hides; zero when no hide is pending.
    /// </summary>
    private float _tipShowTime;
    
    public void ShowTooltip(string title, string description, Transform owner)
    {
        titleText.text = title;
        descriptionText.text = description;

        // The owner must be a RectTransform or the cast throws; its local rect corner is turned
        // into a world point by TransformPoint.
        Vector3 ownerPos = new Vector3(
            ((RectTransform) owner).rect.xMin,
            ((RectTransform) owner).rect.yMin,
            0
        );
        transform.position = owner.TransformPoint( ownerPos );

        // A tooltip already on screen only has its hide time pushed back, with no new delay.
        if (toolTipRoot.activeInHierarchy)
            _tipShowTime = Time.time + tooltipShowTime;
        else
            _tipDelayTime = Time.time + tooltipDelayTime;

        enabled = true;
    }

    public void HideTooltip()
    {
        if (!enabled)
            return;

        try
        {
            _tipDelayTime = 0f;
            _tipShowTime = 0f;
            toolTipRoot.SetActive(false);
            enabled = false;
        }
        catch (System.Exception e)
        {
            Debug.LogError("Exception: " + e.Message);
        }
    }

    void Update()
    {
        // Example: shown at Time.time 10 with a 1-second delay and 5-second show time, the root
        // appears after 11 and hides after 16.
        if (_tipDelayTime > 0f && Time.time > _tipDelayTime)
        {
            _tipDelayTime = 0f;
            _tipShowTime = Time.time + tooltipShowTime;
            toolTipRoot.SetActive(true);
        }

        if (_tipShowTime > 0f && Time.time > _tipShowTime)
        {
            _tipShowTime = 0f;
            toolTipRoot.SetActive(false);
        }
    }

    void OnDisable()
    {
        toolTipRoot.SetActive(false);
    }
}
