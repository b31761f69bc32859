/*
 * Base behaviour for path analysis rows: a show/hide toggle with on and off sprites, and a color
 * button whose image color is the row's current color. Subclasses override the virtual methods to
 * apply both to their own paths.
 */
using Solrelia.PathAnalysis;
using UnityEngine;
using UnityEngine.UI;
using XR.Utility;

public class PathAnalysisDetailsRow : MonoBehaviour
{
    [SerializeField]
    private Image _pathColorButtonImage = null;
    [SerializeField]
    private Image _pathVisualsButtonImage = null;
    [SerializeField]
    private Sprite _pathVisualsOffSprite = null;
    [SerializeField]
    private Sprite _pathVisualsOnSprite = null;

    /// <summary>
    /// Starts visible; ResetUIState restores this and puts back the on sprite.
    /// </summary>
    private bool _linkedContentCurrentlyVisible = true;

    public bool LinkedContentCurrentlyVisible { get { return _linkedContentCurrentlyVisible; } }

    public void ResetUIState()
    {
        _linkedContentCurrentlyVisible = true;

        _pathVisualsButtonImage.sprite = _pathVisualsOnSprite;
    }

    public virtual void OnShowHidePathDisplayButtonPressed()
    {
        _linkedContentCurrentlyVisible = !_linkedContentCurrentlyVisible;

        _pathVisualsButtonImage.sprite = _linkedContentCurrentlyVisible ? _pathVisualsOnSprite : _pathVisualsOffSprite;
    }

    public void OnPathColorButtonPressed()
    {
        // The button image's color seeds the shared picker. Passing this lets the picker call the
        // virtual UpdatePathDisplayColor, so any subclass override runs.
        PathAnalysisManager.Instance.Panel.ColorPickerPanel.ShowPanel(_pathColorButtonImage.color, this);
    }

    public virtual void UpdatePathDisplayColor(Color color)
    {
        _pathColorButtonImage.color = color;
    }
}
