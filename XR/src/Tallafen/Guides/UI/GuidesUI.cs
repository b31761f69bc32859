/*
 * Base class for the guides interface. It holds the serialized panels and publishes them through
 * static properties in Awake. It switches between the start, step, outline and end panels as a
 * guide begins and finishes. Initialise fetches the guides manager and shows the start panel,
 * which resets StepTracker and hides the author menu, tether sphere and other panels. StartGuide
 * hides everything except the step panel, and ShowGuideCompletePanel unloads the current step
 * before showing the end panel. Derived classes supply the spawn position, top-left anchor and
 * exit behaviour, and assign Instance.
 */
using System.Threading.Tasks;

using UnityEngine;
using UnityEngine.SceneManagement;

using Tallafen.Guides.Tether;
using XR.Animation;

namespace Tallafen.Guides.UI
{
    public abstract class GuidesUI : MonoBehaviour
    {
        public abstract Vector3 PanelSpawnPosition { get; }
        public abstract RectTransform TopLeft { get; }

        /// <summary>
        /// The base class never assigns this, so a derived class must, as GuidesUIRE does in Awake.
        /// </summary>
        public static GuidesUI Instance { get; protected set; }

        [Header("General")]
        [SerializeField] protected CanvasGroup _guidesCanvasGroup;

        [Header("Guides UI Components")]
        [SerializeField] private MediaPanel _mediaPanel;
        [SerializeField] private OutlinePanelViewModel _outlinePanelVM;
        [SerializeField] private StepPanel _stepPanel;
        [SerializeField] private AnimationInterfacePanel _animationInterfacePanel;
        [SerializeField] private GuideStartPanel _startPanel;
        [SerializeField] private GuideEndPanel _endPanel;
        [SerializeField] private SettingsPanel _settingsPanel;
        [SerializeField] private QuitGuidePanel _quitPanel;
        [SerializeField] private GuidesCommentsPanel _commentsPanel;
        [SerializeField] private LabelsPanel _labelsPanel;

        /// <summary>
        /// Static copies of the serialized panels, filled in Awake, let other code reach a panel
        /// without a GuidesUI reference; a second GuidesUI would overwrite them.
        /// </summary>
        public static StepPanel StepPanel { get; private set; }
        public static MediaPanel MediaPanel { get; private set; }
        public static OutlinePanelViewModel OutlinePanel { get; private set; }
        public static GuideStartPanel GuideStartPanel { get; private set; }
        public static GuideEndPanel GuideEndPanel { get; private set; }
        public static QuitGuidePanel QuitPanel { get; private set; }
        public static AnimationInterfacePanel AnimInterfacePanel { get; private set; }
        public static GuidesCommentsPanel CommentsPanel { get; private set; }
        public static LabelsPanel LabelsPanel { get; private set; }
        public static SettingsPanel SettingsPanel { get; private set; }

        protected GuidesManager _guidesManager;

        public virtual void Initialise()
        {
            _guidesManager = GuidesManager.Instance;

            ShowGuideStartPanel();
        }

        public abstract void OnExitGuides();

        public void ShowGuideStartPanel()
        {
            // StepTracker is reset each time the start panel is shown, before any panel changes.
            StepTracker.Instance.Reset();
            TooltipHandler.HideTooltip();

            AuthorMenuManager.Instance.SetAuthorMenuActive(false);

            TetherSphere.Instance.SetTetherSphereActiveState(false);

            // The outline is refreshed while hidden, so its content is current before the guide
            // starts.
            _outlinePanelVM.RefreshOutlinePanel();
            _outlinePanelVM.SetOutlinePanelActive(false);
            _stepPanel.SetStepPanelActive(false);
            _endPanel.SetGuideCompletePanelActive(false);

            _startPanel.SetStartPanelActive(true);
            _startPanel.HideProgressPanel();
            // Binds the step panel's next button to StepTracker.NextStep, labelled "Next Step", on
            // each return to the start panel.
            _stepPanel.SetNextStepButtonFunction(StepTracker.Instance.NextStep, "Next Step", true);

            // The canvas group hidden in Start becomes visible only here.
            _guidesCanvasGroup.gameObject.SetActive(true);
        }

        public void ShowGuideCompletePanel()
        {
            TooltipHandler.HideTooltip();
            // The unload event is invoked directly so step monitors can clean up before the end
            // panel shows.
            StepTracker.Instance.OnUnloadStep.Invoke();
            TetherSphere.Instance.SetTetherSphereActiveState(false);

            _stepPanel.SetStepPanelActive(false);
            _startPanel.SetStartPanelActive(false);
            _endPanel.SetGuideCompletePanelActive(true);
        }

        /// <summary>
        /// Returns an already-completed task, so awaiting callers continue at once.
        /// </summary>
        public Task StartGuide(GuidesManager.Mode mode) 
        {
            HideAllPanels();
            _stepPanel.SetStepPanelActive(true);
            _outlinePanelVM.InitialiseOnGuideStart();

            return Task.CompletedTask;
        }

        private void HideAllPanels()
        {
            _stepPanel.SetStepPanelActive(false);
            _outlinePanelVM.SetOutlinePanelActive(false);
            _startPanel.SetStartPanelActive(false);
            _endPanel.SetGuideCompletePanelActive(false);
        }

        private void SetPublicProperties()
        {
            MediaPanel = _mediaPanel;
            StepPanel = _stepPanel;
            OutlinePanel = _outlinePanelVM;
            GuideStartPanel = _startPanel;
            GuideEndPanel = _endPanel;
            QuitPanel = _quitPanel;
            AnimInterfacePanel = _animationInterfacePanel;
            CommentsPanel = _commentsPanel;
            LabelsPanel = _labelsPanel;
            SettingsPanel = _settingsPanel;
        }

        protected virtual void Awake() 
        {
            // The static panel properties are set in Awake so other components can read them in
            // their own Start.
            SetPublicProperties();
        }
        
        protected virtual void Start()
        {
            // Switches the interaction menu to single-user guides mode.
            InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.SingleUserGuides);

            // The canvas stays hidden until ShowGuideStartPanel turns it on.
            _guidesCanvasGroup.gameObject.SetActive(false);
        }

    }
}
