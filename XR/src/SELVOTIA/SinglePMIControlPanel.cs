/*
 * Shows one PMI definition as two tree lists of pooled rows, a PMI list and a Views list, and
 * switches between them. DisplayPMI takes the definition from the experience's view model.
 * LoadPMIDisplay shows progress, hides both lists, and starts a coroutine on the PMI manager. That
 * coroutine waits for the definition to be processed, creates or reuses rows, unlinks and rebinds
 * them, then shows the current mode. Row pools only grow. Instantiation and unlinking yield to the
 * next frame once about 11 ms of work has passed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using XR.General;

namespace SELVOTIA
{

    public class SinglePMIControlPanel : MonoBehaviour
    {
        [Header("PMI Display")]
        [SerializeField] private GameObject _pmiDisplay;
        [SerializeField] private Transform _pmiElementRowParent;
        [Header("Views Display")]
        [SerializeField] private GameObject _viewsDisplay;
        [SerializeField] private Transform _viewsElementRowParent;
        [Header("Display Mode Buttons")]
        [SerializeField] private GameObject _pmiOnGraphic;
        [SerializeField] private GameObject _viewsOnGraphic;

        [Header("")]
        [SerializeField] private PMIElementRow _elementRowPrefab;
        [SerializeField] private GameObject _backButton;
        [SerializeField] private ProgressPanelViewModel _progressPanel;

        [Header("PMI Manager")]
        [SerializeField] private PMIManager _pmiManager;

        /// <summary>
        /// Pooled rows; position i receives the element at pre-order position i from the
        /// definition's binding.
        /// </summary>
        List<PMIElementRow> _allPMIElementRows = new List<PMIElementRow>();
        List<PMIElementRow> _allPMIViewsElementRows = new List<PMIElementRow>();

        private PMIExperienceManager _currentPMIExperience;
        public PMIExperienceManager CurrentPMIExperience => _currentPMIExperience;

        private PMIViewModel _currentPMIVM;
        private PMIDefinition _currentPMIDefinition;

        /// <summary>
        /// Views is shown first, through the forced refresh at the end of loading.
        /// </summary>
        private PMIDisplayMode _currentDisplayMode = PMIDisplayMode.Views;

        private bool _hasInitialised;
        private bool _pmiLoaded = false;

        /// <summary>
        /// The back button is hidden when isVisualization is true.
        /// </summary>
        public void DisplayPMI(PMIExperienceManager pmiExperience, bool isVisualization)
        {
            Initialise();

            if (_backButton != null)
            {
                _backButton.SetActive(!isVisualization);
            }

            _currentPMIExperience = pmiExperience;
            _currentPMIVM = pmiExperience.PMIVM;

            LoadPMIDisplay(_currentPMIVM.CurrentPMIDefinition);
        }

        /// <summary>
        /// Rebinds the PMI list in one frame. The pool grows to the needed count, all rows are
        /// unlinked, the tree is bound from row 0, and surplus rows are deactivated. Example: with
        /// a pool of 10 and a count of 7, rows 7 to 9 are hidden. The Views list is not rebuilt
        /// here.
        /// </summary>
        public void ChangeDisplayedPMI(PMIDefinition newPMIDefinition)
        {
            if (_currentPMIDefinition == newPMIDefinition)
            {
                return;
            }
            
            _currentPMIDefinition = newPMIDefinition;

            int totalPMIElementCount = _currentPMIDefinition.TotalPMIElementCount;
            if (_allPMIElementRows.Count < totalPMIElementCount)
            {
                int amountRequired = totalPMIElementCount - _allPMIElementRows.Count;

                for(int i=0; i < amountRequired; ++i)
                {
                    PMIElementRow newElementRow = Instantiate(_elementRowPrefab, _pmiElementRowParent);
                    _allPMIElementRows.Add(newElementRow);
                }
            }

            for(int i=0;i< _allPMIElementRows.Count; ++i)
            {
                _allPMIElementRows[i].UnlinkElementRow();
            }

            // Binding comes after unlinking so no row keeps a link from the previous definition.
            _currentPMIDefinition.SetPMIElementRowRecursive(0, _allPMIElementRows);

            if (totalPMIElementCount < _allPMIElementRows.Count)
            {
                for(int i = totalPMIElementCount; i< _allPMIElementRows.Count; ++i)
                {
                    _allPMIElementRows[i].gameObject.SetActive(false);
                }
            }

            if (_allPMIElementRows.Count > 0)
            {
                // Row 0 is always the definition's own row.
                _allPMIElementRows[0].RefreshPMIExpandState();
            }
        }

        public void DisplayPMIContent()
        {
            ChangeDisplayMode(PMIDisplayMode.PMI);
        }

        public void DisplayViewsContent()
        {
            ChangeDisplayMode(PMIDisplayMode.Views);
        }

        /// <summary>
        /// Hides the old mode's display and button graphic, then shows the new mode's. forceRefresh
        /// re-shows the same mode after LoadPMIDisplay has hidden both displays. None has no
        /// branch, so it hides or shows nothing.
        /// </summary>
        void ChangeDisplayMode(PMIDisplayMode newDisplayMode, bool forceRefresh = false)
        {
            if (forceRefresh == false && _currentDisplayMode == newDisplayMode)
            {
                return;
            }

            switch (_currentDisplayMode)
            {
                case PMIDisplayMode.PMI:
                    _pmiDisplay.SetActive(false);
                    _pmiOnGraphic.SetActive(false);
                    break;
                case PMIDisplayMode.Views:
                    _viewsDisplay.SetActive(false);
                    _viewsOnGraphic.SetActive(false);
                    break;
            }

            _currentDisplayMode = newDisplayMode;

            switch (_currentDisplayMode)
            {
                case PMIDisplayMode.PMI:
                    _pmiDisplay.SetActive(true);
                    _pmiOnGraphic.SetActive(true);
                    break;
                case PMIDisplayMode.Views:
                    _viewsDisplay.SetActive(true);
                    _viewsOnGraphic.SetActive(true);
                    break;
            }
        }

        void LoadPMIDisplay(PMIDefinition newPMIDefinition)
        {
            // A repeated call with the same definition neither reloads nor resets progress.
            if(_currentPMIDefinition == newPMIDefinition)
            {
                return;
            }

            _currentPMIDefinition = newPMIDefinition;
            _progressPanel.SetMessage("Loading PMI");
            _progressPanel.SetProgress(0.0f, true);
            
            _pmiDisplay.SetActive(false);
            _viewsDisplay.SetActive(false);

            _pmiManager.StartCoroutine(CreateUIElementsCoroutine());
        }

        IEnumerator CreateUIElementsCoroutine()
        {
            // Polled once per frame until the definition is marked processed.
            while (_currentPMIDefinition.DefinitionProcessed == false)
            {
                yield return null;
            }

            Debug.Log("Generating PMI UI");

            // PMI rows are finished before view rows start, and both finish before the displays
            // are shown.
            yield return _pmiManager.StartCoroutine(CreateAllPMIEntries(_currentPMIDefinition));
            
            yield return _pmiManager.StartCoroutine(CreatePMIViewEntries(_currentPMIDefinition));

            ChangeDisplayMode(_currentDisplayMode, true);
            
            _pmiLoaded = true;
            _progressPanel.SetProgress(1.0f, true);
        }

        IEnumerator CreateAllPMIEntries(PMIDefinition newPMIDefinition)
        {
            // A delay after a number of operations to give Unity the opportunity to render changes made to
            const int thresholdMS = 11; // An 85Hz window
            System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
            timer.Start();

            int totalPMIElementCount = newPMIDefinition.TotalPMIElementCount;
            if (_allPMIElementRows.Count < totalPMIElementCount)
            {
                int amountRequired = totalPMIElementCount - _allPMIElementRows.Count;

                for(int i=0; i < amountRequired; ++i)
                {
                    PMIElementRow newElementRow = Instantiate(_elementRowPrefab, _pmiElementRowParent);
                    _allPMIElementRows.Add(newElementRow);

                    // If we've taken too long doing these operations, we should pause to let Unity catch up
                    if(timer.ElapsedMilliseconds > thresholdMS)
                    { 
                        yield return null;
                        timer.Restart();
                    }
                }
            }

            // Because the stopwatch is stopped here, UnlinkElementRows yields only if the time
            // already recorded passes the threshold; after its first pause, Restart sets it
            // running again.
            timer.Stop();
            yield return _pmiManager.StartCoroutine(UnlinkElementRows(_allPMIElementRows, timer, thresholdMS));

            // Binding itself runs in a single frame.
            newPMIDefinition.SetPMIElementRowRecursive(0, _allPMIElementRows);
            yield return null;
        }

        /// <summary>
        /// Mirrors CreateAllPMIEntries for the views list, sized by TotalPMIViewsElementCount and
        /// bound with SetPMIViewElements.
        /// </summary>
        IEnumerator CreatePMIViewEntries(PMIDefinition newPMIDefinition)
        {
            // A delay after a number of operations to give Unity the opportunity to render changes made to
            const int thresholdMS = 11; // An 85Hz window
            System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
            timer.Start();

            int totalPMIViewsElementCount = newPMIDefinition.TotalPMIViewsElementCount;
            if (_allPMIViewsElementRows.Count < totalPMIViewsElementCount)
            {
                int amountRequired = totalPMIViewsElementCount - _allPMIViewsElementRows.Count;

                for (int i = 0; i < amountRequired; ++i)
                {
                    PMIElementRow newElementRow = Instantiate(_elementRowPrefab, _viewsElementRowParent);
                    _allPMIViewsElementRows.Add(newElementRow);

                    // If we've taken too long doing these operations, we should pause to let Unity catch up
                    if (timer.ElapsedMilliseconds > thresholdMS)
                    {
                        yield return null;
                        timer.Restart();
                    }
                }
            }

            timer.Stop();
            yield return _pmiManager.StartCoroutine(UnlinkElementRows(_allPMIViewsElementRows, timer, thresholdMS));

            newPMIDefinition.SetPMIViewElements(0, _allPMIViewsElementRows);

            yield return null;
        }

        /// <summary>
        /// Uses the caller's stopwatch, so time spent before the call counts toward the same frame
        /// budget.
        /// </summary>
        IEnumerator UnlinkElementRows(List<PMIElementRow> elementRows, System.Diagnostics.Stopwatch timer, int thresholdMS)
        {
            for (int i = 0; i < elementRows.Count; ++i)
            {
                elementRows[i].UnlinkElementRow();

                // If we've taken too long doing these operations, we should pause to let Unity catch up
                if (timer.ElapsedMilliseconds > thresholdMS)
                {
                    yield return null;
                    timer.Restart();
                }
            }
        }

        /// <summary>
        /// Only sets a flag; it runs from both Start and DisplayPMI.
        /// </summary>
        void Initialise()
        {
            if (_hasInitialised == false)
            {
                _hasInitialised = true;
            }
        }

        void Start()
        {
            Initialise();
        }

        private enum PMIDisplayMode
        {
            None,
            PMI,
            Views
        }
    }
}
