using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using XR.General;
using XR.Utility;

namespace Tallafen.Guides.Ghosts
{
    public class GhostLineHandler : MonoBehaviour
    {
        //The points on the model that the ghost is going from and to. Assigned at creation.
        private struct LinePoint
        {
            public Transform MeshTransform;
            public Vector3 Vertex;
            private GameObject point;
            /// <summary>
            /// Reads the child object's position live, so the point follows the mesh as it moves.
            /// </summary>
            public Vector3 GlobalPos => point.transform.position;
            public LinePoint(Transform transform, Vector3 vertex)
            {
                MeshTransform = transform;
                Vertex = vertex;
                // A child object is placed at the vertex so that its world position tracks the
                // part's transform without being recalculated.
                point = new GameObject("LinePoint");
                point.transform.parent = MeshTransform;
                point.transform.localPosition = Vertex;
                point.transform.localScale = Vector3.one;
            }
        }
        private GhostVisuals _ghostVisuals;
        private Vector3 _curveOffset = new Vector3(0, 0, 0);
        private List<Vector3> _curvePositions = new List<Vector3>();
        private List<TrailRenderer> _trails;
        private LinePoint _startPoint;
        private LinePoint _endPoint;
        private bool _initialised = false;

        public void Initialise(GhostVisuals visuals, Transform startTransform, Transform endTransform)
        {
            //It is possible that this gets called multiple times (depending on if the ghost visuals are enabled/disabled), so we only want to generate trails once
            if(!_initialised)
            {
                _ghostVisuals = visuals;
                _trails = new List<TrailRenderer>();
                _trails.Add(CreateTrail());
                _trails.Add(CreateChildTrail(_trails[0]));
                _initialised = true;
            }
            //If the line is active and the start transform changes, this will force the line to go in the other direction
            _startPoint = GetPointOnMesh(startTransform.gameObject, endTransform);
            _endPoint = GetPointOnMesh(endTransform.gameObject, startTransform);
        }

        public Coroutine StartRoutine()
        {
            return StartCoroutine(MovePoint());
        }

        public void PauseTrail()
        {
            foreach (TrailRenderer trail in _trails)
            {
                trail.Clear();
                trail.enabled = false;
            }
        }

        private TrailRenderer CreateTrail()
        {
            TrailRenderer trail = new GameObject("GhostTrail").AddComponent<TrailRenderer>();
            trail.transform.parent = transform;
            trail.startWidth = 0.003f;
            trail.endWidth = 0f;
            trail.minVertexDistance = 0.001f;
            trail.enabled = false;
            //How long the trail takes to degrade
            trail.time = 1.1780972f;
            trail.material = BaseGlobalMaterialsManager.Instance.GhostTrailMat;
            return trail;
        }
        private TrailRenderer CreateChildTrail(TrailRenderer parentTrail)
        {
            TrailRenderer trail = new GameObject("GhostTrail2").AddComponent<TrailRenderer>();
            // The thinner second trail is parented to the first one, so it follows the same path
            // without being moved itself.
            trail.transform.parent = parentTrail.transform;
            trail.startWidth = 0.0015f;
            trail.endWidth = 0f;
            trail.minVertexDistance = 0.001f;
            trail.enabled = false;
            trail.time = 1.1780972f;
            trail.material = BaseGlobalMaterialsManager.Instance.GhostTrailMat2;
            return trail;
        }

        private void DrawCurve()
        {
            // The curve is rebuilt on every outer loop of MovePoint, and the offset is random, so
            // each pass takes a different arc.
            _curvePositions = new List<Vector3>(50);
            _curveOffset = DetermineCurveOffset(_startPoint.GlobalPos, _endPoint.GlobalPos);
            for (int i = 0; i < 50; i++)
            {
                // Both control points are the same point, which bends the path toward start plus
                // offset.
                Vector3 pos = CubicCurve(_startPoint.GlobalPos,
                                _startPoint.GlobalPos + _curveOffset,
                                _startPoint.GlobalPos + _curveOffset,
                                _endPoint.GlobalPos,
                                (float)(i) / 50);
                _curvePositions.Add(pos);
            }
        }

        private LinePoint GetPointOnMesh(GameObject meshContainer, Transform closestTo = null)
        {
            // With no MeshFilter at all, the point falls back to the container's own origin.
            if (meshContainer.GetComponentInChildren<MeshFilter>() == null)
            {
                Debug.LogWarningFormat("No mesh filter found on " + meshContainer.name + "; using transform centre for ghost line.");
                return new LinePoint(meshContainer.transform, Vector3.zero);
            }

            Transform closestMeshTransform = meshContainer.transform;
            Vector3 closestVertex = Vector3.zero;
            float closestDistanceSqr = Mathf.Infinity;

            // Only meshes on the CADModel layer are searched; if none are found, the point stays
            // at the container origin.
            foreach (MeshFilter mf in meshContainer.GetComponentsInChildrenOnLayer<MeshFilter>("CADModel"))
            {
                Mesh filterMesh = mf.mesh;

                Vector3 comparePos;
                if (closestTo != null)
                {
                    comparePos = mf.transform.InverseTransformPoint(closestTo.RendererBounds().center);
                }
                else
                {
                    comparePos = mf.transform.InverseTransformPoint(meshContainer.transform.RendererBounds().center);
                }

                //Speeding up by iterating fewer vertices
                int increment = filterMesh.vertexCount >= 10 ? Mathf.RoundToInt(filterMesh.vertexCount / 10f) : 1;
                for (int i = 0; i < filterMesh.vertexCount; i += increment)
                {
                    //Closest transform and closest vertex start at 0
                    Vector3 meshVertex = filterMesh.vertices[i];
                    Vector3 compare = comparePos - meshVertex;
                    float distance = compare.sqrMagnitude;
                    if (distance < closestDistanceSqr)
                    {
                        closestDistanceSqr = distance;
                        closestVertex = meshVertex;
                        closestMeshTransform = mf.transform;
                    }
                }
            }

            return new LinePoint(closestMeshTransform, closestVertex);
        }

