/*
 * Wraps the DissonanceComms component on the same object so the app's menus can drive voice chat.
 * Awake publishes Instance, takes the mic toggle from the miscellaneous menu row and links to the
 * microphone picker panel if that panel has set its Instance. Update polls the device count every
 * _micPollTime seconds, pushes changes to the toggle and asks the panel to refresh its list.
 * DisableDissonance and EnableDissonance are a pair: one stops capture and deafens, the other
 * undeafens, restarts capture and relinks the panel.
 */
using Dissonance;
using Dissonance.Audio.Capture;
using Solrelia.InteractionMenu;
using UnityEngine;

/// <summary>
/// Manages the client-side Dissonance voice chat system, handling microphone selection, mute state, and dynamic activation.
/// </summary>
[RequireComponent(typeof(DissonanceComms))]
public class DissonanceClient : MonoBehaviour
{
    /// <summary>
    /// Overwritten by each Awake and cleared in OnDestroy, so it points to the most recently woken
    /// client.
    /// </summary>
    public static DissonanceClient Instance { get; private set; }

    public DissonanceComms DissonanceComms
    {
        get
        {
            // Cached on first read; the setters below check this property and then write the
            // backing field, which that check has just filled.
            if (_dissonanceComms == null)
            {
                _dissonanceComms = GetComponent<DissonanceComms>();
            }
            return _dissonanceComms;
        }
    }

    public bool IsAvailable { get; private set; }

    public bool HasMicrophone { get; private set; }

    /// <summary>
    /// Reads the field directly, so it reports muted until DissonanceComms has been read once;
    /// Awake reads it.
    /// </summary>
    public bool IsMuted => _dissonanceComms == null || _dissonanceComms.IsMuted;

    [SerializeField] private float _micPollTime = 1f;

    private float _timeSinceLastMicPoll;
    private DissonanceComms _dissonanceComms;
    private InteractionMenuToggle _enableMicToggle;

    /// <summary>
    /// Set the active microphone device by name.
    /// </summary>
    public void SetMicrophone(string microphoneName)
    {
        if (DissonanceComms != null)
        {
            Debug.Log("DissonanceClient: MicrophoneName = " + microphoneName);
            _dissonanceComms.MicrophoneName = microphoneName;
        }
    }

    /// <summary>
    /// Enable or disable microphone capture (mutes outgoing audio).
    /// </summary>
    public void SetMicrophoneMuted(bool isMuted)
    {
        if (DissonanceComms != null)
        {
            Debug.Log("DissonanceClient: IsMuted=" + isMuted);
            _dissonanceComms.IsMuted = isMuted;
        }
    }

    /// <summary>
    /// Enable or disable listening to other players' voices (deafens incoming audio).
    /// </summary>
    public void SetIsListening(bool isListening)
    {
        if (DissonanceComms != null)
        {
            Debug.Log("DissonanceClient: IsDeafened=" + !isListening);
            _dissonanceComms.IsDeafened = !isListening;
        }
    }

    public void SetHasMicrophone(bool hasMicrophone)
    {
        if (DissonanceComms != null)
        {
            HasMicrophone = hasMicrophone;
            _enableMicToggle.SetInteractable(hasMicrophone);

            // If the mic disappears while the mic toggle is the row's current quick action, the
            // quick action is reset and the toggle is made non-interactable again, so it ends
            // disabled after the reset.
            if (!hasMicrophone && _enableMicToggle.LinkedMenuRow.LinkedQuickSelectable.CurrentLinkedQuickSelectable == _enableMicToggle)
            {
                _enableMicToggle.LinkedMenuRow.ResetQuickAction();
                _enableMicToggle.SetInteractable(false);
            }
        }
    }
        

    public void DisableDissonance()
    {
        GetComponent<BasicMicrophoneCapture>()?.StopCapture();
        // Mutes only when not already muted, then deafens; EnableDissonance later undeafens but
        // leaves the mute state unchanged.
        if (!IsMuted)
        {
            SetMicrophoneMuted(true);
        }

        SetIsListening(false);
    }

    public void EnableDissonance()
    {
        SetIsListening(true);
        DissonanceComms.ResetMicrophoneCapture();

        if (DissonanceMicrophonePickerPanel.Instance != null)
        {
            DissonanceMicrophonePickerPanel.Instance.LinkDissonanceClient(this);
            DissonanceMicrophonePickerPanel.Instance.SetEnabledState(true);
        }

        InitialiseChat();
    }

    private void InitialiseChat()
    {
        IsAvailable = true;
    }

    private void Awake()
    {
        Instance = this;
        // MenuRowMiscellaneous.Instance must exist before this Awake, and SetHasMicrophone uses
        // this toggle without a null check.
        _enableMicToggle = MenuRowMiscellaneous.Instance.EnableMicToggle;
        if (DissonanceComms != null)
        {
           DissonanceComms.IsMuted = !_enableMicToggle.LinkedToggle.isOn; // Start unmuted if the normal preference is unmuted
        }

        if (DissonanceMicrophonePickerPanel.Instance != null)
        {
            DissonanceMicrophonePickerPanel.Instance.LinkDissonanceClient(this);
            DissonanceMicrophonePickerPanel.Instance.SetEnabledState(true);
        }
    }

    private void Start()
    {
        InitialiseChat();
        
        // Sets the initial state once; afterwards Update calls SetHasMicrophone only when the
        // device count crosses zero.
        SetHasMicrophone(Microphone.devices.Length > 0);
    }

    private void Update()
    {
        _timeSinceLastMicPoll += Time.deltaTime;
        // The counter resets to 0 rather than subtracting the poll time, so any time past the
        // threshold is dropped.
        if (_timeSinceLastMicPoll > _micPollTime)
        {
            bool hasMicrophoneDevices = Microphone.devices.Length > 0;
            if (HasMicrophone != hasMicrophoneDevices)
            {
                SetHasMicrophone(hasMicrophoneDevices);
            }

            if(DissonanceMicrophonePickerPanel.Instance != null)
                DissonanceMicrophonePickerPanel.Instance.ClientMicPoll();
            
            _timeSinceLastMicPoll = 0;
        }
    }

    /// <summary>
    /// Hides the picker panel and clears Instance, even if Instance now points to another client.
    /// </summary>
    private void OnDestroy()
    {
        if(DissonanceMicrophonePickerPanel.Instance != null)
            DissonanceMicrophonePickerPanel.Instance.SetEnabledState(false);
        Instance = null;
    }
}
