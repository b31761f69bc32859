/*
 * Wraps a Windows DictationRecognizer for one DictationPanel at a time. Start stores the panel's
 * callbacks, subscribes to the recognizer's events and starts it. Update polls the recognizer
 * status and reports changes to the availability callback. Stop only takes effect when called for
 * the panel registered as current. The last error HRESULT and completion cause are kept so
 * GetErrorMessage can explain a failure.
 */
using UnityEngine;
using UnityEngine.Windows.Speech;

public class DictationManager : MonoBehaviour
{
    /// <summary>
    /// HRESULT checked in DictationErrorCallback. unchecked is needed because the hex value is
    /// above int.MaxValue.
    /// </summary>
    private const int BAD_SETTINGS_ERROR_CODE = unchecked((int)0x80045509);
    
    /// <summary>
    /// Seconds handed to the recognizer on every StartDictationRecognizer call.
    /// </summary>
    [SerializeField] private float _initialSilenceTimeout = 5.0f;

    /// <summary>
    /// Assigned in Awake, so the last instance to wake is the one that is used.
    /// </summary>
    public static DictationManager Instance { get; private set; }

    private DictationRecognizer _dictationRecognizer;
    private DictationPanel _currentDictationPanel;

    [SerializeField] private SpeechSystemStatus _currentStatus;
    private bool _actionsSubscribed;
    /// <summary>
    /// Set by StartDictationRecognizer. While it is set, Update reports the status every frame. It
    /// is cleared by the first Stopped reading, and that reading is not reported.
    /// </summary>
    private bool _ignoreStoppedForOneFrame;

    private string _currentResult;
    private string _currentHypothesis;
    private bool _windowsSettingEnabled = true;

    private System.Action<SpeechSystemStatus> _availabilityChangedCallback;
    private System.Action<string> _currentResultCallback;
    private System.Action<string> _currentHypothesisCallback;

    private DictationCompletionCause _completionCause;

    void Awake()
    {
        Instance = this;

        // SetActionSubscriptions makes a new recognizer whenever it subscribes, so this one mainly
        // supplies the initial status.
        _dictationRecognizer = new DictationRecognizer();

        _currentStatus = _dictationRecognizer.Status;
    }

    void Update()
    {
        if (_availabilityChangedCallback != null)
        {
            if(_currentStatus != _dictationRecognizer.Status || _ignoreStoppedForOneFrame)
            {
                _currentStatus = _dictationRecognizer.Status;

                // Trace after Start: _currentStatus is forced to Running and the flag is set. A
                // Running reading calls back with Running, while a Stopped reading clears the flag
                // and returns silently.
                if (_ignoreStoppedForOneFrame)
                {
                    if (_currentStatus == SpeechSystemStatus.Stopped)
                    {
                        _ignoreStoppedForOneFrame = false;
                        return;
                    }
                }

                _availabilityChangedCallback(_currentStatus);
            }
        }
    }

    public void StartDictationRecognizer(System.Action<SpeechSystemStatus> availabilityChangedCallback, System.Action<string> resultCallback, System.Action<string> hypothesisCallback = null)
    {
        _ignoreStoppedForOneFrame = true;
        _currentStatus = SpeechSystemStatus.Running;
        _availabilityChangedCallback = availabilityChangedCallback;
        _currentResultCallback = resultCallback;
        _currentHypothesisCallback = hypothesisCallback;

        // Subscribing may replace _dictationRecognizer, so the timeout is set only after it and
        // Start is called on the new instance.
        SetActionSubscriptions(true);
        
        _dictationRecognizer.InitialSilenceTimeoutSeconds = _initialSilenceTimeout;
        _dictationRecognizer.Start();
    }

    /// <summary>
    /// The new panel is stored before the old one is closed. The old panel's ClosePanel calls
    /// StopDictationRecognizer with itself, which then no longer matches and returns, so the
    /// running session survives.
    /// </summary>
    public void SetCurrentDictationPanel(DictationPanel panel)
    {
        DictationPanel oldPanel = _currentDictationPanel;
        _currentDictationPanel = panel;
        if (oldPanel)
        {
            oldPanel.ClosePanel();
        }
    }

