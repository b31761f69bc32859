/*
 * Lists every CAD file except the selected component's own, and lets the user mark each one as
 * linked or unlinked as an alternative for that component. SetCADFiles supplies the full file set
 * and creates the entry pool. Selecting a component then fills one entry per other file with its
 * current linked state. Toggling an entry calls AlternativeModelLinkingSelected, which adds or
 * removes that file on the component's CADFile.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using XR.External;

namespace Solrelia.SwapComponent
{
    public class SwapComponentLinkingPanel : MonoBehaviour
    {
        [SerializeField] private SwapComponentPanel _swapComponentPanel = null;
        [SerializeField] private TextMeshProUGUI _selectedPartText = null;
        [SerializeField] private Transform _alternativeModelsContentAreaTransform = null;
        [SerializeField] private SwapComponentAlternativeModelLinkingEntry _alternativeModelLinkingPrefab = null;
        [SerializeField] private TextMeshProUGUI _noModelsMessageText = null;

        private SwapComponentManager _swapComponentManager = null;
        private Tallafen.ProductionLayout.ComponentInstance _currentComponentInstance = null;
        private List<SwapComponentAlternativeModelLinkingEntry> _alternativeModels = null;
        /// <summary>
        /// Every CAD file that can be linked; the component's own file is skipped by Id when
        /// listing.
        /// </summary>
        private CADFile[] _allCADFiles = null;

        public void SetSwapComponentManager(SwapComponentManager swapComponentManager)
        {
            _swapComponentManager = swapComponentManager;
        }

        public void SetSelectedComponentInstance(Tallafen.ProductionLayout.ComponentInstance componentInstance, bool componentSelected)
        {
            _currentComponentInstance = componentInstance;

            if (_currentComponentInstance != null)
            {
                _selectedPartText.text = _currentComponentInstance.name;
            }
            else
            {
                _selectedPartText.text = "";
            }

            // GetAlternativeModels reads the instance and _allCADFiles without null checks, so a
            // true flag needs both to be set.
            if (componentSelected)
            {
                _swapComponentPanel.SetSelectionToggleState(false);

                GetAlternativeModels();

                // The no-models message is hidden whenever a component is selected, even when the
                // list comes out empty.
                _noModelsMessageText.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Must run before GetAlternativeModels, which reads _allCADFiles and adds to the entry
        /// list.
        /// </summary>
        public void SetCADFiles(CADFile[] cadFiles)
        {
            _allCADFiles = cadFiles;
            if (_alternativeModels == null)
            {
                _alternativeModels = new List<SwapComponentAlternativeModelLinkingEntry>();
            }
        }

        public void ClearPanel()
        {
            _currentComponentInstance = null;
            _selectedPartText.text = "";
            if (_alternativeModels != null)
            {
                for (int i = 0; i < _alternativeModels.Count; i++)
                {
                    _alternativeModels[i].gameObject.SetActive(false);
                }
            }
            // Shows the message again, reversing what selection hid.
            _noModelsMessageText.gameObject.SetActive(true);
        }

        /// <summary>
        /// Callback given to each entry: a true linkedState adds the file to the component's
        /// alternates, and false removes it.
        /// </summary>
        private void AlternativeModelLinkingSelected(CADFile alternativeModelToLoad, bool linkedState)
        {
            Debug.LogFormat("Alternative Model Linking Selected, Name : {0}", alternativeModelToLoad.Name);

            if (linkedState)
            {
                _currentComponentInstance.CADFile.AddAlternateCADFile(alternativeModelToLoad, true);
            }
            else
            {
                _currentComponentInstance.CADFile.RemoveAlternateCADFile(alternativeModelToLoad, true);
            }
        }

        private void GetAlternativeModels()
        {
            CADFile currentModel = _currentComponentInstance.CADFile;

            int i = 0;

            for (int j = 0; j < _allCADFiles.Length; j++)
            {
                // Files are compared by Id, so the component's own file is never offered as its
                // own alternative.
                if (_allCADFiles[j].Id == currentModel.Id)
                {
                    continue;
                }

                // i counts only listed files, so it falls behind j after the skip. With 5 files
                // including the current one, entries 0 to 3 are filled and i ends at 4.
                if (i >= _alternativeModels.Count)
                {
                    _alternativeModels.Add(Instantiate(_alternativeModelLinkingPrefab, _alternativeModelsContentAreaTransform));
                }

                // The linked state is read from the component's CADFile each time the list is
                // built, so earlier toggles show on the next selection.
                bool linkedState = currentModel.AlternateCADFile(_allCADFiles[j]);

                _alternativeModels[i].SetAlternativeModelLinkingProperties(_allCADFiles[j], AlternativeModelLinkingSelected, linkedState);
                _alternativeModels[i].gameObject.SetActive(true);

                i++;
            }

            // Entries beyond i are hidden, not destroyed, so they can be reused.
            if (i < _alternativeModels.Count)
            {
                for (int j = i; j < _alternativeModels.Count; j++)
                {
                    _alternativeModels[j].gameObject.SetActive(false);
                }
            }
        }
    }
}
