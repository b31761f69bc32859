/*
 * Pop-up tool picker opened for a ToolActivator or a GhostParent at the current mouse position.
 * Picking a tool either uses it on the activator through the Toolbox, starts the ghost parent's
 * auto move, or shows a wrong-tool message on the step panel. The picker won't open while the
 * mouse is locked or in author mode. While it is open, a coroutine closes it on a click outside
 * the panel, on any movement input, or when the mouse becomes locked. The hover flag that
 * coroutine reads is set through SetMouseOverState.
 */
using System.Collections;

using UnityEngine;
using UnityEngine.UI;

using XR.General;

namespace Tallafen.Guides.UI
{
    public class OperatorToolPanel : MonoBehaviour
    {
        public static OperatorToolPanel Instance { get; private set; }

        [SerializeField] private GameObject _toolPanel = null;
        [SerializeField] private Button _flatScrewdriverButton = null;
        [SerializeField] private Button _phillipsScrewdriverButton = null;
        [SerializeField] private Button _pistolGunButton = null;
        [SerializeField] private Button _clothButton = null;
        [SerializeField] private Button _spannerButton = null;
        [SerializeField] private Button _pliersButton = null;
        [SerializeField] private Button _adjustableWrenchButton = null;

        /// <summary>
        /// Parent canvas found in Start; its camera and plane distance place the panel, so
        /// ShowPanel needs Start to have run.
        /// </summary>
        Canvas _canvas;

        // References to tool activators / ghost parent upon which panel was instantiated
        ToolActivator _activator;
        /// <summary>
        /// The activator overload does not clear this, but UseTool checks _activator first, so a
        /// stale ghost parent is ignored then.
        /// </summary>
        GhostParent _parent;
        /// <summary>
        /// Mouse position with z set to the canvas plane distance, so ScreenToWorldPoint lands on
        /// the canvas plane under the cursor. For example, mouse (400, 300) with a plane distance
        /// of 1 gives the point 1 unit in front of the camera along that pixel's ray.
        /// </summary>
        Vector3 _screenPosOnPanelOpen;

        const string INCORRECT_TOOL_TEXT = "Wrong tool! Try again.";

        /// <summary>
        /// True while the cursor is over the panel; clicks then count as panel use, not as closing
        /// clicks.
        /// </summary>
        bool _mouseHoverState = false;

        public void ShowPanel(ToolActivator activator)
        {
            // A locked mouse or author mode blocks the picker completely, and the stored target is
            // left unchanged.
            if (PlayerManager.Instance.MouseLocked || GuidesManager.Instance.CurrentMode == GuidesManager.Mode.Author)
            {
                return;
            }

            _activator = activator;

            _screenPosOnPanelOpen = Input.mousePosition;
            _screenPosOnPanelOpen.z = _canvas.planeDistance;
            _toolPanel.transform.position = _canvas.worldCamera.ScreenToWorldPoint(_screenPosOnPanelOpen);

            _toolPanel.SetActive(true);

            // UseTool does not hide the panel; closing is left to this coroutine.
            StartCoroutine(MonitorPanelWhilstActive());
        }

        public void ShowPanel(GhostParent parent)
        {
            if (PlayerManager.Instance.MouseLocked || GuidesManager.Instance.CurrentMode == GuidesManager.Mode.Author)
            {
                return;
            }
            
            // _activator is cleared here, so UseTool tests the tool against this ghost parent.
            _activator = null;
            _parent = parent;

            _screenPosOnPanelOpen = Input.mousePosition;
            _screenPosOnPanelOpen.z = _canvas.planeDistance;
            _toolPanel.transform.position = _canvas.worldCamera.ScreenToWorldPoint(_screenPosOnPanelOpen);

            _toolPanel.SetActive(true);

            StartCoroutine(MonitorPanelWhilstActive());
        }

        public void SetMouseOverState(bool isOnPanel)
        {
            _mouseHoverState = isOnPanel;
        }

