/*
 * Drives a single panel for editing the snap comment of a GuidesGhost. Show fills both the input
 * field and the text with the current comment, and confirm or cancel writes the result back to
 * whichever ghost was last assigned through CurrentGhost. Awake registers the static Instance and
 * hides both panels.
 */
using Tallafen.Guides;
using TMPro;
using UnityEngine;
using XR.General;

public class GuideSnapCommentManager : MonoBehaviour
{
    public static GuideSnapCommentManager Instance;

	[SerializeField]
	private GameObject _panelObject;

    [SerializeField]
    private TMP_Text _snapCommentText;

    [SerializeField]
    private TMP_InputField _snapCommentInputField;

    [SerializeField]
    private ErrorPanelViewModel _snapEventPanel;

    private GuidesGhost _currentGhost;

    public GameObject SnapCommentPanel { get { return _panelObject; } }
    public TMP_Text SnapCommentText { get { return _snapCommentText; } }
    /// <summary>
    /// This must be set before either button is pressed, because both handlers call into the ghost.
    /// </summary>
    public GuidesGhost CurrentGhost { set { _currentGhost = value; } }
    public ErrorPanelViewModel SnapEventPanel { get { return _snapEventPanel; } }

    public void OnConfirmButtonPressed()
    {
        // The confirmed value is read from the text component, not the input field.
        _currentGhost.SetSnapCommentText(_snapCommentText.text);
        _panelObject.SetActive(false);
    }

    public void OnCancelButtonPressed()
    {
        // Cancel clears the comment on the ghost and in both UI fields rather than restoring the
        // previous text.
        _currentGhost.SetSnapCommentText("");
        _snapCommentInputField.text = _snapCommentText.text = "";
        _panelObject.SetActive(false);
    }

    public void Show(string currentCommentText)
    {
        _panelObject.SetActive(true);
        _snapCommentInputField.text = currentCommentText;
        _snapCommentText.text = currentCommentText;

        // The panel is placed one unit in front of the main camera only when PlatformHandler.IsVR
        // is true.
        if(PlatformHandler.IsVR)
        {
            _panelObject.transform.position = Camera.main.transform.position + Camera.main.transform.forward;
        }
    }

    public void Hide()
    {
        _panelObject.SetActive(false);
    }

    private void Awake()
    {
        Instance = this;

        _panelObject.SetActive(false);
        SnapEventPanel.gameObject.SetActive(false);
    }
}
