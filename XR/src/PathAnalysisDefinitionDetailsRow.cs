/*
 * Row for a whole path analysis definition. It extends the base row so that its visibility toggle
 * and color apply to every path in the linked analysis. SetLinkedInstance must run first, because
 * every other method reads the linked analysis.
 */
using Solrelia.PathAnalysis;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.Utility;

public class PathAnalysisDefinitionDetailsRow : PathAnalysisDetailsRow
{
    [SerializeField]
    private TextMeshProUGUI _instanceName = null;
    [SerializeField]
    private TextMeshProUGUI _objectCountText = null;
    [SerializeField]
    private TextMeshProUGUI _totalTimeText = null;

    private PathAnalysisDefinition _linkedAnalysis = null;
    private PathAnalysisPlaybackDurationIndicator _linkedDurationIndicator = null;

    private Color _currentColor;

    public PathAnalysisDefinition LinkedAnalysis { get { return _linkedAnalysis; } }
    public PathAnalysisPlaybackDurationIndicator LinkedDurationIndicator { get { return _linkedDurationIndicator; } set { _linkedDurationIndicator = value; } }
    public Color CurrentColor { get { return _currentColor; } }

    public void SetLinkedInstance(PathAnalysisDefinition pathAnalysisInstance)
    {
        _linkedAnalysis = pathAnalysisInstance;

        _instanceName.text = pathAnalysisInstance.Name;

        var objectCount = _linkedAnalysis.PathDisplayCount;

        // The label is pluralised by count: 1 gives "1 Object", while 0 or 3 give "0 Objects" or
        // "3 Objects".
        _objectCountText.text = $"{objectCount} Object{(objectCount == 1 ? "" : "s")}";
        _totalTimeText.text = pathAnalysisInstance.GetElapsedTimeString() + "s";
    }

    public override void OnShowHidePathDisplayButtonPressed()
    {
        base.OnShowHidePathDisplayButtonPressed();

        UpdatePathVisibility();
    }
    public void UpdatePathVisibility()
    {
        foreach (var path in _linkedAnalysis.Paths)
        {
            // Avatar-related paths also need the overview page's avatar switch on. Ghosts follow
            // showPath, and lines also need the page's line switch, but PathVisualsVisible stores
            // only the row's own toggle. Example: row visible, avatars hidden and an avatar path
            // give a hidden ghost and hidden lines, yet PathVisualsVisible is true.
            bool showPath = path.CurrentPathDisplay.TrackedObjectIsAvatarRelated ? (LinkedContentCurrentlyVisible && PathAnalysisManager.Instance.Panel.OverviewPage.CurrentlyShowingPathAvatars) : (LinkedContentCurrentlyVisible);
            path.CurrentPathDisplay.SetPathGhostVisibility(showPath);
            path.CurrentPathDisplay.SetPathVisualsVisibility((PathAnalysisManager.Instance.Panel.OverviewPage.CurrentlyShowingPathLines) && showPath);
            path.CurrentPathDisplay.PathVisualsVisible = LinkedContentCurrentlyVisible;
        }
    }

    public override void UpdatePathDisplayColor(Color color)
    {
        base.UpdatePathDisplayColor(color);
        
        // Applies the color to the visuals of every path and to the playback indicator if one is
        // linked, then caches it for CurrentColor.
        foreach (var path in _linkedAnalysis.Paths)
        {
            path.CurrentPathDisplay.SetPathVisualsColor(color);
        }
        if (_linkedDurationIndicator != null)
        {
            _linkedDurationIndicator.SetIndicatorColor(color);
        }

        _currentColor = color;
    }

    public void OnRowButtonPressed()
    {
        PathAnalysisManager.Instance.DisplayPathAnalysisDefinitionOverview(_linkedAnalysis, false);
    }
}
