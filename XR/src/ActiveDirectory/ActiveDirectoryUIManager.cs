/*
 * Drives the Active Directory part of the sign-in screen from the state held by the AADManager
 * singleton. Initialise must be called with the SignInViewModel before either button is used, as
 * both forward to it. SetADSignInAvailable and SetSignedInState switch the sign-in group, the
 * sign-out group and the whole panel. The sign-in button either signs in directly or first asks
 * the user to pick a provider.
 */
using System;
using TMPro;
using UnityEngine;
using XR.External;
using XR.General;
using XR.StartUp;

namespace ActiveDirectory
{
    public class ActiveDirectoryUIManager : MonoBehaviour
    {
        [SerializeField]
        private ActiveDirectoryProviderSelectionPanel _providerSelectionPanel;
        public ActiveDirectoryProviderSelectionPanel ProviderSelectionPanel => _providerSelectionPanel;

        [SerializeField]
        private MessagePanelViewModel _adMessagePanel;
        public MessagePanelViewModel MessagePanel => _adMessagePanel;

        [Header("Sign In")]
        [SerializeField]
        private GameObject _signInElementsParent;
        [SerializeField]
        private TextMeshProUGUI _activeDirectoryErrorText;
        [SerializeField]
        private GameObject _signInElements;

        [Header("Sign Out")]
        [SerializeField]
        private GameObject _signOutElementsParent;
        [SerializeField]
        private TextMeshProUGUI _signOutHintText;
        [SerializeField]
        private TextMeshProUGUI _signOutButtonText;

        private SignInViewModel _linkedSignInUI;

        public void Initialise(SignInViewModel signInUI)
        {
            _linkedSignInUI = signInUI;
        }

        public void SetErrorText(string text)
        {
            _activeDirectoryErrorText.text = text;
        }

        public void SetSignInElementsActive(bool active)
        {
            _signInElements.SetActive(active);

        }

        public void SetADSignInAvailable(bool adSignInAvailable)
        {
            if (adSignInAvailable)
            {
                _activeDirectoryErrorText.text = string.Empty;
                // HasADSupport runs a blocking check of the server's OidcSignIn endpoint the first
                // time a host is seen; later calls for the same host reuse the stored answer.
                _signInElements.SetActive(AADManager.Instance.HasADSupport());    
            }
            else
            {
                // Shows the reason the endpoint search stored in the manager, such as no providers
                // being configured or none being reachable.
                _activeDirectoryErrorText.text = AADManager.Instance.Error;
            }

            this.gameObject.SetActive(adSignInAvailable);
        }

        public void SetSignedInState(bool tvpSignedIn)
        {
            // The sign-out group needs both the server session and the AD manager to be signed in;
            // with tvpSignedIn true but no AD sign-in, both groups and the panel end up hidden.
            bool adSignedIn = tvpSignedIn && AADManager.Instance.IsSignedIn;

            _signInElementsParent.SetActive(!tvpSignedIn);
            _signOutElementsParent.SetActive(adSignedIn);

            //list should be visible if connected but not signed in (regardless of manager setting), or if signed and setting is on
            this.gameObject.SetActive(WebClientManager.Instance.IsEnabled && ((!tvpSignedIn && AADManager.Instance.IsADSignInUIAvailable) || adSignedIn));
            // Labels are only refreshed while AD is signed in, so the provider name used here is
            // never empty.
            if (adSignedIn)
            {
                _signOutHintText.text = $"Signed in with {AADManager.Instance.SignedInProviderName}"; 
                _signOutButtonText.text = $"Sign Out of {AADManager.Instance.SignedInProviderName}"; 
            }
        }

        public void OnActiveDirectorySignInButtonPressed()
        {
            if (PreferenceManager.Instance.IsVerboseDebug)
                Debug.Log($"[SignIn] Sign in using an Active Directory account ({AADManager.Instance.ProviderNames.Length} available)...");
            //need to check with user to find out if we need to sign in to a different ADFS provider 
            if (AADManager.Instance.ProviderNames.Length > 1)
            {
                // With several providers the user picks one; the manager sorts ProviderNames
                // alphabetically, so the index passed back refers to that order.
                _providerSelectionPanel.DisplaySelection(AADManager.Instance.ProviderNames, _linkedSignInUI.SignInWithProvider);
            }
            else
            {
                // A single provider is used directly as index 0, without showing the selection
                // panel.
                _linkedSignInUI.SignInWithProvider(0);
            }
        }

        public void OnActiveDirectorySignOutButtonPressed()
        {
            // The sign-out URL is read before the local tokens are cleared, as it is empty once
            // no longer signed in.
            string signOutURL = AADManager.Instance.SignOutURL;
            _linkedSignInUI.SignOut(true);
            if (!String.IsNullOrEmpty(signOutURL))
            {
                Application.OpenURL(signOutURL);
            }
        }
    }
}
