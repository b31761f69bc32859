/*
 * Panel that shows live dictation and can append it to a TMP_InputField.
 * StartDictationForInputField resets the display, starts the shared DictationManager with this
 * panel's three handlers and registers the panel as current. Final results build up in a list, and
 * the latest hypothesis is shown in italics after them. Add writes the joined results into the
 * target field. Closing or destroying the panel stops dictation when this panel is current.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Windows.Speech;
using XR.General;
using XR.Utility;

public class DictationPanel : MonoBehaviour
{
    /// <summary>
    /// Only NewLine and FullStop add a separator, and any other value joins results with nothing
    /// between them.
    /// </summary>
    [SerializeField] private TextJoinType _textJoinType = TextJoinType.FullStop;
    [SerializeField] private bool _capitalizeFirstLetter = true;

    [SerializeField] private ScrollRect _resultScrollRect;
    [SerializeField] private TextMeshProUGUI _resultText;
    
    [Header("Status Display")]
    [SerializeField] private TextMeshProUGUI _panelTitleText;
    [SerializeField] private GameObject _restartObject;
    [SerializeField] private ErrorPanelViewModel _errorPanelVM;

    private const string INTRO_MESSAGE = "<i>Start talking into your Microphone to begin Dictation</i>";

    private List<string> _resultStrings = new List<string>();
    private string _currentHypothesisString = "";

    private TMP_InputField _currentInputFieldTarget;

    private DictationManager _dictationManager;

    /// <summary>
    /// Set only once DictationManager.Instance is found, so Initialise retries on later calls until
    /// then.
    /// </summary>
    private bool _hasInitialised;

    private System.Action _addSelectedCallback;

    private void Awake()
    {
        Initialise();
    }

    private void OnDestroy()
    {
        if(_dictationManager != null)
        {
            // This panel is passed, so dictation stops when it is the panel registered as current.
            _dictationManager.StopDictationRecognizer(this);
        }
    }

    private void Initialise()
    {
        if (!_hasInitialised)
        {
            _dictationManager = DictationManager.Instance;

            if(_dictationManager == null)
            {
                Debug.LogError("DictationPanel failed to find DictationManager");
                return;
            }

            _hasInitialised = true;
        }
    }

    public void StartDictationForInputField(TMP_InputField inputFieldTarget, System.Action addSelectedCallback = null)
    {
        Initialise();
        
        _currentInputFieldTarget = inputFieldTarget;
        _addSelectedCallback = addSelectedCallback;

        // The panel must be active before the handlers start their scroll coroutines.
        gameObject.SetActive(true);

        _restartObject.SetActive(false);
        
        _resultStrings.Clear();
        _currentHypothesisString = string.Empty;
        _resultText.text = INTRO_MESSAGE;

        // Starting comes before registration: registering closes any previous panel, and that
        // panel's stop request is ignored because it is no longer current.
        _dictationManager.StartDictationRecognizer(OnAvailabilityStatusChanged, OnResultReturned, OnHypothesisReturned);

        _dictationManager.SetCurrentDictationPanel(this);
    }

    private void OnAvailabilityStatusChanged(SpeechSystemStatus status)
    {
        // The restart button is hidden for every status except Stopped.
        _restartObject.SetActive(false);

        switch (status)
        {
            default:
                return;
            case SpeechSystemStatus.Failed:
                _panelTitleText.text = "Dictation - Error";
                _errorPanelVM.ShowError("Dictation Unavailable", _dictationManager.GetErrorMessage(), true);
                // Closing the error panel also closes this panel and stops dictation.
                _errorPanelVM.SetCloseAction(ClosePanel);
                return;
            case SpeechSystemStatus.Running:
                _panelTitleText.text = "Dictation - Running";
                return;
            case SpeechSystemStatus.Stopped:
                _restartObject.SetActive(true);
                _panelTitleText.text = "Dictation - Stopped";
                return;
        }
    }

    private void OnResultReturned(string result)
    {
        if (_capitalizeFirstLetter)
        {
            result = result.FirstCharToUpper();
        }

        // The result replaces the hypothesis it came from, so the italic preview is cleared.
        _currentHypothesisString = string.Empty;

        _resultStrings.Add(result);
        _resultText.text = GetTextFromDictationResults(_resultStrings, _currentHypothesisString);
        StartCoroutine(SetScrollBarToBottomAfterFrame());
    }

    private void OnHypothesisReturned(string hypothesis)
    {
        _currentHypothesisString = hypothesis;
        _resultText.text = GetTextFromDictationResults(_resultStrings, _currentHypothesisString);
        StartCoroutine(SetScrollBarToBottomAfterFrame());
    }

    /// <summary>
    /// Each result is followed by its separator, including the last one. For example, results
    /// "Hello" and "World" with FullStop and hypothesis "and" give "Hello. World.
    /// &lt;i&gt;and&lt;/i&gt;".
    /// </summary>
    private string GetTextFromDictationResults(List<string> results, string hypothesis = null)
    {
        StringBuilder sb = new StringBuilder();

        foreach (string result in results)
        {
            sb.Append(result);

            switch (_textJoinType)
            {
                case TextJoinType.NewLine:
                    sb.Append("\n");
                    break;
                case TextJoinType.FullStop:
                    sb.Append(". ");
                    break;
            }
        }

        if (!string.IsNullOrEmpty(hypothesis))
        {
            sb.Append(string.Format("<i>{0}</i>", hypothesis));
        }

        return sb.ToString();
    }

    public void OnRestartButtonPressed()
    {
        _dictationManager.RestartDictationRecognizer();
    }

    public void OnRejectButtonPressed()
    {
        ClosePanel();
    }

    public void OnAddButtonPressed()
    {
        // No hypothesis is passed, so only final results are added, with their trailing separator,
        // after any text already in the field.
        _currentInputFieldTarget.text += GetTextFromDictationResults(_resultStrings);

        if(_addSelectedCallback != null)
        {
            _addSelectedCallback();
        }

        ClosePanel();
    }

    public void ClosePanel()
    {
        if(_dictationManager!= null)
        {
            _dictationManager.StopDictationRecognizer(this);
        }

        gameObject.SetActive(false);
    }

    private IEnumerator SetScrollBarToBottomAfterFrame()
    {
        // Waiting for the end of the frame lets the new text lay out first. 0 is then the bottom
        // of the scroll area.
        yield return new WaitForEndOfFrame();
        _resultScrollRect.verticalNormalizedPosition = 0;
    }
}
