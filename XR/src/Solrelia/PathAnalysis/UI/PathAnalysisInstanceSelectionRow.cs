/*
 * Displays one definition in the selection list and sends presses back to the owning selection
 * page. The row shows the name, object count, elapsed time and a not-saved marker. The page pushes
 * delete and multiple-select mode in, and each change runs UpdateVisuals, which also clears the
 * row's own tick and outline. In multiple-select mode a press flips the tick and adds or removes
 * the definition in the page's list; otherwise it opens the definition alone.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.PathAnalysis.UI
{
    public class PathAnalysisInstanceSelectionRow : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _instanceName = default;
        [SerializeField] private TextMeshProUGUI _objectCountText = default;
        [SerializeField] private TextMeshProUGUI _totalTimeText = default;

        [SerializeField] private GameObject _notSavedIndicatorGroup = default;
        [SerializeField] private GameObject _deleteButtonContainer = default;

        [Header("Multiple Select")]
        [SerializeField] private GameObject _isRowSelectedToggleContainer = default;
        [SerializeField] private Toggle _isRowSelectedToggle = default;
        [SerializeField] private Image _rowOutline = default;

        private bool _inDeleteMode = false;
        private bool _inMultipleSelectMode = false;

        private bool _linkedDefinitionSavedToLayout = false;

        private PathAnalysisDefinition _linkedAnalysis;
        private PathAnalysisInstanceSelection _selectionPage;

        /// <summary>
        /// Must run before any press handler, since those use _selectionPage and _linkedAnalysis.
        /// The page's delete mode is applied at the end, which also resets the tick.
        /// </summary>
        public void SetLinkedInstance(PathAnalysisDefinition pathAnalysisInstance, PathAnalysisInstanceSelection selectionPage)
        {
            _linkedAnalysis = pathAnalysisInstance;
            _selectionPage = selectionPage;

            _instanceName.text = pathAnalysisInstance.Name;

            int _pathDisplayCount = _linkedAnalysis.PathDisplayCount;
            // Example: 1 gives "1 Object", while 0 or 3 give "0 Objects" or "3 Objects".
            _objectCountText.text = string.Format("{0} Object{1}", _pathDisplayCount, _pathDisplayCount == 1 ? "" : "s");
            _totalTimeText.text = pathAnalysisInstance.GetElapsedTimeString() + "s";

            // The saved state is cached so UpdateVisuals can bring the marker back when delete
            // mode ends.
            _linkedDefinitionSavedToLayout = PathAnalysisManager.Instance.CheckDefinitionIsSavedToLayout(pathAnalysisInstance);
            _notSavedIndicatorGroup.SetActive(!_linkedDefinitionSavedToLayout);

            SetInDeleteMode(selectionPage.InDeleteMode);
        }

        public void OnRowButtonPressed()
        {
            if (_selectionPage.InMultipleSelectMode)
            {
                // The tick changes without firing onValueChanged; the row reports the change to
                // the page itself below.
                _isRowSelectedToggle.SetIsOnWithoutNotify(!_isRowSelectedToggle.isOn);
                _rowOutline.gameObject.SetActive(_isRowSelectedToggle.isOn);

                if(_isRowSelectedToggle.isOn)
                {
                    _selectionPage.AddSelectedPath(_linkedAnalysis);
                }
                else
                {
                    _selectionPage.RemoveSelectedPath(_linkedAnalysis);
                }
            }
            else
            {
                _selectionPage.DefinitionInstancesSelected(new List<PathAnalysisDefinition>() { _linkedAnalysis });
            }
        }

        public void SetInMultipleSelectMode(bool inMultipleSelectMode)
        {
            _inMultipleSelectMode = inMultipleSelectMode;
            UpdateVisuals();
        }

        public void SetInDeleteMode(bool inDeleteMode)
        {
            _inDeleteMode = inDeleteMode;
            UpdateVisuals();
        }

        public void OnDeleteButtonPressed()
        {
            _selectionPage.DefinitionInstanceDeleteRequested(_linkedAnalysis);
        }

        private void UpdateVisuals()
        {
            _deleteButtonContainer.SetActive(_inDeleteMode);
            _isRowSelectedToggleContainer.SetActive(_inMultipleSelectMode);
            // Any mode change clears the tick and outline. The page clears its picked list when
            // multiple-select mode starts or ends, which keeps the two in step.
            _rowOutline.gameObject.SetActive(false);
            _isRowSelectedToggle.SetIsOnWithoutNotify(false);

            // The not-saved marker is hidden while delete mode is on.
            _notSavedIndicatorGroup.SetActive(!_inDeleteMode && !_linkedDefinitionSavedToLayout);
        }
    }
}
