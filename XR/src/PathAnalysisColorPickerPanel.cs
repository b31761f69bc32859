/*
 * Lets the user pick a color for one path analysis row. ShowPanel stores the row and its starting
 * color, opens the panel and feeds every picker change to the row's UpdatePathDisplayColor, so the
 * row previews the color live. Confirm stores the chosen color, cancel reassigns the starting
 * color, and both then hide the panel.
 */
using UnityEngine;
using UnityEngine.Events;
using XR.Utility;

public class PathAnalysisColorPickerPanel : MonoBehaviour
{
    [SerializeField]
    private ColorPicker _colorPicker = null;

    private Color _startingColor;
    private PathAnalysisDetailsRow _currentDetailsRow = null;

    public void ShowPanel(Color startingColor, PathAnalysisDetailsRow pathAnalysisDetailsRow)
    {
        _currentDetailsRow = pathAnalysisDetailsRow;
        _startingColor = startingColor;

        gameObject.SetActive(true);

        _colorPicker.AssignColor(startingColor, onValueChangedEvent: true);

        // The lambda calls the virtual UpdatePathDisplayColor, so a subclass row's override runs
        // for each change.
        _colorPicker.onValueChanged.AddListener((Color color) => _currentDetailsRow.UpdatePathDisplayColor(color));
    }
    public void OnConfirmColorPickerButtonPressed()
    {
        Color finalColor = _colorPicker.CurrentColor.ModifyAlpha(1f);
        // Only overview object rows keep the confirmed color, written as an RGBA string on the
        // displayed path after ModifyAlpha(1f). Other row types keep only the color they
        // previewed.
        if (_currentDetailsRow is Solrelia.PathAnalysis.UI.PathOverviewObjectDetailsRow)
        {
            (_currentDetailsRow as Solrelia.PathAnalysis.UI.PathOverviewObjectDetailsRow).LinkedPathDisplay.PathToDisplay.Color = finalColor.ToRGBAString();
        }
        _colorPicker.onValueChanged.RemoveListener(_currentDetailsRow.UpdatePathDisplayColor);
        gameObject.SetActive(false);
    }
    public void OnCancelColorPickerButtonPressed()
    {
        _colorPicker.AssignColor(_startingColor, onValueChangedEvent: true);
        _colorPicker.onValueChanged.RemoveListener(_currentDetailsRow.UpdatePathDisplayColor);
        gameObject.SetActive(false);
    }
}
