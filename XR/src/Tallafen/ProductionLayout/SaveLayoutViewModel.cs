/*
 * A popup offering yes, no and cancel. Callers read ChoiceResult, which Show resets to None until
 * one of the buttons is pressed and closes the popup.
 */
using UnityEngine;
using UnityEngine.UI;
using XR.Utility;

namespace Tallafen.ProductionLayout
{
    public class SaveLayoutViewModel : MonoBehaviour
    {
        [SerializeField] private ButtonBehaviour yesButton;

        public ChoiceType ChoiceResult { get; private set; }

        public void Show(bool hasYes)
        {
            ChoiceResult = ChoiceType.None;

            // Without a yes option, the yes button stays visible but cannot be pressed.
            yesButton.interactable = hasYes;
            this.gameObject.EnsureActive(); // Shows popup
        }

        public void Yes()
        {
            ChoiceResult = ChoiceType.Yes;
            gameObject.DeactivateParentHierarchy(); // Closes popup
        }

        public void No()
        {
            ChoiceResult = ChoiceType.No;
            gameObject.DeactivateParentHierarchy(); // Closes popup
        }

        public void Cancel()
        {
            ChoiceResult = ChoiceType.Cancel;
            gameObject.DeactivateParentHierarchy(); // Closes popup
        }

        public enum ChoiceType
        {
            None = 0,
            Yes,
            No,
            Cancel
        }
    }
}
