using MeshLineRenderer;
using UnityEngine;
using XR.General;

namespace Tallafen.ProductionLayout
{
    public class SealerGun : LayoutTool
    {
        /// <summary>
        /// Grip offset in metres relative to the tool slot; rotation in Euler degrees.
        /// </summary>
        private readonly Vector3 POSITION_OFFSET = new Vector3(0.007f, -0.054f, -0.097f);
        private readonly Vector3 ROTATION_OFFSET = new Vector3(270, 180, 0);

        private const string NAME = "Sealer Gun";

        /// <summary>
        /// While the trigger is held the nozzle lays a point each time it has moved this far (metres).
        /// </summary>
        private const float MIN_POINT_DISTANCE = 0.005f;

        private bool _sealing;
        private int _lineId;
        private Vector3 _lastPoint;

        private Vector3 NozzlePosition => (RayOrigin != null ? RayOrigin : ToolObject.transform).position;

        /// <summary>
        /// The gun listens to the trigger while it is in hand.
        /// </summary>
        public override void SetToolActiveState(bool active)
        {
            base.SetToolActiveState(active);
            GestureManagerDesktop gestures = BaseGestureManager.Instance;
            if (gestures == null)
                return;

            gestures.PointerTriggerPressed -= StartSealing;
            gestures.PointerTriggerReleased -= StopSealing;
            _sealing = false;
            if (active)
            {
                gestures.PointerTriggerPressed += StartSealing;
                gestures.PointerTriggerReleased += StopSealing;
            }
        }

        private void StartSealing()
        {
            _lineId = DrawMeshLineManager.Instance.NewInstanceId();
            _lastPoint = NozzlePosition;
            _sealing = true;
        }

        private void StopSealing()
        {
            _sealing = false;
        }

        /// <summary>
        /// Sends the bead laid since the last point as a segment of the line (a header holding the segment
        /// count, then its positions): sent to every user in a session, drawn by the layout behaviour
        /// alone otherwise.
        /// </summary>
        private void Update()
        {
            if (!_sealing)
                return;
            Vector3 point = NozzlePosition;
            if (Vector3.Distance(point, _lastPoint) < MIN_POINT_DISTANCE)
                return;

            Vector3[] points = { new Vector3(1f, 0f, 0f), _lastPoint, point };
            _lastPoint = point;
            ILayoutActionListener listener = ApplicationManager.Instance.LayoutActionListener;
            if (listener != null)
                listener.SealerGunLine(_lineId, points);
            else
                LayoutBehaviour.Instance.SealerGunLine(_lineId, points);
        }

        private void Start()
        {
            SetValues(NAME, POSITION_OFFSET, ROTATION_OFFSET);
        }
    }
}
