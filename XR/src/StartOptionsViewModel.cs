/*
 * Start screen that opens the settings and web service panels and launches visualisation through
 * the StartUpManager passed to Show. The multi-user button is enabled only while signed in. It is
 * updated from the sign-in panel's callback and after web service settings are applied. In
 * panoramic kiosk mode, Start launches single-user at once.
 */
using UnityEngine;
using XR.External;
using XR.ModelSelect;
using XR.StartUp;

public class StartOptionsViewModel : MonoBehaviour
{
    [SerializeField] private ButtonBehaviour multiUserButton;
    [SerializeField] private SettingsViewModel settingsVM;
    [SerializeField] private SignInViewModel signInVM;
    [SerializeField] private WebServiceViewModel webServiceVM;

    private StartUpManager _startUpManager;

    public void Show(StartUpManager startUpManager)
    {
        // Stored before activation, so Start, which can call StartVisualisation in kiosk mode,
        // already has it.
        _startUpManager = startUpManager;
        gameObject.SetActive(true);
    }

    public void ShowSettingsPanel()
    {
        settingsVM.Show();
    }

    public void ShowWebServicePanel()
    {
        webServiceVM.Show(OnWebServicePanelExit, false);
    }

    public void StartVisualisation(bool isMultiUser)
    {
        _startUpManager.OnStart(isMultiUser);
    }

    private void OnWebServicePanelExit(bool wasApplied)
    {
        // A cancelled panel changes nothing; applied settings refresh sign-in state and reload
        // content.
        if (wasApplied)
        {
            signInVM.UpdateState(WebClientManager.Instance.IsEnabled);
            multiUserButton.interactable = WebClientManager.Instance.IsSignedIn;
            _startUpManager.UpdateContentFromTVP(true);
        }
    }

    private void SignInStatusChanged(bool isSignedIn)
    {
        multiUserButton.interactable = isSignedIn;
    }

    private void OnDestroy()
    {
        // Clears the callback so the sign-in panel stops calling into this destroyed object.
        signInVM.SignInStatusChanged = null;
    }
    
    void Start()
    {
        multiUserButton.interactable = WebClientManager.Instance.IsSignedIn;
        signInVM.SignInStatusChanged = SignInStatusChanged;

        if (ApplicationManager.Instance.IsInPanoramicKioskMode)
        {
            StartVisualisation(false);
        }
    }
}
