/*
 * A Unity UI panel that passes render mode, field of view, lighting, visibility and opacity
 * choices on to a CaldedorInteractionManager, and shows the workzone browsing views. Two views
 * take turns: a workzone tree and an open-workzone content list. ChangeCaldedorViewMode switches
 * between them, hiding the old view before showing the new one. Initialise must run once before a
 * workzone is opened or the visitor location is reset, because it stores the scan visitor handler
 * and points that handler's scan-changed callback at the location text. Opening and closing a
 * workzone run as coroutines on this panel. Each sets the shared progress panel to 0, waits on the
 * manager, then sets it to 1.
 */
using Tallafen.ProductionLayout;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DalriRa
{
    public class CaldedorPanel : BasePanelBehaviour
    {
        [SerializeField] private CaldedorInteractionManager _caldedorInteractionManager;

        [Header("Workzone Selection UI")]
        [SerializeField] private GameObject _workzoneUI;
        [SerializeField] private Transform _workzoneUIContent;
        [SerializeField] private WorkzoneTreeViewRow _workzoneUIElement;

        [Header("Open Workzone UI")]
        [SerializeField] private GameObject _openWorkzoneContentUI;
        [SerializeField] private Transform _workzoneContentArea;
        [SerializeField] private WorkzoneContentViewRow _workzoneContentUIElement;
        [SerializeField] private TextMeshProUGUI _currentScanLocationText;

        [Header("Render Modes UI")]
        [SerializeField] private Toggle _surfaceModeToggle;
        [SerializeField] private Toggle _rgbModeToggle;
        [SerializeField] private Toggle _intensityModeToggle;

        [Header("FOV UI")]
        [SerializeField] private TextMeshProUGUI _fovValueText;
        [SerializeField] private Slider _fovSlider;

        [Header("Lighting UI")]
        [SerializeField] private Toggle _lightingToggle;

        [Header("Menu Options")]
        [SerializeField] private GameObject _fovMenu;
        [SerializeField] private GameObject _visilibityModeMenu;

        [Header("Render Opacity UI")]
        [SerializeField] private Slider _caldedorScanOpacitySlider;
        [SerializeField] private Slider _caldedorModelOpacitySlider;

        [Header("Navigation Buttons")]
        [SerializeField] private GameObject _closeCaldedorProjectButton;

        [Header("Progress Panel")]
        [SerializeField] private XR.General.ProgressPanelViewModel _progressPanelVM;

        /// <summary>
        /// Set only by Initialise; ResetCurrentVisitorLocation and LoadCaldedorWorkzone dereference
        /// it, so calling them earlier throws.
        /// </summary>
        private ScanVisitorHandler _scanVisitorHandler;

        /// <summary>
        /// Guards Initialise so the panel setup, host-status subscription and handler assignment
        /// happen once; a later call with a different handler is ignored.
        /// </summary>
        private bool _hasInitialised;

        private enum CaldedorViewMode
        {
            ProjectSelection,
            WorkzoneSelection,
            ScanSelection
        }
        /// <summary>
        /// Starts at ProjectSelection (the enum default), so the first ChangeCaldedorViewMode hides
        /// nothing before showing the new view.
        /// </summary>
        private CaldedorViewMode _caldedorViewMode;

        public void OnTurboMeshValueChanged(bool value)
        {
            _caldedorInteractionManager.OnTurboMeshStateChanged(value);
        }

        /// <summary>
        /// Assigning Slider.value raises the slider's onValueChanged event, so any listener hooked
        /// to that slider also runs when the FOV is set from code.
        /// </summary>
        public void SetCameraFOV(float fieldOfView)
        {
            // For example, 60 becomes "60°"; ToString uses the current culture, so a fractional
            // value may show a comma as its separator.
            _fovValueText.text = fieldOfView.ToString() + "°";
            _fovSlider.value = fieldOfView;
        }

        public void ResetCurrentVisitorLocation()
        {
            _scanVisitorHandler.ResetToCurrentScanLocation();
        }

        public void SetScanVisitorLocation(string location)
        {
            // A null or empty location falls back to the placeholder text, so the label is never
            // left blank.
            if (!string.IsNullOrEmpty(location))
            {
                _currentScanLocationText.text = location;
            }
            else
            {
                _currentScanLocationText.text = "No Current Selection";
            }
        }

        public void EnableSurfaceRenderMode()
        {
            _caldedorInteractionManager.ChangeRenderMode(CaldedorInteractionManager.RenderMode.Surface);
        }

        public void EnableRGBRenderMode()
        {
            _caldedorInteractionManager.ChangeRenderMode(CaldedorInteractionManager.RenderMode.RGB);
        }

        public void EnableIntensityRenderMode()
        {
            _caldedorInteractionManager.ChangeRenderMode(CaldedorInteractionManager.RenderMode.Intensity);
        }

        public void FOVSliderUpdate(float newFOV)
        {
            _fovValueText.text = newFOV.ToString() + "°";
            _caldedorInteractionManager.ChangeFOV(newFOV);
        }

        public void ClearPanel()
        {
            // Only the surface mode toggle is touched here; Select gives it UI selection focus and
            // does not set its isOn value.
            _surfaceModeToggle.Select();
        }

        public void SetCloseProjectButtonAvailability(bool available)
        {
            _closeCaldedorProjectButton.SetActive(available);
        }

        public void CloseCaldedorProject()
        {
            // The button is hidden first so it can't be pressed again while the close is running.
            // The layout listener is optional and is skipped when absent.
            _closeCaldedorProjectButton.SetActive(false);
            ApplicationManager.Instance.LayoutActionListener?.CloseCaldedorProject();
            // The coroutine is tied to this panel, so deactivating the panel's GameObject (as
            // ClosePanel does) stops it partway.
            StartCoroutine(_caldedorInteractionManager.CloseCaldedorProject());
        }

        public override void ClosePanel()
        {
            ClearPanel();
            gameObject.SetActive(false);
        }

        public void SetCaldedorLighting(bool isOn)
        {
            // Lighting is applied in two places, the grid scenery and the manager, and both
            // receive the same state.
            GridSceneryBehaviour.Instance.SetCaldedorLightingState(isOn);
            _caldedorInteractionManager.SetCaldedorLightingState(isOn);
        }

        public void ShowVisibilityModes(bool isOn)
        {
            // The FOV menu and the visibility-mode menu are exclusive: exactly one of them is
            // active after each call.
            if (isOn)
            {
                _fovMenu.SetActive(false);
                _visilibityModeMenu.SetActive(true);
            }
            else
            {
                _fovMenu.SetActive(true);
                _visilibityModeMenu.SetActive(false);
            }
        }

        public void SetModelVisibilityState(bool isOn)
        {
            _caldedorInteractionManager.SetCADModelVisibility(isOn);
        }

        public void SetCaldedorVisibilityState(bool isOn)
        {
            _caldedorInteractionManager.SetCaldedorProjectVisibility(isOn);
            // A slider is usable only when the project has that kind of content and the project is
            // visible. For example, with no scans the scan slider stays disabled even when isOn is
            // true.
            _caldedorScanOpacitySlider.interactable = _caldedorInteractionManager.ProjectContainsScans ? isOn : false;
            _caldedorModelOpacitySlider.interactable = _caldedorInteractionManager.ProjectContainsModels ? isOn : false;
        }

        public void SetCaldedorScanOpacityValue(float opacity)
        {
            _caldedorInteractionManager.SetCaldedorScanOpacityValue(opacity);
        }

        public void SetCaldedorModelOpacityValue(float opacity)
        {
            _caldedorInteractionManager.SetCaldedorModelOpacityValue(opacity);
        }

        /// <summary>
        /// Builds both the tree row and the content row from the same root, then shows the workzone
        /// selection view. Rows from an earlier load stay unless ResetCaldedorPanel ran first.
        /// </summary>
        public void LoadWorkzoneUI(WorkzoneNodeData rootWorkzone)
        {
            WorkzoneTreeViewRow workzoneUI = Instantiate(_workzoneUIElement, _workzoneUIContent);
            workzoneUI.Initialise(rootWorkzone, 0, _workzoneUIContent, _workzoneUIElement, this, true);
            Instantiate(_workzoneContentUIElement, _workzoneContentArea).InitialiseAsWorkzone(rootWorkzone, _workzoneContentArea, _workzoneContentUIElement);
            ChangeCaldedorViewMode(CaldedorViewMode.WorkzoneSelection);
        }

        public void OpenWorkzone(WorkzoneNodeData workzoneNodeData)
        {
            // Runs on this panel, so the load stops if the panel's GameObject is deactivated
            // before it finishes.
            StartCoroutine(LoadCaldedorWorkzone(workzoneNodeData));
        }

        public void CloseWorkzone(WorkzoneNodeData workzoneNodeData)
        {
            StartCoroutine(CloseCaldedorWorkzone(workzoneNodeData));
        }

        public void ReturnToWorkzoneSelectionUI()
        {
            ChangeCaldedorViewMode(CaldedorViewMode.WorkzoneSelection);
        }

        public void ReturnToOpenWorkzoneUI()
        {
            ChangeCaldedorViewMode(CaldedorViewMode.ScanSelection);
        }

        public void Initialise(ScanVisitorHandler scanVisitorHandler)
        {
            if (!_hasInitialised)
            {
                InitialisePanel();

                // Subscribed once because of the guard; repeated Initialise calls do not stack
                // handlers.
                _caldedorInteractionManager.HostStatusChanged += OnHostStatusChanged;
                
                _scanVisitorHandler = scanVisitorHandler;
                // Plain assignment replaces any callback the handler already held, so this panel
                // becomes its only scan-changed listener.
                _scanVisitorHandler.OnCurrentScanChanged = SetScanVisitorLocation;

                // Shows the current location at once rather than waiting for the first scan
                // change.
                SetScanVisitorLocation(_scanVisitorHandler.CurrentScanIndicatorID);

                _hasInitialised = true;
            }
        }

        public void SetProgressPanel(float value, string progressText = null)
        {
            // A null or empty message leaves the previous message in place; only the progress
            // value changes.
            if (!string.IsNullOrEmpty(progressText))
            {
                _progressPanelVM.SetMessage(progressText);
            }

            _progressPanelVM.SetProgress(value, true);
        }

        public void ResetCaldedorPanel()
        {
            // Lighting is switched off through DisableCaldedorLighting so the toggle and the
            // applied state match again.
            DisableCaldedorLighting();
            ChangeCaldedorViewMode(CaldedorViewMode.WorkzoneSelection);

            // Passing true includes inactive rows, and nested child rows are found as well.
            // Destroy is deferred to the end of the frame, so the old rows still exist for the
            // rest of this frame.
            foreach (WorkzoneTreeViewRow workzoneRow in _workzoneUIContent.GetComponentsInChildren<WorkzoneTreeViewRow>(true))
                Destroy(workzoneRow.gameObject);

            foreach (WorkzoneContentViewRow contentRow in _workzoneContentArea.GetComponentsInChildren<WorkzoneContentViewRow>(true))
                Destroy(contentRow.gameObject);
        }

        public override void SetPanelIsShowing(bool enabled)
        {
            base.SetPanelIsShowing(enabled);
        }

        #region private methods

        private void OnHostStatusChanged(bool isHost)
        {
        }

        IEnumerator LoadCaldedorWorkzone(WorkzoneNodeData workzoneNodeData)
        {
            _progressPanelVM.SetMessage("Loading Workzone");
            _progressPanelVM.SetProgress(0, true);

            // Without a scan being shown, the label is reset so it doesn't keep naming a location
            // from before the load.
            if (!_scanVisitorHandler.CurrentlyShowingScan)
            {
                _currentScanLocationText.text = "No Current Selection";
            }

            // Yielding the manager's enumerator runs it as a nested coroutine, so progress reaches
            // 1 only after the workzone has finished opening.
            yield return _caldedorInteractionManager.OpenWorkzone(workzoneNodeData);

            _progressPanelVM.SetProgress(1, true);
        }

        IEnumerator CloseCaldedorWorkzone(WorkzoneNodeData workzoneNodeData)
        {
            _progressPanelVM.SetMessage("Closing Workzone");
            _progressPanelVM.SetProgress(0, true);

            // As with loading, progress is set to 1 only after the manager's close coroutine
            // completes.
            yield return _caldedorInteractionManager.CloseWorkzone(workzoneNodeData);

            _progressPanelVM.SetProgress(1, true);
        }

        private void ChangeCaldedorViewMode(CaldedorViewMode newCaldedorViewMode)
        {
            // Hides the view of the current mode. ProjectSelection has no view object here, so
            // leaving it hides nothing.
            switch (_caldedorViewMode)
            {
                case CaldedorViewMode.WorkzoneSelection: _workzoneUI.SetActive(false); break;
                case CaldedorViewMode.ScanSelection: _openWorkzoneContentUI.SetActive(false); break;
                case CaldedorViewMode.ProjectSelection: break;
            }

            _caldedorViewMode = newCaldedorViewMode;

            // Shows the view for the new mode. For example, going from WorkzoneSelection to
            // ScanSelection hides _workzoneUI and then shows _openWorkzoneContentUI. Switching to
            // the same mode hides and then re-shows the same object.
            switch (_caldedorViewMode)
            {
                case CaldedorViewMode.WorkzoneSelection: _workzoneUI.SetActive(true); break;
                case CaldedorViewMode.ScanSelection: _openWorkzoneContentUI.SetActive(true); break;
                case CaldedorViewMode.ProjectSelection: break;
            }
        }

        /// <summary>
        /// SetIsOnWithoutNotify keeps the toggle's callback from calling SetCaldedorLighting a second
        /// time.
        /// </summary>
        private void DisableCaldedorLighting()
        {
            _lightingToggle.SetIsOnWithoutNotify(false);
            SetCaldedorLighting(false);
        }
        #endregion
    }
}
