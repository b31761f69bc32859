using UnityEngine;

/// <summary>
/// Panel listing the application's controls: a title row for each category of
/// ControlsListingPanelHelper, then a row for each of its action and key pairs, shaded alternately.
/// </summary>
public class ControlsListingPanel : MonoBehaviour
{
    [SerializeField]
    private Transform _rowsContainer = default;
    [SerializeField]
    private ControlsTitleRow _titleRowPrefab = default;
    [SerializeField]
    private ControlsListingRow _controlRowPrefab = default;
    [SerializeField]
    private int _rowHeight = 30;

    private bool _hasInitialised = default;

    /// <summary>
    /// Builds the rows once; the panel starts hidden.
    /// </summary>
    public void Initialise()
    {
        if (!_hasInitialised)
        {
            foreach (ControlCategory category in ControlsListingPanelHelper.GatherAllControlInformation())
            {
                Instantiate(_titleRowPrefab, _rowsContainer).SetText(category._categoryName);

                for (int i = 0; i < category._controlsForCategory.Count; i++)
                {
                    ActionKeyPairing pairing = category._controlsForCategory[i];
                    ControlsListingRow row = Instantiate(_controlRowPrefab, _rowsContainer);
                    row.SetText(pairing._action, pairing._key);
                    row.SetHeight(_rowHeight);
                    row.SetColour(i);
                }
            }

            SetEnabled(false);
            _hasInitialised = true;
        }
    }

    public void SetEnabled(bool enabled)
    {
        gameObject.SetActive(enabled);
    }
}