        /// <summary>
        /// Correctness depends on whichever target the last ShowPanel set. An activator is matched
        /// by its type, and clockwise and anticlockwise screwdriver types accept the same
        /// screwdriver. A ghost parent decides through CanBeActivatedBy. For example, a
        /// PhillipsScrewdriverAntiClockwise activator with FlatScrewdriver chosen shows the
        /// wrong-tool text.
        /// </summary>
        private void UseTool(GuidesTool tool)
        {
            bool correctTool = false;

            // Unity's bool test on objects treats a destroyed activator as absent, so control
            // falls through to the ghost-parent branch.
            if (_activator)
            {
                switch (_activator.Type)
                {
                    case ActivatorType.FlatScrewdriverClockwise:
                    case ActivatorType.FlatScrewdriverAntiClockwise:
                        correctTool = tool == GuidesTool.FlatScrewdriver;
                        break;
                    case ActivatorType.PhillipsScrewdriverClockwise:
                    case ActivatorType.PhillipsScrewdriverAntiClockwise:
                        correctTool = tool == GuidesTool.PhillipsScrewdriver;
                        break;
                    case ActivatorType.Pliers:
                        correctTool = tool == GuidesTool.Pliers;
                        break;
                    case ActivatorType.Cloth:
                        correctTool = tool == GuidesTool.Cloth;
                        break;
                    case ActivatorType.Combiwrench:
                        correctTool = tool == GuidesTool.Combiwrench;
                        break;
                    case ActivatorType.PistolGun:
                        correctTool = tool == GuidesTool.PistolGun;
                        break;
                    case ActivatorType.AdjustableWrench:
                        correctTool = tool == GuidesTool.AdjustableWrench;
                        break;
                    // Activator types not listed keep correctTool false, so every tool is reported
                    // wrong for them.
                    default:
                        break;
                }

                if (correctTool)
                {
                    Toolbox.Instance.UseTool(tool, _activator);
                }
                else
                {
                    GuidesUI.StepPanel.ShowIncorrectActionPanel(INCORRECT_TOOL_TEXT);
                }
            }
            else if (_parent)
            {
                // Reached only when no activator is set; if neither target is set, the press does
                // nothing.
                if (_parent.CanBeActivatedBy(tool))
                {
                    _parent.ActivateAutoMove(true);
                }
                else
                {
                    GuidesUI.StepPanel.ShowIncorrectActionPanel(INCORRECT_TOOL_TEXT);
                }
            }
        }

        private void Awake()
        {
            Instance = this;

            _flatScrewdriverButton.onClick.AddListener(() => UseTool(GuidesTool.FlatScrewdriver));
            _phillipsScrewdriverButton.onClick.AddListener(() => UseTool(GuidesTool.PhillipsScrewdriver));
            _pistolGunButton.onClick.AddListener(() => UseTool(GuidesTool.PistolGun));
            _clothButton.onClick.AddListener(() => UseTool(GuidesTool.Cloth));
            // The spanner button maps to the Combiwrench tool.
            _spannerButton.onClick.AddListener(() => UseTool(GuidesTool.Combiwrench));
            _pliersButton.onClick.AddListener(() => UseTool(GuidesTool.Pliers));
            _adjustableWrenchButton.onClick.AddListener(() => UseTool(GuidesTool.AdjustableWrench));
        }

        // Start is called before the first frame update
        private void Start()
        {
            _canvas = GetComponentInParent<Canvas>();
            // Hidden in Start, so the panel first appears through ShowPanel.
            _toolPanel.SetActive(false);
        }

        /// <summary>
        /// Monitor whether sibling panels have been interacted with - close the tool panel accordingly.
        /// </summary>
        IEnumerator MonitorPanelWhilstActive()
        {
            // The short delay skips the frame of the click that opened the panel, so that click
            // doesn't count as an outside click that closes it at once.
            yield return new WaitForSeconds(0.1f);

            while (_toolPanel.activeSelf)
            {
                // Any of these closes the panel: a left or right press while not hovering,
                // non-zero movement input, or a locked mouse. The loop exits on the frame after
                // the panel becomes inactive, whoever hid it.
                if ((!_mouseHoverState && (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))) ||
                    BaseGestureManager.Instance.MovementInput != Vector2.zero || PlayerManager.Instance.MouseLocked)
                {
                    _toolPanel.SetActive(false);
                }
                
                yield return null;
            }
        }
    }
}
