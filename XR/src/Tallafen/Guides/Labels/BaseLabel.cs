/*
 * Base for labels that link a text panel to a point by a line. Subclasses set Type, redraw the
 * line each frame through MonitorLinePositions, and handle trigger presses through the
 * manipulation hooks. Activation and destruction are reported to LabelManager, so its lists for
 * each label type keep track of the label. While the pointer hovers, the gesture manager's trigger
 * event calls ProcessLabelManipulationStart. Start caches the gaze and gesture managers and
 * mirrors the player's mouse-lock state, and OnDestroy removes those subscriptions.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using XR.CADLoad;
using XR.General;

namespace Tallafen.Guides.Labels
{
    public abstract class BaseLabel : MonoBehaviour
    {
        [SerializeField] private RectTransform _mainLabelRect;
        [SerializeField] private TMP_Text _labelText;
        [SerializeField] private LineRenderer _lineRenderer;
        [SerializeField] private Transform _lineAnchor;
        [SerializeField] private Image _canvasBackground;
        [SerializeField] private Image _graphic;

        /// <summary>
        /// Kept in step with PlayerManager through MouseLockedState and read by subclasses.
        /// </summary>
        protected bool _mouseLockedState;
        protected GazeManagerDesktop _gazeManager;
        protected GestureManagerDesktop _gestureManager;
        protected Transform _objectsTransform;

        protected bool _interactionActive;
        protected bool _hoveredOver;
        protected float _pointerDistance;
        protected Vector3 _initialPointerPosition;
        protected Vector3 _currentPointerPosition;
        protected Vector3 _initialGrabPoint;
        protected Vector3 _currentGrabPoint;
        /// <summary>
        /// Set by subclasses; it decides whether activation registers with LabelManager and which
        /// list LabelDestroyed cleans.
        /// </summary>
        public LabelType Type { get; protected set; }

        protected RectTransform LabelRect { get { return _mainLabelRect; } }

        protected TMP_Text LabelText { get { return _labelText; } }

        protected Image CanvasBackground { get { return _canvasBackground; } }

        protected Image Graphic { get { return _graphic; } }

        protected LineRenderer LineRenderer { get { return _lineRenderer; } }
        protected Transform LineAnchor { get { return _lineAnchor; } }

        public virtual void SetLabelActiveState(bool active)
        {
            if (active)
            {
                // Only Standard labels join the manager's active list, which drives paging and
                // ModelLabelsShowing.
                if (Type == LabelType.Standard)
                    LabelManager.Instance.AddToActiveLabels(this);

                // Each call with true starts another per-frame coroutine.
                StartCoroutine(MonitorLinePositionsRoutine());
            }
            else
            {
                // Removal runs for every type, and the monitoring coroutine is not stopped here.
                LabelManager.Instance.RemoveFromActiveLabels(this);
                _lineRenderer.enabled = false;
            }
        }

        public void DestroyLabel()
        {
            // The manager is told first so that no list keeps a reference to the destroyed object.
            LabelManager.Instance.LabelDestroyed(this);
            if (gameObject != null)
                Destroy(gameObject);
        }

        public enum LabelType
        {
            Standard,
            CorrectSelection,
            IncorrectSelection,
            Shape
        }
        public virtual void PointerEnter(BaseEventData ped)
        {
            // The flag stops a double subscription, so one press calls the handler once.
            // _gestureManager must already have been set by Start.
            if (!_hoveredOver)
            {
                _gestureManager.PointerTriggerPressed += ProcessLabelManipulationStart;
                _hoveredOver = true;
            }
        }

        public virtual void PointerExit(BaseEventData ped)
        {
            if (_hoveredOver)
            {
                _gestureManager.PointerTriggerPressed -= ProcessLabelManipulationStart;
                _hoveredOver = false;
            }
        }

        private void MouseLockedState(bool state)
        {
            _mouseLockedState = state;
        }

        private System.Collections.IEnumerator MonitorLinePositionsRoutine()
        {
            // The loop ends on the first frame after the component is disabled.
            while (enabled)
            {
                MonitorLinePositions();

                yield return null;
            }
        }

        protected abstract void MonitorLinePositions();

        protected abstract void ProcessLabelManipulationStart();

        protected abstract void ProcessLabelManipulationEnd();

        private void Start()
        {
            _gazeManager = BaseGazeManager.Instance;
            _gestureManager = BaseGestureManager.Instance;

            _mouseLockedState = PlayerManager.Instance.MouseLocked;
            PlayerManager.Instance.MouseLockStateChanged += MouseLockedState;
        }

        private void OnDestroy()
        {
            PlayerManager.Instance.MouseLockStateChanged -= MouseLockedState;
            // Unsubscribes only if PointerEnter subscribed without a matching PointerExit.
            if (_hoveredOver)
                _gestureManager.PointerTriggerPressed -= ProcessLabelManipulationStart;
        }
    }
}