    public void StopDictationRecognizer(DictationPanel panel = null)
    {
        // The default null matches only when no panel is registered.
        if(panel != _currentDictationPanel)
        {
            return;
        }

        if (_dictationRecognizer.Status != SpeechSystemStatus.Stopped)
        {
            _dictationRecognizer.Stop();
        }

        _currentResult = string.Empty;
        _currentHypothesis = string.Empty;

        _availabilityChangedCallback = null;
        _currentResultCallback = null;
        _currentHypothesisCallback = null;

        SetActionSubscriptions(false);

        _currentDictationPanel = null;
    }

    /// <summary>
    /// Does nothing if the requested state is already in place, so events are never added or
    /// removed twice. Unsubscribing keeps the same recognizer.
    /// </summary>
    private void SetActionSubscriptions(bool subscribe)
    {
        if(subscribe != _actionsSubscribed)
        {
            if (subscribe)
            {
                _dictationRecognizer = new DictationRecognizer();

                _dictationRecognizer.DictationResult += DictationResultCallback;
                _dictationRecognizer.DictationHypothesis += DictationHypothesisCallback;
                _dictationRecognizer.DictationComplete += DictationCompleteCallback;
                _dictationRecognizer.DictationError += DictationErrorCallback;
            }
            else
            {
                _dictationRecognizer.DictationResult -= DictationResultCallback;
                _dictationRecognizer.DictationHypothesis -= DictationHypothesisCallback;
                _dictationRecognizer.DictationComplete -= DictationCompleteCallback;
                _dictationRecognizer.DictationError -= DictationErrorCallback;
            }

            _actionsSubscribed = subscribe;
        }
    }

    /// <summary>
    /// Keeps the stored callbacks. After a Stop this subscribes a fresh recognizer, but the
    /// callbacks are then null.
    /// </summary>
    public void RestartDictationRecognizer()
    {
        SetActionSubscriptions(true);
        _dictationRecognizer.Start();
    }

    /// <summary>
    /// The confidence level is ignored, and every result is forwarded.
    /// </summary>
    private void DictationResultCallback(string text, ConfidenceLevel confidence)
    {
        _currentResult = text;
        
        if (_currentResultCallback != null)
        {
            _currentResultCallback(_currentResult);
        }
    }

    private void DictationHypothesisCallback(string text)
    {
        _currentHypothesis = text;

        if (_currentHypothesisCallback != null)
        {
            _currentHypothesisCallback(_currentHypothesis);
        }
    }

    private void DictationCompleteCallback(DictationCompletionCause completionCause)
    {
        // Kept for GetErrorMessage. A Complete cause is stored too, and only other causes are
        // logged.
        _completionCause = completionCause;
        
        if (completionCause != DictationCompletionCause.Complete)
        {
            Debug.LogErrorFormat("Dictation completed unsuccessfully: {0}", completionCause);
        }
    }

    private void DictationErrorCallback(string error, int hresult)
    {
        Debug.LogErrorFormat("Dictation error: {0}; HResult = {1}.", error, hresult);

        if(hresult == BAD_SETTINGS_ERROR_CODE)
        {
            OnInitialisationError();
        }
    }

    public void OnInitialisationError()
    {
        Debug.LogError("Dictation Manager Initialisation Error");
        // Nothing here sets this back to true, so the settings message is returned from now on.
        _windowsSettingEnabled = false;
    }

    /// <summary>
    /// The Windows-setting message comes first, then one based on the last completion cause. For
    /// example, TimeoutExceeded falls to default and gives "Dictation Initialisation error -
    /// TimeoutExceeded".
    /// </summary>
    public string GetErrorMessage()
    {
        if (!_windowsSettingEnabled)
        {
            return "Dictation Support Not Enabled. Please enable 'Online Speech Recognition' in Windows Settings: Settings > Privacy > Speech";
        }

        switch (_completionCause)
        {
            default:
                return "Dictation Initialisation error - " + _completionCause.ToString();
            case DictationCompletionCause.NetworkFailure:
                return "No Network available. Please connect to the Internet to use Dictation";
            case DictationCompletionCause.MicrophoneUnavailable:
                return "No Microphone can be found. Please ensure that a Microphone is connected to use Dictation";
        }
    }
}
