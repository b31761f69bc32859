using System;
using TMPro;
using UnityEngine;

/// <summary>
///     UI Element for displaying and interacting with a file's cache status.
/// </summary>
public class FileCacheStatusIndicatorButton : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI _cachedStatusTextLabel;

    [SerializeField] private Sprite _downloadIcon;
    [SerializeField] private string _downloadPromptString;

    [SerializeField] private Sprite _deleteIcon;
    [SerializeField] private string _deletePromptString;

    [SerializeField] private Sprite _cachedIcon;

    [SerializeField] private ModelButtonIconTooltip _hoverDisplayTooltip;

    /// <summary>
    /// Either action may be null; a press then does nothing.
    /// </summary>
    private Action _downloadAction;
    private Action _deleteAction;

    private bool _linkedContentIsCached = false;

    public void SetActions(Action downloadAction, Action deleteAction)
    {
        _downloadAction = downloadAction;
        _deleteAction = deleteAction;
    }

    /// <summary>
    ///     Update this element to show whether the linked file is cached or not.
    /// </summary>
    /// <param name="fileIsCached">True if the file is cached, false otherwise.</param>
    public void SetFileCachedStatus(bool fileIsCached)
    {
        _linkedContentIsCached = fileIsCached;

        Sprite hoverDisplaySprite = _linkedContentIsCached ? _cachedIcon : _downloadIcon;
        // When the file is not cached, both tooltip states show the download icon.
        Sprite hoverDeleteSprite = _linkedContentIsCached ? _deleteIcon : _downloadIcon;

        // The label names the action a press will take, not the current state: when the file is
        // cached, it shows the delete prompt.
        _cachedStatusTextLabel.text = _linkedContentIsCached ? _deletePromptString : _downloadPromptString;

        if (_hoverDisplayTooltip != null)
            _hoverDisplayTooltip.SetSprites(hoverDisplaySprite, hoverDeleteSprite);
    }

    // Called by UnityEvent.
    public void OnButtonPressed()
    {
        // The branch follows the last value passed to SetFileCachedStatus, so that must be called
        // after each download or delete.
        if (_linkedContentIsCached)
        {
            _deleteAction?.Invoke();
        }
        else
        {
            _downloadAction?.Invoke();
        }
    }
}
