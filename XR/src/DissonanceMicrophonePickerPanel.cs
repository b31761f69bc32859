/*
 * Shows a dropdown of microphone devices for the linked DissonanceClient and a slider that follows
 * the local player's speaking level. Initialise must run first: it sets Instance, which
 * DissonanceClient checks before linking itself and showing the panel. The device list is rebuilt
 * from Microphone.devices when the panel is shown, when the overlay menu opens and on each client
 * poll, with a "Default Device" entry kept at index 0. Choosing an entry sends its name to the
 * client, or an empty name for index 0.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A panel for selecting microphone devices and visualizing microphone input levels using Dissonance Voip.
/// </summary>
public class DissonanceMicrophonePickerPanel : MonoBehaviour
{
    [SerializeField] private TMP_Dropdown _devicesDropdown;
    [SerializeField] private Slider _amplitudeIndicatorSlider;
    [SerializeField] private GameObject _noMicrophonesBlockingPanel;
    private List<string> _availableMicDevices = new List<string>();
    private DissonanceClient _linkedDissonanceClient;
    private Dissonance.VoicePlayerState _localVoicePlayerState;

    /// <summary>
    /// Level in the range 0 to 1 shown on the slider; Update raises it on speech and decays it.
    /// </summary>
    [SerializeField] private float _voiceIntensity;
    private bool _hasInitialised;
    public static DissonanceMicrophonePickerPanel Instance { get; private set; }

    public void Initialise()
    {
        // Later calls do nothing, so the overlay event is subscribed once; the panel hides itself
        // until a client enables it.
        if (!_hasInitialised)
        {
            Instance = this;
            _devicesDropdown.ClearOptions();
            SetEnabledState(false);

            OverlayMenuManager.Instance.OverlayMenuActiveStateChanged += OnOverlayMenuActiveStateChanged;
            
            _hasInitialised = true;
        }
    }

    public void LinkDissonanceClient(DissonanceClient dissonanceClient)
    {
        _linkedDissonanceClient = dissonanceClient;
    }

    public void SetEnabledState(bool enabled)
    {
        // Without a linked client the panel stays hidden even when asked to show, because the
        // device refresh needs the client.
        if (enabled && _linkedDissonanceClient != null)
        {
            GetAvailableMicrophones();
            gameObject.SetActive(true);                
        }
        else
        {
            gameObject.SetActive(false);
        }
    }

    public void OnOverlayMenuActiveStateChanged(bool overlayMenuActive)
    {
        if (overlayMenuActive && _linkedDissonanceClient != null)
        {
            GetAvailableMicrophones();
        }
    }

    public void OnDeviceDropdownValueChanged(int value)
    {
        if (_linkedDissonanceClient != null)
        {
            string microphoneDeviceName = string.Empty;
            // With devices A and B the options are Default Device, A, B, so value 2 sends "B" and
            // value 0 sends an empty name.
            if (value > 0)
            {
                microphoneDeviceName = _devicesDropdown.options[value].text;
            }
            _linkedDissonanceClient.SetMicrophone(microphoneDeviceName);
        }
    }

    private void GetAvailableMicrophones()
    {
        if (_linkedDissonanceClient == null)
        {
            Debug.LogError("No Linked Dissonance Client when attempting GetAvailableMicrophones");
            return;
        }

        if (_availableMicDevices == null)
        {
            _availableMicDevices = new List<string>();
        }

        List<string> dissonanceAvailableMicDevices = Microphone.devices.ToList<string>();

        // Update blocking panel state per microphones available
        _noMicrophonesBlockingPanel.SetActive(dissonanceAvailableMicDevices.Count < 1);

        dissonanceAvailableMicDevices.Insert(0, "Default Device");

        // Update UI if the list count is different. This methods gets called on OpenInteractionMenu
        // to keep things updated
        if (_availableMicDevices.Count != dissonanceAvailableMicDevices.Count)
        {
            _devicesDropdown.ClearOptions();
            _devicesDropdown.AddOptions(dissonanceAvailableMicDevices);
            _availableMicDevices = dissonanceAvailableMicDevices;

            if (_availableMicDevices.Contains(_linkedDissonanceClient.DissonanceComms.MicrophoneName))
            {
                // SetValueWithoutNotify keeps OnDeviceDropdownValueChanged from firing and sending
                // the same name back to the client.
                _devicesDropdown.SetValueWithoutNotify(_availableMicDevices.IndexOf(_linkedDissonanceClient.DissonanceComms.MicrophoneName));
            }
        }
    }

    public void ClientMicPoll()
    {
        GetAvailableMicrophones();
    }

    private void Update()
    {
        if (_linkedDissonanceClient != null && gameObject.activeInHierarchy)
        {
            if (_localVoicePlayerState == null)
            {
                // Looked up lazily and cached; until the local player is found, the slider is left
                // as it is.
                _localVoicePlayerState = _linkedDissonanceClient.DissonanceComms
                    .FindPlayer(_linkedDissonanceClient.DissonanceComms.LocalPlayerName);
            }
            
            if (_localVoicePlayerState != null)
            {
                // While speaking, the value jumps up to the clamped amplitude but falls by at most
                // 1 per second; while silent, it falls by 2 per second to 0. At 0.8 with a 0.1 s
                // frame, silence gives 0.6, and speaking at amplitude 0.3 gives max(0.3, 0.7) =
                // 0.7.
                if (_localVoicePlayerState.IsSpeaking)
                {
                    _voiceIntensity =
                        Mathf.Max(Mathf.Clamp(_localVoicePlayerState.Amplitude, 0, 1), _voiceIntensity - Time.deltaTime);
                }
                else
                {
                    _voiceIntensity = Mathf.Clamp(_voiceIntensity - Time.deltaTime * 2, 0, 1);
                }

                _amplitudeIndicatorSlider.value = _voiceIntensity;
            }
        }
    }

    private void OnDestroy()
    {
        // Guarded so teardown continues when no OverlayMenuManager exists.
        if (OverlayMenuManager.Instance != null)
        {
            OverlayMenuManager.Instance.OverlayMenuActiveStateChanged -= OnOverlayMenuActiveStateChanged;
        }
    }
}
