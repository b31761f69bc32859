/*
 * Draws a ruler between two world points: a line stretched between start and end caps, and a label
 * showing the distance as formatted by RulerDisplayManager. SetRulerPositions stores the points,
 * then updates the text, the label placement and the line geometry. LateUpdate turns the label
 * toward the main camera every frame. The visibility flag, direction and instance id are reported
 * by NotifyPosition to the layout action listener. Initialise runs once, from Start or from the
 * first SetRulerPositions, whichever comes first.
 */
using Tallafen.ProductionLayout;
using TMPro;
using UnityEngine;

namespace Solrelia.Alignment
{
    /// <summary>
    /// A ruler that displays the real-world measurement between two set points, with leader lines/arrows pointing to both points, and text in the middle giving the measurement.
    /// </summary>
    public class AlignmentDistanceRuler : MonoBehaviour
    {
        [SerializeField] private Transform rulerLine;
        [SerializeField] private Transform rulerStart;
        [SerializeField] private Transform rulerEnd;
        [SerializeField] private Transform TextCanvas;
        [SerializeField] private TextMeshProUGUI RulerText;

        private Camera PlayerCamera;
        /// <summary>
        /// Midpoints of the label's left and right edges, used to tell whether the text reads
        /// backwards on screen.
        /// </summary>
        private Vector3 m_textStartAnchor;
        private Vector3 m_textEndAnchor;

        private Vector3 StartPosition;
        private Vector3 EndPosition;
        private float Distance;

        /// <summary>
        /// The label sits at this fraction of the way from start to end; 0.5 is the midpoint.
        /// </summary>
        private readonly float m_labelPositionAlongLine = 0.5f;

        private RulerDisplayManager m_RDM;
        private bool initialised = false;
        private bool isActive = false;
        private AlignmentDirection alignmentDirection;

        /// <summary>
        /// Stays -1 until SetInstance is called, and is sent with every NotifyPosition report.
        /// </summary>
        public int _instanceId = -1;

        private ILayoutActionListener _actionListener;

        private GameObject modelGameObject;
        public void SetRulerPositions(Vector3 start, Vector3 end)
        {
            // Initialisation is done lazily because this can be called before Start.
            if (!initialised) { Initialise(); }

            StartPosition = start;
            EndPosition = end;

            UpdateLabelText();
            UpdateRuler();
            UpdateRulerLine();
        }


        public void EnableRuler()
        {
            this.gameObject.SetActive(true);
            // isActive mirrors the GameObject's active state and decides what NotifyPosition
            // reports.
            isActive = true;
        }

        public void DisableRuler()
        {
            this.gameObject.SetActive(false);
            isActive = false;
        }

        public Vector3 GetStartPositon()
        {
            return StartPosition;
        }

        public Vector3 GetEndPosition()
        {
            return EndPosition;
        }

        public bool GetVisibility()
        {
            return isActive;
        }

        public Transform GetTextTransform()
        {
            return RulerText.transform;
        }
        public void SetRulerAlignmentDirection(AlignmentDirection direction)
        {
            alignmentDirection = direction;
        }

        public AlignmentDirection GetRulerAlignmentDirection()
        {
            return alignmentDirection;
        }

        public void NotifyPosition()
        {
            // An active ruler reports true with its points; an inactive one reports false with
            // zero vectors.
            if (isActive)
            {
                _actionListener.AutoDimension(_instanceId, (int)alignmentDirection, true, StartPosition, EndPosition);
                return;
            }
            _actionListener.AutoDimension(_instanceId, (int)alignmentDirection, false, Vector3.zero, Vector3.zero);
        }

        public void SetInstance(int instanceId)
        {
            _instanceId = instanceId;
        }

        public float GetDistance()
        {
            return Distance;
        }

        public void SetAttachedModel(GameObject attachedModel)
        {
            modelGameObject = attachedModel;
        }

        public GameObject GetAttachedModel()
        {
            return modelGameObject;
        }

        private void UpdateRuler()
        {
            UpdateLabelRotation();
            MakeTextReadable();
        }


        /// <summary>
        /// Sets the label text to the current distance between the start and end positions.
        /// </summary>
        private void UpdateLabelText()
        {
            TextCanvas.right = EndPosition - StartPosition;
            // Distance is in world units, e.g. (0, 0, 0) to (3, 4, 0) gives 5, which
            // RulerDisplayManager turns into text.
            Distance = Vector3.Distance(StartPosition, EndPosition);
            RulerText.text = m_RDM.GetDistanceString(Distance);
        }

        private void UpdateLabelRotation()
        {
            // LookAt points the canvas's forward at the camera; MakeTextReadable then corrects the
            // facing.
            TextCanvas.LookAt(PlayerCamera.transform.transform.position);
        }

