namespace XR.Credits
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// Builds one display row per LibraryCredit asset and shows or hides the licence list.
    /// </summary>
    public class LibraryCreditsPanel : MonoBehaviour
    {
        [SerializeField] private LibraryCreditDisplayElement _displayElementPrefab;

        [SerializeField] private Transform _displayElementsParent;

        [SerializeField] private List<LibraryCredit> _creditObjects;

        private Action _onCloseAction;

        private bool _hasInitialised;

        private List<LibraryCreditDisplayElement> _instantiatedCreditDisplays = new();

        public void Awake()
        {
            Initialise();
        }

        /// <summary>
        /// Runs all functions necessary for setting up the license panel, to ensure that they are only ran once
        /// </summary>
        public void Initialise()
        {
            if (_hasInitialised)
            {
                return;
            }

            // Placeholder children left under the parent are cleared before rows are added;
            // Destroy takes effect at the end of the frame.
            foreach (Transform placeholderChild in _displayElementsParent)
            {
                GameObject.Destroy(placeholderChild.gameObject);
            }

            PrepareCreditsDisplay();

            _hasInitialised = true;
        }

        /// <summary>
        /// Displays Licenses List
        /// </summary>
        public void Show()
        {
            Initialise();

            // Clears any callback left from an earlier Show(Action), so closing does not invoke a
            // stale action.
            _onCloseAction = null;

            gameObject.SetActive(true);

            StartCoroutine(UpdateInterfaceAfterFrame());
        }

        /// <summary>
        /// Displays Licenses List with a reference to a method to call when the close button is pressed for when the component is loaded dynamically
        /// </summary>
        /// <param name="onCloseAction"></param>
        public void Show(Action onCloseAction)
        {
            Initialise();

            _onCloseAction = onCloseAction;

            // The object must be active before StartCoroutine, as Unity refuses to start
            // coroutines on inactive objects.
            gameObject.SetActive(true);

            StartCoroutine(UpdateInterfaceAfterFrame());
        }

        private void PrepareCreditsDisplay()
        {
            foreach (var creditObject in _creditObjects)
            {
                LibraryCreditDisplayElement newDisplayElement = Instantiate(_displayElementPrefab, _displayElementsParent);
                newDisplayElement.SetLinkedCredit(this, creditObject);
                _instantiatedCreditDisplays.Add(newDisplayElement);
            }
        }

        public void OnCreditSelected(LibraryCredit selectedCredit)
        {
            Debug.LogError("Got that " + selectedCredit.LibraryName + " was selected");
        }

        public void OnCloseButtonPressed()
        {
            gameObject.SetActive(false);

            // Null when the panel was opened through Show() without a callback.
            _onCloseAction?.Invoke();
        }

        /// <summary>
        /// Updates the interface after a frame has passed
        /// </summary>
        /// <returns>Yield instruction for the start of the next frame</returns>
        private IEnumerator UpdateInterfaceAfterFrame()
        {
            // Each pass waits for the end of a frame then forces a rebuild, so row sizes settle
            // after text changes.
            int repeat = 2; // Usually it only takes two on PC for the interface to update correctly, but more are worth using for lower performance hardware where it can take longer for the interface to update
            for (int i = 0; i < repeat; i++)
            {
                yield return new WaitForEndOfFrame();
                LayoutRebuilder.ForceRebuildLayoutImmediate(_displayElementsParent as RectTransform);
            }
        }
    }
}
