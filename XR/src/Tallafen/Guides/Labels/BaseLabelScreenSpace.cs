using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Tallafen.Guides.Labels
{
    /// <summary>
    /// Screen-space label whose line runs from its anchor to a point stored in the labelled
    /// object's local space, so the line keeps following the object as it moves.
    /// </summary>
    public class BaseLabelScreenSpace : BaseLabel
    {
        [SerializeField] private GameObject _labelObject;

        /// <summary>
        /// Recomputed from LocalLinePoint on every read, so the world position reflects the
        /// object's current transform.
        /// </summary>
        private Vector3 LinePoint { get { return _objectsTransform.TransformPoint(LocalLinePoint); } }

        protected Vector3 LocalLinePoint;

        private Canvas _canvas;

        private Vector3 _screenCentre;

        protected override void MonitorLinePositions()
        {
            LineRenderer.SetPosition(0, LineAnchor.position);
            LineRenderer.SetPosition(1, LinePoint);
        }

        protected override void ProcessLabelManipulationStart() { }

        protected override void ProcessLabelManipulationEnd() { }

        public override void SetLabelActiveState(bool active)
        {
            base.SetLabelActiveState(active);
            _labelObject.SetActive(active);
        }

        /// <summary>
        /// The _hoveredOver guard keeps repeated enter events from starting a second
        /// MonitorMouseInput coroutine.
        /// </summary>
        public override void PointerEnter(BaseEventData ped)
        {
            if (_hoveredOver) { return; }
            _hoveredOver = true;
            StartCoroutine(MonitorMouseInput((PointerEventData) ped));
        }

        public override void PointerExit(BaseEventData ped)
        {
            _hoveredOver = false;
        }

        /// <summary>
        /// Method to set the points between the transform being labelled and the canvas this label is on,
        /// also sets the position of the label to the centre of the screen.
        /// </summary>
        /// <param name="linePoint">The position for the LineRenderer to track towards inside the object that we are labelling. Stored relative to the given gameobject this function is called on.</param>
        /// <param name="relativeTransform">The transform of the object that we have pointed the label at and want series of points relative to in order for the label to be displayed corectly.</param>
        /// <param name="boundsOfObject">The bounds of the object that we have pointed the label at. Must be changeable in scale.</param>
        /// <param name="scale">The amount to scale by for the length towards the middle of the object.</param>
        protected void SetLabelPoints(Vector3 linePoint, Transform relativeTransform, Bounds boundsOfObject, float scale)
        {
            // Camera.main is passed to the RectTransform conversion, which must use the camera
            // that renders this canvas.
            Camera cam = Camera.main;
            _canvas = GetComponentInParent<Canvas>().rootCanvas;

            // The point is stored in the object's local space; LinePoint converts it back each
            // frame.
            LocalLinePoint = relativeTransform.InverseTransformPoint(linePoint);
            _objectsTransform = relativeTransform;

            // Screen.width / 2 uses integer division, so on odd sizes the centre is rounded down,
            // e.g. 1921 wide gives 960.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform) LabelRect.parent, new Vector2(Screen.width / 2, Screen.height / 2), cam, out Vector2 localPoint))
            {
                LabelRect.anchoredPosition = localPoint;
            }

            LineRenderer.positionCount = 2;
            LineRenderer.sortingOrder = 0;
            LineRenderer.SetPosition(0, LineAnchor.transform.position);
            LineRenderer.SetPosition(1, LinePoint);
            LineRenderer.enabled = true;
        }

        private IEnumerator MonitorLabelManipulation(PointerEventData ped)
        {
            Camera cam = Camera.main;
            while (Input.GetMouseButton(0)) // While mouse 0 is being held down
            {
                // ped.delta is read from the event captured at pointer enter, so the label moves
                // by that event's delta while the button is held.
                _labelObject.GetComponent<RectTransform>().anchoredPosition += ped.delta;
                LineRenderer.SetPosition(0, LineAnchor.transform.position);
                LineRenderer.SetPosition(1, LinePoint);
                yield return null;
            }
        }

        /// <summary>
        /// Loops until the pointer leaves; a press hands control to the drag coroutine, and
        /// hovering is checked again only after the drag ends.
        /// </summary>
        private IEnumerator MonitorMouseInput(PointerEventData ped)
        {
            do
            {
                if (Input.GetMouseButtonDown(0))
                {
                    yield return StartCoroutine(MonitorLabelManipulation(ped));
                }

                yield return null;
            }
            while (_hoveredOver);
            // Cleared only after the hover loop ends, so a drag in progress keeps
            // _interactionActive set.
            _interactionActive = false;
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = Color.red;
            Gizmos.DrawSphere(_screenCentre, 0.1f);
        }
    }
}
