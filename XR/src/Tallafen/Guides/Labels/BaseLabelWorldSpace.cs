using System.Collections;
using UnityEngine;

namespace Tallafen.Guides.Labels
{
    /// <summary>
    /// An abstract class for different implementations of world space labels, with the aim of figuring out where the label
    /// should be alongside the LineRenderer. Handles any movement input along with canvas specific inputs
    /// </summary>
    public abstract class BaseLabelWorldSpace : BaseLabel
    {
        [SerializeField] private Canvas _canvas;
        protected Canvas Canvas { get { return _canvas; } }

        private Vector3 LinePoint { get { return _objectsTransform.TransformPoint(LocalLinePoint); } }

        protected Camera _mainCamera;

        protected Vector3 LocalLinePoint;

        private Vector3 _labelOffset;

        protected bool IsShapeLabel;
        protected bool MaintainPositionOnShapeLabel;

        protected override void MonitorLinePositions()
        {
            LineRenderer.SetPosition(0, LineAnchor.position);
            LineRenderer.SetPosition(1, LinePoint);

            // The label follows its target unless it is being dragged; shape labels follow only
            // while MaintainPositionOnShapeLabel is set.
            if ((!IsShapeLabel && !_interactionActive)
                || (IsShapeLabel && !_interactionActive && MaintainPositionOnShapeLabel))
            {
                transform.position = LinePoint + _labelOffset;
            }
        }

        /// <summary>
        /// If the label has been selected via mouse lock or gazing at it, begin moving the label and draw the
        /// LineRenderer towards the part of the object selected.
        /// </summary>
        protected override void ProcessLabelManipulationStart()
        {
            // Pointing at UI must not start a label drag.
            if (_gazeManager.IsOnUI) { return; }

            // With mouse lock the grab uses the gaze hit distance; otherwise it uses the distance
            // to the label, so the label stays at its depth from the gaze origin.
            if (_mouseLockedState)
            {
                _pointerDistance = _gazeManager.Distance;
            }
            else
            {
                _pointerDistance = (transform.position - _gazeManager.Origin).magnitude;
            }

            _initialGrabPoint = _gazeManager.Origin + (_gazeManager.GazeDirection * _pointerDistance);
            _currentGrabPoint = _initialGrabPoint;
            _initialPointerPosition = _gazeManager.Origin + (_gazeManager.GazeDirection * _pointerDistance);

            _interactionActive = true;

            // Unsubscribed in ProcessLabelManipulationEnd and OnDestroy, so each drag adds exactly
            // one handler.
            _gestureManager.PointerTriggerReleased += ProcessLabelManipulationEnd;

            StartCoroutine(MonitorLabelManipulation());
        }

        protected override void ProcessLabelManipulationEnd()
        {
            // The guard stops a stray release, with no drag running, from unsubscribing twice.
            if (_interactionActive)
            {
                _gestureManager.PointerTriggerReleased -= ProcessLabelManipulationEnd;
                _interactionActive = false;
            }
        }

        public override void SetLabelActiveState(bool active)
        {
            base.SetLabelActiveState(active);

            if (active)
            {
                _canvas.gameObject.SetActive(true);
                // A world-space canvas needs the event camera set before it can take pointer
                // input; _mainCamera is assigned in SetLabelPoints.
                _canvas.worldCamera = _mainCamera;
                _canvas.sortingOrder = 1;
            }
            else
            {
                _canvas.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Each call pushes the label a further 0.25 units away from centre, so the offsets add up,
        /// e.g. two calls give 0.5.
        /// </summary>
        public void IncreaseDistance(Vector3 centre)
        {
            // If the label sits exactly on centre, normalized returns zero and the offset does not
            // change.
            Vector3 diff = (transform.position - centre).normalized;
            _labelOffset += diff * 0.25f; // Offset by a quarter metre in the direction
        }

        public void SetMaintainPositionForShapeLabel(bool isOn)
        {
            MaintainPositionOnShapeLabel = isOn;
        }

        /// <summary>
        /// Method to set the points between the transform being labelled and the canvas this label is on,
        /// also sets the position on the canvas with a small offset.
        /// </summary>
        /// <param name="linePoint">The position for the LineRenderer to track towards inside the object that we are labelling. Stored relative to the given gameobject this function is called on.</param>
        /// <param name="relativeTransform">The transform of the object that we have pointed the label at and want series of points relative to in order for the label to be displayed corectly.</param>
        /// <param name="boundsOfObject">The bounds of the object that we have pointed the label at. Must be changeable in scale.</param>
        /// <param name="scale">The amount to scale by for the length towards the middle of the object.</param>
        protected void SetLabelPoints(Vector3 linePoint, Transform relativeTransform, Bounds boundsOfObject, float scale)
        {
            LocalLinePoint = relativeTransform.InverseTransformPoint(linePoint);
            _objectsTransform = relativeTransform;

            transform.position = linePoint;
            _mainCamera = Camera.main;

            // Place the transform at a distance interpolated between the gazed point and the camera, using the normalized
            // direction between the two, and offsetting by the bounds of the object.
            Vector3 centrePointToCamNormalised = (transform.position - _mainCamera.transform.position).normalized;
            // Pulls the label towards the camera by the object's half-diagonal times scale, e.g.
            // extents (1,1,1) and scale 2 give about 3.46 units.
            transform.position -= centrePointToCamNormalised * boundsOfObject.extents.magnitude * scale;
            // A random jitter of up to ±0.1 on each axis keeps labels on the same point from
            // stacking exactly.
            transform.position += new Vector3(Random.Range(-0.1f, 0.1f), Random.Range(-0.1f, 0.1f), Random.Range(-0.1f, 0.1f));

            // Captured after the jitter so MonitorLinePositions keeps the label where it was
            // placed.
            _labelOffset = transform.position - linePoint;

            LineRenderer.positionCount = 2;
            LineRenderer.sortingOrder = 0;
            LineRenderer.SetPosition(0, LineAnchor.position);
            LineRenderer.SetPosition(1, LinePoint);
            LineRenderer.enabled = false;
        }

        private void MouseLockedState(bool state)
        {
            _mouseLockedState = state;
        }

        private IEnumerator MonitorLabelManipulation()
        {
            while (_interactionActive)
            {
                _currentPointerPosition = _gazeManager.Origin + (_gazeManager.GazeDirection * _pointerDistance);
                transform.position = _currentPointerPosition;
                LineRenderer.SetPosition(0, LineAnchor.transform.position);
                LineRenderer.SetPosition(1, LinePoint);
                yield return null;
            }
            // Records the dropped position relative to the target, so the label keeps following
            // from where it was released.
            _labelOffset = transform.position - LinePoint;
        }

        /// <summary>
        /// Removes any handlers still registered on the gesture manager, so events do not reach a
        /// destroyed label.
        /// </summary>
        private void OnDestroy()
        {
            if (_hoveredOver)
            {
                _hoveredOver = false;
                _gestureManager.PointerTriggerPressed -= ProcessLabelManipulationStart;
            }
            if (_interactionActive)
            {
                _interactionActive = false;
                _gestureManager.PointerTriggerReleased -= ProcessLabelManipulationEnd;
            }
        }
    }
}
