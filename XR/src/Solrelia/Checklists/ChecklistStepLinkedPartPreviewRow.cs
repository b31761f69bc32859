/*
 * Shows one component linked to a checklist step as a row with the component's transform name and
 * a button to unlink it. SetPart must run before UpdateVisuals or the unlink handler, because both
 * read the stored component and step, which start out null.
 */
using Tallafen.ProductionLayout;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.Checklists
{
    public class ChecklistStepLinkedPartPreviewRow : MonoBehaviour
    {
        #region Inspector References

        [SerializeField]
        private Button _unlinkPartButton;
        [SerializeField]
        private TextMeshProUGUI _nameText;

        #endregion Inspector References

        #region Private Variables

        private ChecklistsManager _checklistsManager;
        private ChecklistStep _checklistStep;
        private ComponentInstance _componentInstance;

        #endregion Private variables

        #region Properties

        public ChecklistStep LinkedStep { get { return _checklistStep; } }
        public ComponentInstance LinkedComponent { get { return _componentInstance; } }

        #endregion Properties

        #region External Functions

        /// <summary>
        /// Hides or shows the whole unlink button instead of setting Button.interactable, so a row
        /// that can't be edited shows only the name.
        /// </summary>
        public void SetButtonInteractableState(bool isInteractable)
        {
            _unlinkPartButton.gameObject.SetActive(isInteractable);
        }

        /// <summary>
        /// Called to update the UI for a new linked part of a step
        /// </summary>
        /// <param name="step"></param>
        /// <param name="componentInstance"></param>
        public void SetPart(ChecklistStep step, ComponentInstance componentInstance)
        {
            if (_checklistsManager == null)
                _checklistsManager = ChecklistsManager.Instance;

            _checklistStep = step;
            _componentInstance = componentInstance;
            _nameText.text = _componentInstance.transform.name;
        }

        /// <summary>
        /// Reads the transform name again, so a renamed linked object shows its new name after this
        /// call.
        /// </summary>
        public void UpdateVisuals()
        {
            _nameText.text = _componentInstance.transform.name;
        }

        public void OnUnlinkPartButtonPressed()
        {
            // Only asks the step to drop the component. This row does not hide, refresh or remove
            // itself here.
            _checklistStep.RemoveLinkedPart(_componentInstance);
        }

        #endregion External Functions
    }
}
