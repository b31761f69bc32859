using TMPro;
using UnityEngine;


namespace DalriRa
{
    /// <summary>
    /// Holds the scan location and description data. Handles the per-UI-row update functionality.
    /// </summary>
    public class ScanIdentifierRow : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI _nameText;

        private ScanVisitorHandler _scanVisitorHandler;
        private ScanVisitorIndicator _scanVisitorIndicator;

        // ReSharper disable once NotAccessedField.Local
        private string _scanLocation;
        private string _scanDescription;


        /// <summary>
        /// Sets the scan information.
        /// </summary>
        /// <param name="scanVisitorHandler"></param>
        /// <param name="scanVisitorIndicator"></param>
        public void SetScan(ScanVisitorHandler scanVisitorHandler, ScanVisitorIndicator scanVisitorIndicator)
        {
            _scanVisitorHandler = scanVisitorHandler;
            _scanVisitorIndicator = scanVisitorIndicator;
            _scanLocation = _scanVisitorIndicator.ScanVisitorID;
            _scanDescription = _scanVisitorIndicator.ScanVisitorName;
            _nameText.text = _scanDescription;
        }


        /// <summary>
        /// Calls upon the Visitor Handler to move to the scan indicator.
        /// </summary>
        public void OnRowSelectButtonPressed()
        {
            // Throws if SetScan has not been called, because the handler is still null.
            _scanVisitorHandler.MoveToScanLocation(_scanVisitorIndicator);
        }
    }
}