        private LinePoint GetLinePointAtRendererCentre(Transform rendererParent)
        {
            Bounds b = rendererParent.RendererBounds();
            Vector3 localCenterPoint = rendererParent.InverseTransformPoint(b.center);
            return new LinePoint(rendererParent, localCenterPoint);
        }

        private Vector3 DetermineCurveOffset(Vector3 startingPos, Vector3 endingPos)
        {
            // Endpoints closer than 0.2 get no offset, so the path is a straight line.
            if (Vector3.Distance(startingPos, endingPos) < 0.2f)
            {
                return Vector3.zero;
            }
            // The offset grows with the square of the distance and is clamped; for example a
            // distance of 0.5 gives 0.25, and 2 gives 1.
            float offsetLength = Mathf.Pow(Vector3.Distance(startingPos, endingPos), 2f);
            offsetLength = Mathf.Clamp(offsetLength, 0.1f, 1f);
            float valOne = UnityEngine.Random.Range(0f, offsetLength / 2);
            float valTwo = UnityEngine.Random.Range(0f, offsetLength / 2);
            float[] vals = new float[]
            {
                valOne,
                valTwo,
                offsetLength - (valOne * valOne) - (valTwo * valTwo)
            };
            System.Random rnd = new System.Random();
            // The three values are shuffled so the largest bend does not always fall on the same
            // axis.
            float[] valsShuffled = vals.OrderBy(i => rnd.Next()).ToArray();
            return new Vector3(valsShuffled[0], valsShuffled[1], valsShuffled[2]);
        }

        /// <summary>
        /// Returns a location in between the start and end on the bezier curve.
        /// </summary>
        /// <param name="start">The starting location of the arrow.</param>
        /// <param name="control1">The first control point (will always be the same as control two).</param>
        /// <param name="control2">The second control point (will always be the same as control one).</param>
        /// <param name="end">The final destination of the arrow.</param>
        /// <param name="t">The time at which we should be drawing the arrow, between 0.0 and 1.0.</param>
        private Vector3 CubicCurve(Vector3 start, Vector3 control1, Vector3 control2, Vector3 end, float t)
        {
            // This is the cubic Bezier written in nested Horner form.
            return (((-start + 3 * (control1 - control2) + end) * t + (3 * (start + control2) - 6 * control1)) * t + 3 * (control1 - start)) * t + start;
        }


        /// <summary>
        /// The actual line movement routine. Retrieves a bezier curve between the start and end of the arrow, and then moves along it.
        /// </summary>
        private IEnumerator MovePoint()
        {
            //This serves as the general time for the entire pulse action.
            const float maxTime = Mathf.PI / 2;
            do
            {
                DrawCurve();
                //Prevents tracers jumping in weird places
                _trails[0].transform.position = _startPoint.GlobalPos;
                float elapsedTime = 0f;
                
                do
                {
                    //This effectively handles synchronisation with the visuals - it indicates when the pulse should start
                    yield return new WaitUntil(() => _ghostVisuals.StartPulse);
                    // The wait runs at least once even when StartPulse is already true, so every
                    // pulse starts one frame late at the earliest.
                    foreach (TrailRenderer trail in _trails)
                    {
                        trail.enabled = true;
                    }
                    elapsedTime += Time.deltaTime;
                    //This equation means the transition time is constant
                    //even though the curves are randomly generated to be of 
                    //differing lengths
                    float timePerCurve = maxTime / _curvePositions.Count;

                    for (int i = 0; i < _curvePositions.Count - 1; i++)
                    {
                        Vector3 curvePos = _curvePositions[i];
                        Vector3 nextCurvePos = _curvePositions[i + 1];
                        //The distance between the current curve pos and the next
                        float distance = Vector3.Distance(nextCurvePos, curvePos);
                        // Speed is worked out once per segment from the frame time at that moment,
                        // so uneven frame rates change how long the pass takes.
                        float speed = distance / timePerCurve;
                        speed *= Time.deltaTime;

                        do
                        {
                            elapsedTime += Time.deltaTime;
                            _trails[0].transform.position = Vector3.MoveTowards(_trails[0].transform.position, nextCurvePos, speed);
                            //Required to ensure this isn't an infinite loop
                            yield return null;
                        } while (Vector3.Distance(_trails[0].transform.position, nextCurvePos) > 0.001f);
                        _trails[0].transform.position = nextCurvePos;
                    }
                    //Allows all of the trailrenderers to completely disappear
                    yield return new WaitForSeconds(_trails[0].time);
                    foreach (TrailRenderer trail in _trails)
                    {
                        trail.enabled = false;
                    }
                    yield return new WaitForEndOfFrame();
                    // The head is moved back to the start while the trails are disabled, so no
                    // streak is drawn across the part.
                    _trails[0].transform.position = _startPoint.GlobalPos;
                } while (elapsedTime / maxTime < 1f);
                yield return null;
            } while (_ghostVisuals.VisualsEnabled);
        }
    }
}
