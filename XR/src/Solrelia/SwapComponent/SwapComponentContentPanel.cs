/*
 * Shows the alternative models for one selected component as a pooled list of entries and lets the
 * user step through them, passing each choice to SwapComponentManager. SetSwapComponentManager and
 * SetCADFiles must run before a component is selected, because selection builds the list.
 * _currentAlternativeModelIndex tracks the highlighted entry, with -1 meaning none is chosen.
 * Selecting an entry, stepping with SwapToNext or SwapToPrevious, and resetting all move the
 * outline to match that index. Entries are created from the prefab only when the pool is too
 * short, and are hidden rather than destroyed when fewer are needed.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using XR.External;

namespace Solrelia.SwapComponent
{
    public class SwapComponentContentPanel : MonoBehaviour
    {
        [SerializeField] private SwapComponentPanel _swapComponentPanel = null;
        [SerializeField] private TextMeshProUGUI _selectedPartText = null;
        [SerializeField] private Transform _alternativeModelsContentAreaTransform = null;
        [SerializeField] private SwapComponentAlternativeModelEntry _alternativeModelPrefab = null;
        [SerializeField] private GameObject _swapButtons = null;
        [SerializeField] private XR.General.ProgressPanelViewModel _swapComponentProgressPanel = null;
        [SerializeField] private TextMeshProUGUI _noModelsMessageText = null;

        private SwapComponentManager _swapComponentManager = null;
        private Tallafen.ProductionLayout.ComponentInstance _currentComponentInstance = null;
        /// <summary>
        /// Pool of entry instances: index i shows _alternativeCADFiles[i] while i &lt;
        /// _currentAlternativeModelCount, and the rest stay hidden.
        /// </summary>
        private List<SwapComponentAlternativeModelEntry> _alternativeModels = null;
        private CADFile[] _alternativeCADFiles = null;
        /// <summary>
        /// Number of alternatives for the current component, 0 when none are listed; it bounds the
        /// stepping in SwapToNext and SwapToPrevious.
        /// </summary>
        private int _currentAlternativeModelCount = 0;
        /// <summary>
        /// -1 means no alternative is chosen; any other value is an index into _alternativeModels.
        /// </summary>
        private int _currentAlternativeModelIndex = -1;

        public void SetSwapComponentManager(SwapComponentManager swapComponentManager)
        {
            _swapComponentManager = swapComponentManager;
        }

        public void SetSelectedComponentInstance(Tallafen.ProductionLayout.ComponentInstance componentInstance, bool componentSelected)
        {
            _currentComponentInstance = componentInstance;
            // Clears the previous component's position before GetAlternativeModels looks for an
            // alternative that is already swapped in.
            _currentAlternativeModelIndex = -1;
            _currentAlternativeModelCount = 0;

            if (_currentComponentInstance != null)
            {
                _selectedPartText.text = _currentComponentInstance.name;
            }
            else
            {
                _selectedPartText.text = "";
            }

            // GetAlternativeModels reads the instance without a null check, so a true flag needs a
            // non-null instance.
            if (componentSelected)
            {
                _swapComponentPanel.SetSelectionToggleState(false);

                GetAlternativeModels();
            }
        }

        public void AlternativeModelSelected(CADFile alternativeModelToLoad, int alternativeModelIndex)
        {
            Debug.LogFormat("Alternative Model Selected, Name : {0}", alternativeModelToLoad.Name);

            // The outline is hidden at the old index before the index changes, then shown at the
            // new one, so only the chosen entry stays outlined.
            SetCurrentAlternativeModelOutlineGraphicVisibility(false);

            _currentAlternativeModelIndex = alternativeModelIndex;

            SetCurrentAlternativeModelOutlineGraphicVisibility(true);

            int errorCode = 0;
            _swapComponentManager.AlternativeModelSwapSelected(_currentComponentInstance, alternativeModelToLoad, true, out errorCode, 0);
        }

        public void ResetSelectedComponentInstance()
        {
            SetCurrentAlternativeModelOutlineGraphicVisibility(false);

            // Back at -1, the next SwapToNext starts from the first alternative.
            _currentAlternativeModelIndex = -1;

            _swapComponentManager.ResetSelectedComponent();
        }

        /// <summary>
        /// Creates the entry list once, keeping entries already created, so this must run before
        /// the first GetAlternativeModels, which adds to this list.
        /// </summary>
        public void SetCADFiles(CADFile[] cadFiles)
        {
            _alternativeCADFiles = cadFiles;

            if (_alternativeModels == null)
            {
                _alternativeModels = new List<SwapComponentAlternativeModelEntry>();
            }
        }

        public void SetBlockingProgressPanelState(bool visible)
        {
            _swapComponentProgressPanel.SetProgress(visible ? 0 : 1, false);
        }

        public void SwapToNext()
        {
            SetCurrentAlternativeModelOutlineGraphicVisibility(false);

            // Cycles through -1 and every index. With 3 alternatives the index goes -1, 0, 1, 2
            // and back to -1, where LoadCurrentAlternativeIndex resets the selected component.
            _currentAlternativeModelIndex++;

            if (_currentAlternativeModelIndex >= _currentAlternativeModelCount)
            {
                _currentAlternativeModelIndex = -1;
            }

            LoadCurrentAlternativeIndex();
        }

        public void SwapToPrevious()
        {
            SetCurrentAlternativeModelOutlineGraphicVisibility(false);

            // Reverse cycle: with 3 alternatives, -1 goes to 2, then 1, 0 and back to -1. With
            // none, count - 1 is -1, so the index stays -1 and the component is reset.
            if (_currentAlternativeModelIndex == -1)
            {
                _currentAlternativeModelIndex = _currentAlternativeModelCount - 1;
            }
            else
            {
                _currentAlternativeModelIndex--;
            }

            LoadCurrentAlternativeIndex();
        }

        public void ClearPanel()
        {
            _currentComponentInstance = null;
            _selectedPartText.text = "";
            // Entries are hidden but kept so a later selection can reuse them.
            if (_alternativeModels != null)
            {
                for (int i = 0; i < _alternativeModels.Count; i++)
                {
                    _alternativeModels[i].gameObject.SetActive(false);
                }
            }

            _swapButtons.SetActive(false);
            SetNoModelsMessageText(true, "No Component Selected");
        }

        public void SelectAllToggleStateChanged(bool toggleState)
        {
            _swapComponentManager.SetSelectAll(toggleState);
        }

        private void GetAlternativeModels()
        {
            CADFile currentAlternativeModel = null;
            bool foundCurrentAltModel = false;

            // When the component is already swapped, its current alternative CAD file is
            // remembered, so that entry starts outlined and becomes the stepping position.
            if (_currentComponentInstance.OriginalComponentModel != null && _currentComponentInstance.OriginalComponentModel.IsCurrentlySwapped)
            {
                currentAlternativeModel = _currentComponentInstance.OriginalComponentModel.CurrentAlternativeComponentModel.AlternativeModelCADFile;
            }

            // The component's own list replaces any array given to SetCADFiles.
            _alternativeCADFiles = _currentComponentInstance.CADFile.AlternativeCADFiles;

            int i = 0;
            // A null list shows the message and hides the swap buttons. An empty array still
            // counts as a list, so the buttons show with no entries.
            if (_alternativeCADFiles != null)
            {
                _currentAlternativeModelCount = _alternativeCADFiles.Length;

                for (; i < _alternativeCADFiles.Length; i++)
                {
                    // Grows the pool only by the shortfall; existing entries are reused and
                    // re-bound to the new CAD file, index and callback.
                    if (i >= _alternativeModels.Count)
                    {
                        _alternativeModels.Add(Instantiate(_alternativeModelPrefab, _alternativeModelsContentAreaTransform));
                    }

                    _alternativeModels[i].SetAlternativeModelProperties(_alternativeCADFiles[i], i, AlternativeModelSelected);
                    _alternativeModels[i].gameObject.SetActive(true);
                    _alternativeModels[i].SetOutlineGraphicVisibility(false);

                    // The remembered file is compared with ==, and only the first match is taken.
                    if (currentAlternativeModel != null && !foundCurrentAltModel && _alternativeCADFiles[i] == currentAlternativeModel)
                    {
                        _currentAlternativeModelIndex = i;
                        foundCurrentAltModel = true;

                        _alternativeModels[i].SetOutlineGraphicVisibility(true);
                    }
                }

                SetNoModelsMessageText(false);

                _swapButtons.SetActive(true);
            }
            else
            {
                SetNoModelsMessageText(true, "No Alternative Models Found");

                _swapButtons.SetActive(false);
            }

            // i is how many entries were filled (0 when the list was null), so every pooled entry
            // past it is hidden.
            if (i < _alternativeModels.Count)
            {
                for (int j = i; j < _alternativeModels.Count; j++)
                {
                    _alternativeModels[j].gameObject.SetActive(false);
                }
            }
        }

        private void LoadCurrentAlternativeIndex()
        {
            // -1 means stepping has gone past either end of the list, so the component is reset
            // instead of loading an entry.
            if (_currentAlternativeModelIndex == -1)
            {
                ResetSelectedComponentInstance();

                return;
            }

            // Delegates to the entry at the new index rather than calling the manager directly.
            _alternativeModels[_currentAlternativeModelIndex].AlternativeModelSelected();
        }

        private void SetCurrentAlternativeModelOutlineGraphicVisibility(bool visibility)
        {
            // Guards the -1 case, which has no entry.
            if (_currentAlternativeModelIndex != -1)
            {
                _alternativeModels[_currentAlternativeModelIndex].SetOutlineGraphicVisibility(visibility);
            }
        }

        private void SetNoModelsMessageText(bool visibility, string message = "")
        {
            _noModelsMessageText.gameObject.SetActive(visibility);

            // An empty message leaves the previous text in place, so hiding the message keeps its
            // last wording.
            if (string.IsNullOrEmpty(message) == false)
            {
                _noModelsMessageText.text = message;
            }
        }
    }
}
