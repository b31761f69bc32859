/*
 * A UI row for one LibraryCredit. SetLinkedCredit copies the credit's name and license text into
 * the labels and keeps the panel and credit, so the select button can report the credit back to
 * LibraryCreditsPanel.
 */
namespace XR.Credits
{
    using UnityEngine;
    using UnityEngine.UI;
    using TMPro;
    using Comments;

    public class LibraryCreditDisplayElement : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _libraryNameText;

        [SerializeField] private TextMeshProUGUI _licenseDescriptionText;

        [SerializeField] private TextMeshProUGUI _licenseDescriptionContinuedText;

        private LibraryCreditsPanel _creditsPanel;

        private LibraryCredit _currentCreditObject;

        public void SetLinkedCredit(LibraryCreditsPanel creditsPanel, LibraryCredit creditObject)
        {
            _creditsPanel = creditsPanel;
            _currentCreditObject = creditObject;

            _libraryNameText.text = creditObject.LibraryName;
            _licenseDescriptionText.text = creditObject.LicenseText;
            // The continued label is shown only for non-empty text. An empty value hides it and
            // leaves its earlier text in place.
            _licenseDescriptionContinuedText.gameObject.SetActive(!string.IsNullOrEmpty(creditObject.LicenseTextContinued));
            if (!string.IsNullOrEmpty(creditObject.LicenseTextContinued))
            {
                _licenseDescriptionContinuedText.text = creditObject.LicenseTextContinued;
            }
        }

        public void OnSelectButtonPressed()
        {
            // Requires SetLinkedCredit to have run so that both references are set.
            _creditsPanel.OnCreditSelected(_currentCreditObject);
        }
    }
}
