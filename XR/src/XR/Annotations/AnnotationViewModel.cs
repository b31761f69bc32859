/*
 * Positions one annotation label, fills in its text and font size, draws an optional leader line
 * to its anchor and outlines the model parts it refers to. Both Initialise overloads follow the
 * same flow. They turn the text canvas away from the main camera and place the annotation either
 * at its saved anchored position or at a camera-relative spot. They then lift it above a minimum
 * height and highlight its associations. Anchored annotations are finished a frame later in
 * UpdateVisuals, which draws the line and flips the canvas pivot. Highlights added here are
 * removed again in OnDestroy.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.CADLoad;
using XR.External;
using XR.SnapshotSequence;
using XR.Utility;

namespace XR.Annotations
{
    [RequireComponent(typeof(LineRenderer))]
    public class AnnotationViewModel : MonoBehaviour
    {
        /// <summary>
        /// Lowest world-space Y an annotation may sit at when _keepAboveFloor is set.
        /// </summary>
        private const float APP_FLOOR_OFFSET = 0.15f;
        /// <summary>
        /// Pivot Y values for the text rectangle: 1 puts its top edge at the annotation origin, and
        /// 0 puts its bottom edge there.
        /// </summary>
        private const float BOTTOM_PIVOT_POINT = 1f;
        private const float TOP_PIVOT_POINT = 0f;
        private const float OUTLINE_WIDTH = 10f;

        [SerializeField]
        private RectTransform _canvasRT;
        [SerializeField]
        private TMP_Text _text;
        [SerializeField]
        private bool _keepAboveFloor = true;

        private LayoutGroup _layoutGroup;
        private LineRenderer _line;
        /// <summary>
        /// Parts outlined by this annotation, kept so that OnDestroy can withdraw exactly those
        /// outlines.
        /// </summary>
        private readonly List<MeshNodeViewModel> _associationLinkedParts = new List<MeshNodeViewModel>();

        public void Initialise(IMeshNodeLookup manager, SnapshotAnnotation annotation, float distance)
        {
            Transform textCanvas = transform.GetChild(0);

            // LookRotation from the camera towards this object points the canvas's forward axis
            // away from the viewer, so its front faces the camera.
            textCanvas.rotation = Quaternion.LookRotation(transform.position - Camera.main.transform.position);
            _text.text = annotation.Text;
            _text.fontSize = annotation.GetFontSize();

            if (annotation.GetAnchorPositionValue() != null)
            {
                // Anchored annotations are placed at their saved position, scaled by the file's
                // unit scale, and get a leader line one frame later.
                transform.localPosition = annotation.GetPositionValue().ToLHVector3() *
                    ApplicationManager.Instance.CurrentBaseCADFile.UnitScale;
                StartCoroutine(UpdateVisuals(annotation));
            }
            else
            {
                // Unanchored labels are doubled in size and placed relative to the main camera's
                // current view.
                textCanvas.localScale *= 2;

                distance -= 0.1f;
                // viewHeight is half the visible height at that depth. For example, a distance of
                // 2.1 becomes 2.0, and a 60° field of view gives tan(30°)≈0.577, so viewHeight is
                // 1.155; with a 16:9 aspect, viewWidth is 2.053. After the 0.75 and 0.9 factors,
                // the point lies 2.0 ahead, 1.54 left and 1.04 up, near the upper-left of the
                // view.
                float viewHeight = distance * Mathf.Tan(Camera.main.fieldOfView * 0.5f * Mathf.Deg2Rad);
                float viewWidth = viewHeight * Camera.main.aspect;
                viewWidth *= 0.75f;
                viewHeight *= 0.9f;
                Vector3 worldPosition = Camera.main.transform.position + Camera.main.transform.forward * distance
                        - Camera.main.transform.right * viewWidth + Camera.main.transform.up * viewHeight;
                float[] offset = annotation.GetPositionValue().ToFloats();
                // A two-value position is treated as an offset from that corner. Width and height
                // are doubled to full view spans, then offset[0] moves the label right and
                // offset[1] moves it down by those fractions; any other count keeps the corner.
                if (offset.Length == 2)
                {
                    viewWidth *= 2;
                    viewHeight *= 2;
                    worldPosition = worldPosition + Camera.main.transform.right * viewWidth * offset[0]
                        - Camera.main.transform.up * viewHeight * offset[1];
                }

                // The world point is converted into the parent's space because localPosition is
                // measured relative to the parent.
                transform.localPosition = transform.parent.InverseTransformPoint(worldPosition);
            }

            if (_keepAboveFloor)
            {
                // Only the Y component is clamped, so the label keeps its horizontal place.
                if (transform.position.y < APP_FLOOR_OFFSET)
                {
                    Vector3 pos = transform.position;
                    pos.y = APP_FLOOR_OFFSET;
                    transform.position = pos;
                }
            }

            EstablishAssociationHighlights(manager, annotation.Associations);
        }
        public void Initialise(IMeshNodeLookup manager, SnapshotAnnotation annotation, ISnapshotCamera camera)
        {
            Transform textCanvas = transform.GetChild(0);

            textCanvas.rotation = Quaternion.LookRotation(transform.position - Camera.main.transform.position);
            _text.text = annotation.Text;
            _text.fontSize = annotation.GetFontSize();

            if (annotation.GetAnchorPositionValue() != null)
            {
                transform.localPosition = annotation.GetPositionValue().ToLHVector3() *
                    ApplicationManager.Instance.CurrentBaseCADFile.UnitScale;
                StartCoroutine(UpdateVisuals(annotation));
            }
            else
            {
                textCanvas.localScale *= 2;
                // The view is rebuilt from the snapshot camera: z points from target to eye, y is
                // the camera's up vector and x = y × z. viewHeight and viewWidth are the half
                // extents of the main camera's view at the eye–target distance.
                Vector3 diff = camera.Eye.ToLHVector3() - camera.Target.ToLHVector3();
                float distance = diff.magnitude;
                float viewHeight = distance * Mathf.Tan(Camera.main.fieldOfView * 0.5f * Mathf.Deg2Rad);
                float viewWidth = viewHeight * Camera.main.aspect;
                Vector3 z = diff.normalized;
                Vector3 y = camera.UpVector.ToLHVector3();
                Vector3 x = Vector3.Cross(y, z);

                //Move the annotation closer if it was going to go beyond the front clip pane
                CADFile file = ApplicationManager.Instance.CurrentBaseCADFile;
                // Example: Diameter 4 with UnitScale 0.001 gives 4/0.001/2 = 2000. An eye–target
                // distance of 500 gives 500 × 0.001 - 0.30 = 0.2, so zDist = min(2000, 0.2) = 0.2.
                float shrunkenModelMeshExtents = (file.Diameter / file.UnitScale) / 2.0f;
                float distanceToCam = distance * file.UnitScale;
                const float FIXED_BEHIND_CAM_DIST = 0.30f;
                float zDist = Mathf.Min(shrunkenModelMeshExtents, distanceToCam - FIXED_BEHIND_CAM_DIST);

                // The resulting local position lies along the snapshot's axes, offset up by
                // viewHeight and sideways along x by viewWidth.
                transform.localPosition = z * zDist + y * viewHeight + x * viewWidth;
            }

            if (_keepAboveFloor)
            {
                if (transform.position.y < APP_FLOOR_OFFSET)
                {
                    Vector3 pos = transform.position;
                    pos.y = APP_FLOOR_OFFSET;
                    transform.position = pos;
                }
            }

            EstablishAssociationHighlights(manager, annotation.Associations);
        }

        private IEnumerator UpdateVisuals(SnapshotAnnotation annotation)
        {
            // Delay a frame so that the update to pivot point does not conflict with the Content Size Fitter
            // changing the RectTransform.
            yield return null;
            // The scaled anchor minus this annotation's local position gives the anchor relative
            // to the annotation. The line then runs from that point (index 0) to the annotation
            // origin (index 1).
            Vector3 target = annotation.GetAnchorPositionValue().ToLHVector3() * 
                ApplicationManager.Instance.CurrentBaseCADFile.UnitScale - transform.localPosition;
            _line.SetPosition(0, target);
            _line.SetPosition(1, Vector3.zero);
            _line.enabled = true;

            // The line end is converted to world space so that the pivot choice compares world
            // heights.
            Vector3 modelPosWorld = transform.TransformPoint(target);
            UpdateCanvasPivotPointFromLinePositions(modelPosWorld, transform.position);

            // https://support.unity3d.com/hc/en-us/articles/360050078312-CASE-1055802-Content-Size-Fitter-do-not-refresh-while-active-and-activated
            _layoutGroup.enabled = false;
            // The layout group stays off for one frame and is then re-enabled, which makes it lay
            // out the resized canvas again.
            yield return null;
            _layoutGroup.enabled = true;
        }
        private void UpdateCanvasPivotPointFromLinePositions(Vector3 modelPosWorld, Vector3 canvasPosWorld)
        {
            // Assumes that the local coordinate system of the canvas aligns to world space.
            float canvasPivotPoint = modelPosWorld.y > canvasPosWorld.y ? BOTTOM_PIVOT_POINT : TOP_PIVOT_POINT;
            // For example, an anchor above the canvas selects pivot 1, so the rectangle hangs
            // below the origin and the line meets its top edge; otherwise the rectangle rises
            // above the origin.
            _canvasRT.pivot = new Vector2(_canvasRT.pivot.x, canvasPivotPoint);
            // Resetting localPosition to zero places the chosen pivot exactly on the annotation
            // origin.
            _canvasRT.localPosition = Vector3.zero;
        }
        private void EstablishAssociationHighlights(IMeshNodeLookup manager, AnnotationAssociation[] associations)
        {
            if (associations == null)
            {
                return;
            }

            foreach (AnnotationAssociation association in associations)
            {
                string instance = SnapshotData.PrepareNameForInstanceLookup(association.AnchorInstanceName);
                // Use instanceName to look along the tree to get the MNV
                if (manager.TryGetMeshNodeForInstance(instance, out MeshNodeViewModel meshNodeVM))
                {
                    // Matching parts get a fixed outline width of 10 before they are registered;
                    // names with no matching part are skipped without any message.
                    meshNodeVM.Outline.OutlineWidth = OUTLINE_WIDTH;
                    // Pass in MNV to ActiveOutlineEffects to add to outline list
                    ActiveOutlineEffects.Add(meshNodeVM);
                    _associationLinkedParts.Add(meshNodeVM);
                }
            }
        }

        private void Awake()
        {
            _line = GetComponent<LineRenderer>();
            // The leader line stays hidden until UpdateVisuals runs, so unanchored annotations
            // show no line.
            _line.enabled = false;
            _layoutGroup = _canvasRT.gameObject.GetComponent<LayoutGroup>();
        }
        private void OnDestroy()
        {
            if (_associationLinkedParts != null)
            {
                foreach (MeshNodeViewModel meshNodeVM in _associationLinkedParts)
                {
                    // Each outline this annotation added is removed when it is destroyed, for
                    // example by AnnotationManager.Clear.
                    ActiveOutlineEffects.Remove(meshNodeVM);
                }
                _associationLinkedParts.Clear();
            }
        }
    }
}
