/*
 * Lists path analysis definitions as reusable rows and lets the user open one, compare several, or
 * delete one. DisplayInstanceSelection fills pooled rows from a list of definitions, hides the
 * rows left over, then turns multiple-select mode off and refreshes delete mode. The delete and
 * multiple-select toggles call back into this class, which switches the other mode off and pushes
 * the current mode into every row. Rows report presses through DefinitionInstancesSelected,
 * AddSelectedPath, RemoveSelectedPath and DefinitionInstanceDeleteRequested, which pass on to
 * PathAnalysisManager.Instance. The picked-path list is shared by the rows and the confirm button,
 * and it is cleared when multiple-select mode starts or ends.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.PathAnalysis.UI
{
    public class PathAnalysisInstanceSelection : MonoBehaviour
    {
        [SerializeField] private Transform _rowParent = default;
        [SerializeField] private PathAnalysisInstanceSelectionRow _rowPrefab = default;
        [SerializeField] private GameObject _noContentMessage = default;

        [Header("Mode Toggles")]
        [SerializeField] private Toggle _deleteModeToggle = default;
        [SerializeField] private Toggle _multipleSelectModeToggle = default;

        [Header("Multiple Select Mode")]
        [SerializeField] private Button _confirmMultipleSelectButton = default;

        /// <summary>
        /// Pooled rows. Entry i shows definition i of the last displayed list, and entries past
        /// that count are hidden rather than destroyed.
        /// </summary>
        private List<PathAnalysisInstanceSelectionRow> _instantiatedRows = new List<PathAnalysisInstanceSelectionRow>();
        /// <summary>
        /// Definitions picked in multiple-select mode, in the order they were clicked; the confirm
        /// button sends this list on.
        /// </summary>
        private List<PathAnalysisDefinition> _currentlySelectedPaths = new List<PathAnalysisDefinition>();
        /// <summary>
        /// Valid compare counts run from 1 to 5 inclusive; counts outside that range disable
        /// confirm.
        /// </summary>
        private const int MINIMUM_NUMBER_OF_PATHS_TO_SELECT = 1;
        private const int MAXIMUM_NUMBER_OF_PATHS_TO_SELECT = 5;

        private bool _hasInitialised = false;
        private bool _noContent = false;

        private const string SELECT_INSTANCE_TITLE = "Select Instance";
        private const string DELETE_INSTANCE_TITLE = "Delete Instance";
        private const string COMPARE_INSTANCES_TITLE = "Select Instances to Compare";

        /// <summary>
        /// A mode counts only while its toggle is on and its object is active, so hiding a toggle
        /// takes rows out of that mode even if isOn is still true.
        /// </summary>
        public bool InDeleteMode { get { return _deleteModeToggle.isActiveAndEnabled && _deleteModeToggle.isOn; } }
        public bool InMultipleSelectMode { get { return _multipleSelectModeToggle.isActiveAndEnabled && _multipleSelectModeToggle.isOn; } }

        /// <summary>
        /// Runs its body once; later calls do nothing because of _hasInitialised.
        /// </summary>
        public void Initialise()
        {
            if (!_hasInitialised)
            {
                UpdateDeleteModeUI();

                _hasInitialised = true;
            }
        }

        /// <summary>
        /// With isInternalRefresh true, delete mode is kept on, as after a deletion, so more rows
        /// can be deleted in a row.
        /// </summary>
        public void DisplayInstanceSelection(List<PathAnalysisDefinition> definitionInstances, bool isInternalRefresh = false)
        {
            if (!isInternalRefresh)
            {
                // Setting isOn fires the toggle's onValueChanged when the value changes.
                _deleteModeToggle.isOn = false;
            }
            
            // A null or empty list counts as no content: the message shows and both mode toggles
            // are hidden.
            _noContent = (definitionInstances == null || definitionInstances.Count < 1);
            _noContentMessage.SetActive(_noContent);
            _deleteModeToggle.gameObject.SetActive(!_noContent);
            _multipleSelectModeToggle.gameObject.SetActive(!_noContent);

            if (_instantiatedRows == null)
            {
                _instantiatedRows = new List<PathAnalysisInstanceSelectionRow>();
            }

            int _index = 0;
            // Null is treated as an empty list. Example: with 3 pooled rows, 2 definitions reuse
            // rows 0 and 1 and hide row 2, while 5 definitions add 2 new rows.
            foreach(PathAnalysisDefinition definition in definitionInstances ?? new List<PathAnalysisDefinition>())
            {
                if (_index >= _instantiatedRows.Count)
                {
                    _instantiatedRows.Add(Instantiate(_rowPrefab, _rowParent));
                }

                _instantiatedRows[_index].SetLinkedInstance(definition, this);
                _instantiatedRows[_index].gameObject.SetActive(true);

                _index++;
            }

            if (_index < _instantiatedRows.Count)
            {
                for (int i = _index; i < _instantiatedRows.Count; i++)
                {
                    _instantiatedRows[i].gameObject.SetActive(false);
                }
            }

            // New rows are created under the same parent after the message, so the message is
            // moved back to the end of the layout order.
            _noContentMessage.transform.SetAsLastSibling();

            // A fresh display always leaves multiple-select mode. The next call then re-checks
            // whether the delete toggle may show and updates the rows.
            _multipleSelectModeToggle.isOn = false;
            UpdateDeleteModeUI();
        }

        /// <summary>
        /// A single entry opens that definition's own overview; any other count goes to the
        /// multiple-definition overview.
        /// </summary>
        public void DefinitionInstancesSelected(List<PathAnalysisDefinition> definitionInstances)
        {
            if (definitionInstances.Count == 1)
            {
                PathAnalysisManager.Instance.DisplayPathAnalysisDefinitionOverview(definitionInstances[0], false);
            }
            else
            {
                PathAnalysisManager.Instance.DisplayMultiplePathAnalysisDefinitionsOverview(definitionInstances);
            }

            UpdateDeleteModeUI();
        }

        public void DefinitionInstanceDeleteRequested(PathAnalysisDefinition definitionInstance)
        {
            PathAnalysisManager.Instance.DeletePathAnalysisDefinition(definitionInstance);
            // The list is rebuilt from the manager's current definitions, so the deleted row
            // disappears.
            DisplayInstanceSelection(PathAnalysisManager.Instance.GetInstanceDefinitionsToList(), true);
        }

        /// <summary>
        /// Turning the mode on clears earlier picks and shows the confirm button. Delete mode is
        /// switched off first because the two modes exclude each other. Turning it off runs the
        /// cancel path.
        /// </summary>
        public void OnMultipleSelectToggleValueChanged(bool isOn)
        {
            if (isOn)
            {
                if (InDeleteMode)
                {
                    _deleteModeToggle.isOn = false;
                }

                _confirmMultipleSelectButton.gameObject.SetActive(true);
                PathAnalysisManager.Instance.Panel.SetPanelTitleText(COMPARE_INSTANCES_TITLE);
                _currentlySelectedPaths.Clear();
            }
            else
            {
                OnCancelMultipleSelection();
            }

            UpdateMultipleSelectModeUI();
        }

        public void OnDeleteModeToggleValueChanged(bool isOn)
        {
            if (isOn)
            {
                // Turning delete mode on turns multiple-select mode off, keeping the two modes
                // mutually exclusive.
                if (InMultipleSelectMode)
                {
                    _multipleSelectModeToggle.isOn = false;
                }

                PathAnalysisManager.Instance.Panel.SetPanelTitleText(DELETE_INSTANCE_TITLE);
            }
            else
            {
                PathAnalysisManager.Instance.Panel.SetPanelTitleText(SELECT_INSTANCE_TITLE);
            }
            UpdateDeleteModeUI();
        }

        public void UpdateInstanceSelectionPageUI()
        {
            UpdateDeleteModeUI();
        }

        public void UpdateDeleteModeUI()
        {
            // The delete toggle shows only to the host, on an active page with content. Because
            // InDeleteMode needs the toggle active, hiding it also takes the rows out of delete
            // mode in the loop below.
            _deleteModeToggle.gameObject.SetActive(gameObject.activeSelf && PathAnalysisManager.Instance.IsHost && !_noContent);
            foreach (PathAnalysisInstanceSelectionRow row in _instantiatedRows)
            {
                row.SetInDeleteMode(InDeleteMode);
            }
        }

        public void UpdateMultipleSelectModeUI()
        {
            // Visibility here depends only on the page's own active state.
            _multipleSelectModeToggle.gameObject.SetActive(gameObject.activeSelf);
            foreach (PathAnalysisInstanceSelectionRow row in _instantiatedRows)
            {
                row.SetInMultipleSelectMode(InMultipleSelectMode);
            }

            // The validity UI overwrites the panel title, so it runs only in multiple-select mode.
            if (InMultipleSelectMode)
            {
                UpdateMultipleSelectionValidityUI();
            }
        }

        public void OnConfirmMultipleSelectButtonPressed()
        {
            DefinitionInstancesSelected(_currentlySelectedPaths);
        }

        private void OnCancelMultipleSelection()
        {
            _confirmMultipleSelectButton.gameObject.SetActive(false);
            PathAnalysisManager.Instance.Panel.SetPanelTitleText(SELECT_INSTANCE_TITLE);
            PathAnalysisManager.Instance.Panel.SetPanelTitleColor(Color.white);
            _currentlySelectedPaths.Clear();
        }

        private void UpdateMultipleSelectionValidityUI()
        {
            PathAnalysisManager.Instance.Panel.SetPanelTitleText(GetCorrectlyFormattedPathsSelectedText());
            // Example: 0 picks is invalid, 3 is valid, and 6 is invalid.
            bool _multipleSelectionValid = _currentlySelectedPaths.Count >= MINIMUM_NUMBER_OF_PATHS_TO_SELECT && !(_currentlySelectedPaths.Count > MAXIMUM_NUMBER_OF_PATHS_TO_SELECT);
            _confirmMultipleSelectButton.interactable = _multipleSelectionValid;

            // The title stays white when the selection is valid or nothing is picked yet, so red
            // appears only past the maximum, for example at 6 picks.
            if (_multipleSelectionValid || _currentlySelectedPaths.Count == 0)
            {
                PathAnalysisManager.Instance.Panel.SetPanelTitleColor(Color.white);
            }
            else
            {
                PathAnalysisManager.Instance.Panel.SetPanelTitleColor(Color.red);
            }
        }

        private string GetCorrectlyFormattedPathsSelectedText()
        {
            if (_currentlySelectedPaths.Count == 0)
            {
                return COMPARE_INSTANCES_TITLE;
            }

            // Example: 2 picks gives "Compare 2 / 5 Instances", and 6 picks gives "Compare 6 / 5
            // Instances!".
            return $"Compare {_currentlySelectedPaths.Count} / {MAXIMUM_NUMBER_OF_PATHS_TO_SELECT} Instances" + (_currentlySelectedPaths.Count >= MINIMUM_NUMBER_OF_PATHS_TO_SELECT && _currentlySelectedPaths.Count <= MAXIMUM_NUMBER_OF_PATHS_TO_SELECT ? "" : "!");
        }

        /// <summary>
        /// Rows call this when their tick turns on; the title and confirm button are refreshed
        /// afterwards.
        /// </summary>
        public void AddSelectedPath(PathAnalysisDefinition pathDefinition)
        {
            _currentlySelectedPaths.Add(pathDefinition);
            UpdateMultipleSelectionValidityUI();
        }

        public void RemoveSelectedPath(PathAnalysisDefinition pathDefinition)
        {
            // List.Remove does nothing if the definition is not in the list.
            _currentlySelectedPaths.Remove(pathDefinition);
            UpdateMultipleSelectionValidityUI();
        }
    }
}
