/*
 * Shows a live readout of the gaze hit point, camera position, player feet position and camera yaw
 * on a UI text panel, and can copy the same readings to the system clipboard in plain form. Awake
 * hides the panel and turns the component off. Initialise must run before Update, because it
 * fetches the gaze manager and player that Update reads, and only then does it turn the panel on
 * if the preference allows it. Update stores the readings in fields each frame, so a clipboard
 * copy uses the last frame's values.
 */
using UnityEngine;
using TMPro;

using XR.External;
using XR.General;
using XR.Utility;

using SolreliaDesktop.InteractionSystem;

public class PositionDebug : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so it refers to the most recently awakened instance.
    /// </summary>
    public static PositionDebug Instance { get; private set; }

    [SerializeField]
    private GameObject _positionDebugContainer;
    [SerializeField]
    private TextMeshProUGUI _outputText;

    private GazeManagerDesktop _gazeManager;
    private Player _player;

    /// <summary>
    /// Cached by Update so that AddToClipboard copies the same values the panel last showed.
    /// </summary>
    private Vector3 _gazeHitPos;
    private Vector3 _cameraPos;
    private Vector3 _floorPos;
    private Vector3 _cameraRot;

    void Awake()
    {
        Instance = this;
        // With the component disabled, Unity does not call Update, which would otherwise read the
        // null gaze manager and player before Initialise assigns them.
        Hide();
    }

    public void Initialise()
    {
        _gazeManager = BaseGazeManager.Instance;
        _player = Player.Instance;

        bool enablePositionDebug = XR.External.PreferenceManager.Instance.EnablePositionDebug;
        // The enabled flag controls whether Update runs, so a false preference leaves the readout
        // idle as well as hidden.
        enabled = enablePositionDebug;
        _positionDebugContainer.SetActive(enablePositionDebug);
    }

    public void Hide()
    {
        enabled = false;
        _positionDebugContainer.SetActive(false);
    }

    public void AddToClipboard()
    {
        // Unity's IMGUI TextEditor puts the text on the system clipboard; passing false gives
        // space separators, full vector strings and no degree sign.
        TextEditor textEditor = new TextEditor { text = GetOutputText(false) };
        textEditor.SelectAll();
        textEditor.Copy();
    }
    
    void Update()
    {
        // A zero vector stands for no hologram hit and is printed as NULL by GetVector3String.
        _gazeHitPos = _gazeManager.IsOnHologram ? _gazeManager.Position : Vector3.zero;
        _cameraPos = _gazeManager.CurrentCamera.transform.position;
        _floorPos = _player.transform.position;
        // Euler angles are in degrees, and only the y component (yaw) is printed later.
        _cameraRot = _gazeManager.CurrentCamera.transform.rotation.eulerAngles;

        _outputText.text = GetOutputText(true);
    }

    private string GetOutputText(bool forDisplay)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        string seperator = forDisplay ? "\t" : " ";
        
        // Only the gaze line passes zeroesIsNull, so a camera or feet position at the origin still
        // prints numbers.
        sb.Append(string.Format("Gaze Hit Position:{0}{1}\n", seperator , GetVector3String(_gazeHitPos, forDisplay, true)));
        sb.Append(string.Format("Cam Position:{0}{1}\n", seperator, GetVector3String(_cameraPos, forDisplay)));
        sb.Append(string.Format("Feet Position:{0}{1}\n", seperator, GetVector3String(_floorPos, forDisplay)));
        sb.Append(string.Format("View Rotation:{0}{1}", seperator, GetCameraRotationAboutUpString(forDisplay)));

        return sb.ToString();
    }

    private string GetVector3String(Vector3 vector, bool forDisplay, bool zeroesIsNull = false)
    {
        // A real hit exactly at the world origin is shown as NULL as well.
        if (zeroesIsNull && vector == Vector3.zero)
        {
            return "NULL";
        }

        if (forDisplay)
        {
            return VectorToStringForDisplay(vector);
        }

        return vector.ToFullString();
    }

    private string GetCameraRotationAboutUpString(bool forDisplay)
    {
        // Three decimals, for example a yaw of 90.12345 gives "90.123°" on screen and "90.123" on
        // the clipboard.
        return string.Format("{0:F3}{1}", _cameraRot.y, forDisplay ? "°" : "");
    }

    private string VectorToStringForDisplay(Vector3 vector)
    {
        // The "f" format uses two decimals, so (1.234, 0, -5.6789) becomes "(1.23, 0.00, -5.68)".
        return string.Format("({0:f}, {1:f}, {2:f})", vector.x, vector.y, vector.z);
    }
}