        /// <summary>
        /// This keeps the text readable after it is rotated.
        /// </summary>
        private void MakeTextReadable()
        {
            // The 180-degree turn about the canvas's up axis makes the text face the camera
            // instead of away from it.
            TextCanvas.Rotate(TextCanvas.up, 180f, Space.World);

            UpdateLabelAnchorPositions();

            Vector2 startTextScreenPoint = PlayerCamera.WorldToScreenPoint(m_textStartAnchor);
            Vector2 endTextScreenPoint = PlayerCamera.WorldToScreenPoint(m_textEndAnchor);

            // If the text's left edge lands to the right of its right edge on screen, the text
            // reads backwards, so it is spun 180 degrees about its forward axis.
            if (startTextScreenPoint.x > endTextScreenPoint.x)
                TextCanvas.Rotate(TextCanvas.forward, 180f, Space.World);

            Vector3 labelPosition = StartPosition + ((EndPosition - StartPosition) * m_labelPositionAlongLine);

            TextCanvas.position = labelPosition + ((TextCanvas.up * m_RDM.LabelHeight) - (TextCanvas.forward * m_RDM.LabelAboveNodeHeight)) * TextCanvas.parent.lossyScale.x;
            TextCanvas.localPosition = Vector3.zero;
        }

        /// <summary>
        /// Calculate the points at either side of the text and store them as the text anchor positions.
        /// </summary>
        private void UpdateLabelAnchorPositions()
        {
            Vector3[] worldCorners = new Vector3[4];

            // Unity returns the corners as bottom-left, top-left, top-right, bottom-right, so 0
            // and 1 give the left edge midpoint and 2 and 3 give the right.
            RulerText.rectTransform.GetWorldCorners(worldCorners);

            m_textStartAnchor = (worldCorners[0] + worldCorners[1]) / 2.0f;
            m_textEndAnchor = (worldCorners[2] + worldCorners[3]) / 2.0f;
        }


        #region Line
        private void UpdateRulerLine()
        {
            // Example with a length L of 1, caps of 0.1 each and a parent scale of 1: the line's y
            // scale is (1 − 0.2) / 2 = 0.4, the start cap sits at 0.1 − 0.5 = −0.4, the end cap at
            // 0.5 − 0.1 = 0.4, and the line offset is (0.1 − 0.1) / 2 = 0.
            Vector3 stretchValue = EndPosition - StartPosition;
            Vector3 newLocalLineScale = rulerLine.localScale;
            Vector3 newPosition = StartPosition + stretchValue / 2;
            float yStart = rulerStart.localScale.y;
            float yEnd = rulerEnd.localScale.y;
            float parentLossyScale = rulerLine.parent != null ? rulerLine.parent.lossyScale.x : 1f;
            // A zero scale is replaced by 1 to avoid dividing by zero below.
            if (parentLossyScale == 0)
            {
                parentLossyScale = 1;
            }

            newLocalLineScale.y = (stretchValue.magnitude - (yStart + yEnd) * parentLossyScale) / (2f * parentLossyScale);
            // If the caps together are longer than the span, the line collapses to zero rather
            // than taking a negative scale.
            if (newLocalLineScale.y < 0)
            {
                newLocalLineScale.y = 0;
            }
            rulerLine.localScale = newLocalLineScale;
            // Turning the line's parent so its up axis follows the span lets the y offsets below
            // run along the ruler.
            rulerLine.parent.up = stretchValue;
            // The ruler's origin moves to the span midpoint, and the caps are then placed at plus
            // or minus half the length.
            transform.position = newPosition;
            newPosition = rulerLine.localPosition;
            newPosition.y = (yStart - yEnd) / 2;
            rulerLine.localPosition = newPosition;
            newPosition = rulerStart.transform.localPosition;
            newPosition.y = yStart - stretchValue.magnitude / 2;
            rulerStart.transform.localPosition= newPosition;
            newPosition.y = (stretchValue.magnitude / 2 - yEnd);
            rulerEnd.transform.localPosition= newPosition;
        }

        #endregion

        #region MonoBehaviour Functions
        void Awake()
        {
            _actionListener = ApplicationManager.Instance.LayoutActionListener;
        }

        void Start()
        {
            if (!initialised) { Initialise(); }
        }

        private void Initialise()
        {
            initialised = true;

            PlayerCamera = Camera.main;
            m_RDM = RulerDisplayManager.Instance;

            // With a local scale of one, this cancels the parent's world scale so the ruler
            // renders at unit world size, e.g. a world x scale of 0.5 gives a local scale of 2.
            float scale = 1f / this.transform.lossyScale.x;
            this.transform.localScale = new Vector3(scale, scale, scale);
        }

        private void LateUpdate()
        {
            // Runs every frame so the label keeps facing the camera as it moves, even when the
            // points do not change.
            UpdateRuler();
        }
        #endregion
    }

}
