/*
 * Asks the user for a name when saving as new. Show stores the callbacks, hides the cancel button
 * on a forced save, and prefills a default name from the current experience type and the local
 * time. Confirm validates the text. A valid name closes the panel and passes the name to the
 * callback; an invalid one shows an error and leaves the panel open. Cancel closes the panel and
 * passes an empty string. Show must run before Confirm or Cancel, because both use the callback
 * that Show stores.
 */
using System;
using System.IO;
using TMPro;
using UnityEngine;
using XR.External;
using XR.General;
using XR.Utility;
using XRServer;

namespace Tallafen.ProductionLayout
{
    public class LayoutSaveCustomNamePanel : MonoBehaviour
    {
        [SerializeField] private GameObject _cancelButton;

        [SerializeField] private TextMeshProUGUI _saveAsText;
        [SerializeField] private TMP_InputField _customNameInputField;
        [SerializeField] private GameObject _forcedSaveText;
        [SerializeField] private ErrorPanelViewModel _errorPanelVM;

        private Action<string> _saveAsNewCallback;
        private Action _onCancel;

        public void Show(Action<string> saveAsNewCallback, bool forceSave = false, Action onCancel = null)
        {
            // On a forced save the user cannot back out, so the cancel button is hidden and the
            // explanatory text is shown instead.
            _cancelButton.SetActive(!forceSave);
            _forcedSaveText.SetActive(forceSave);
            _saveAsNewCallback = saveAsNewCallback;
            _onCancel = onCancel;

            switch (BaseSaveExperienceManager.Instance.CurrentExperienceType)
            {
                case ExperienceType.Layout:
                case ExperienceType.FactoryLayout:
                    _saveAsText.text = string.Format("Enter {0} Name:", "Factory Layout");
                    // The default name is a prefix plus day, abbreviated month, two-digit year,
                    // then 24-hour time, so repeated saves get distinct names.
                    _customNameInputField.text = "Layout_" + DateTime.Now.ToString("ddMMMyy-HHmmss");
                    break;
                case ExperienceType.DesignReview:
                    _saveAsText.text = string.Format("Enter {0} Name:", "Design Review");
                    _customNameInputField.text = "DesignReview_" + DateTime.Now.ToString("ddMMMyy-HHmmss");
                    break;
                default:
                    // Unknown experience types get a blank label noun and an empty name, which
                    // Confirm rejects until the user types one.
                    _saveAsText.text = string.Format("Enter {0} Name:", "");
                    _customNameInputField.text = "";
                    break;
            }
            gameObject.EnsureActive();
        }

        public void Confirm()
        {
            string customName = _customNameInputField.text;

            string invalidReason;
            if (ValidateCustomName(customName, out invalidReason))
            {
                // The panel is hidden before the callback runs, so a callback that opens another
                // panel is not immediately closed.
                gameObject.DeactivateParentHierarchy();

                _saveAsNewCallback.Invoke(customName);
            }
            else
            {
                _errorPanelVM.ShowError("Save As", invalidReason, true);
            }
        }

        public void Cancel()
        {
            gameObject.DeactivateParentHierarchy();
            // An empty name tells the callback the user cancelled; Confirm can never pass one,
            // because validation rejects empty names.
            _saveAsNewCallback(string.Empty);
            if (_onCancel != null)
                _onCancel();
        }

        private bool ValidateCustomName(string customName, out string invalidReason)
        {
            if (string.IsNullOrEmpty(customName))
            {
                invalidReason = "Custom Name can not be empty";
                return false;
            }

            // The characters checked come from the running platform's invalid file name set, and
            // only the first offending one is reported.
            int index = customName.IndexOfAny(Path.GetInvalidFileNameChars());
            if (index >= 0)
            {
                invalidReason = string.Format("Custom Name can not contain the \"{0}\" character", customName[index]);
                return false;
            }

            invalidReason = "";
            return true;
        }
    }
}
