using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class RotationalLimitVisualiser : MonoBehaviour {

    [SerializeField]
    private LineRenderer _lineRenderer;

    // Visualiser Materials
    [SerializeField]
    private Material _visualiserXMaterial;
    [SerializeField]
    private Material _lineRendererXMaterial;
    [SerializeField]
    private Material _visualiserYMaterial;
    [SerializeField]
    private Material _lineRendererYMaterial;
    [SerializeField]
    private Material _visualiserZMaterial;
    [SerializeField]
    private Material _lineRendererZMaterial;

    private GameObject _minLimitObj;
    private GameObject _maxLimitObj;

    // The object the current limit objects were duplicated from
    private GameObject _duplicatedObject; 

    private Coroutine _dimmingRoutine;
    private const float VISUALS_TIME = 2f;

    /// <summary>
    /// Visualise the limits on an object 
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="constraints"></param>
    /// <param name="axis"></param>
    public void VisualiseLimits(GameObject obj, TransformConstraints constraints, TransformConstraintHandler.Axis axis)
    {
        // Coroutines cannot start on an inactive object, so nothing is shown.
        if (!gameObject.activeInHierarchy) return;
        ClearVisuals();

        Quaternion originalRotation = constraints.OriginalRotation;
        Material visualiserMat, lineMat;

        Vector3 rotationDirection;

        int orginalRotationValue, minValue, maxValue;
        switch (axis)
        {
            case TransformConstraintHandler.Axis.X:
            // Unknown axes fall back to X.
            default:
                visualiserMat = new Material(_visualiserXMaterial);
                lineMat = new Material(_lineRendererXMaterial);

                rotationDirection = Vector3.right;
                // Euler values and limits are truncated to whole degrees because the arc uses a
                // 360-entry, one-per-degree table.
                orginalRotationValue = (int)constraints.OriginalRotationEuler.x;
                minValue = (int)constraints.LocalMinXRotation;
                maxValue = (int)constraints.LocalMaxXRotation;
                break;
            case TransformConstraintHandler.Axis.Y:
                visualiserMat = new Material(_visualiserYMaterial);
                lineMat = new Material(_lineRendererYMaterial);

                rotationDirection = Vector3.up;
                orginalRotationValue = (int)constraints.OriginalRotationEuler.y;
                minValue = (int)constraints.LocalMinYRotation;
                maxValue = (int)constraints.LocalMaxYRotation;
                break;
            case TransformConstraintHandler.Axis.Z:
                visualiserMat = new Material(_visualiserZMaterial);
                lineMat = new Material(_lineRendererZMaterial);

                rotationDirection = Vector3.forward;
                orginalRotationValue = (int)constraints.OriginalRotationEuler.z;
                minValue = (int)constraints.LocalMinZRotation;
                maxValue = (int)constraints.LocalMaxZRotation;
                break;
        }

        CreateObjects(obj, visualiserMat);

        _minLimitObj.transform.rotation = originalRotation;
        _maxLimitObj.transform.rotation = originalRotation;

        // Limits are applied as offsets from the constraint's original rotation, not from the
        // current pose.
        _minLimitObj.transform.Rotate(rotationDirection, minValue);
        _maxLimitObj.transform.Rotate(rotationDirection, maxValue);

        _lineRenderer.material = lineMat;

        // Used for visualising the circle from the min value to the max value
        DrawCircle(axis, _minLimitObj.transform.position, orginalRotationValue, 0.05f, minValue, maxValue);

        // Each call gets fresh material copies, which the fade modifies without touching the
        // serialized assets.
        _dimmingRoutine = StartCoroutine(DimVisualsOverTime(visualiserMat, lineMat));
    }

    /// <summary>
    /// Dim the visuals over a set time to get rid of them 
    /// </summary>
    /// <param name="objectMat"> Material for the min and max transform duplications</param>
    /// <param name="lineMat"> Material for the line between the two </param>
    /// <returns></returns>
    private IEnumerator DimVisualsOverTime(Material objectMat, Material lineMat)
    {
        float t = 0;
        float startingObjectAlpha = objectMat.color.a; 
        // The line shader must expose a "_Diffusecolor" property.
        float startingLineAlpha = lineMat.GetColor("_Diffusecolor").a;

        do
        {
            t += Time.deltaTime;
            // Alpha reaches zero after VISUALS_TIME seconds; Lerp clamps, so a long last frame
            // cannot overshoot.
            float percentageComplete = t / VISUALS_TIME;
            float objectAlpha = Mathf.Lerp(startingObjectAlpha, 0, percentageComplete);
            float lineAlpha = Mathf.Lerp(startingLineAlpha, 0, percentageComplete);

            Color objColor = objectMat.color; 
            objColor.a = objectAlpha;      
            objectMat.color = objColor;

            Color lineColor = lineMat.GetColor("_Diffusecolor");
            lineColor.a = lineAlpha;
            lineMat.SetColor("_Diffusecolor", lineColor);

            yield return null; 
        } while(t < VISUALS_TIME);

        ClearVisuals(); 
    }

    /// <summary>
    /// Stop the dimming and hide the limit objects and the line 
    /// </summary>
    public void ClearVisuals()
    {
        if (_dimmingRoutine != null)
            StopCoroutine(_dimmingRoutine);

        if (_minLimitObj != null)
            _minLimitObj.SetActive(false);

        if (_maxLimitObj != null)
            _maxLimitObj.SetActive(false);

        _lineRenderer.enabled = false; 
    }

    /// <summary>
    /// Create the GameObjects along the min and max transform values 
    /// </summary>
    /// <param name="obj"> Object to Duplicate </param>
    /// <param name="mat"> What colour to make the objects </param>
    private void CreateObjects(GameObject obj, Material mat)
    {
        // The duplicates are rebuilt only when the object changes; otherwise the old hierarchy is
        // reused. Pose changes to the original's children after the first copy are not reflected.
        if(_duplicatedObject != obj)
        {
            // Start Fresh with new objects 
            if (_minLimitObj != null)
                Destroy(_minLimitObj);

            if (_maxLimitObj != null)
                Destroy(_maxLimitObj);

            // Transparent object has meshes 
            _minLimitObj = ObjectDuplicator.DuplicateObject(obj, false, mat);
            _maxLimitObj = ObjectDuplicator.DuplicateObject(obj, false, mat);

            _duplicatedObject = obj;
        }
        else
        {
            // Reuse the objects 
            foreach(Renderer renderer in _minLimitObj.GetComponentsInChildren<Renderer>())
                renderer.material = mat;

            foreach (Renderer renderer in _maxLimitObj.GetComponentsInChildren<Renderer>())
                renderer.material = mat;
        }

        // Set the transform data to match the current objects
        _minLimitObj.transform.position = obj.transform.position;
        _maxLimitObj.transform.position = obj.transform.position;

        _minLimitObj.transform.rotation = obj.transform.rotation;
        _maxLimitObj.transform.rotation = obj.transform.rotation;

        // Activate the the min and max objects 
        _minLimitObj.SetActive(true);
        _maxLimitObj.SetActive(true); 
    }
    
    /// <summary>
    /// Draw a Circle based on what axis has been constrained and what values are constrained. Used to visualise constrains. 
    /// </summary>
    /// <param name="axis"> What axis has been rotated on </param>
    /// <param name="centre"> The center of the visualisation circle </param>
    /// <param name="originalRot"> The original object rotation value (euler value) </param>
    /// <param name="radius"> The size of the circle </param>
    /// <param name="minValue"> The min constrain value (euler value) </param>
    /// <param name="maxValue"> The max constrain value (euler value) </param>
    private void DrawCircle(TransformConstraintHandler.Axis axis, Vector3 centre, int originalRot, float radius, int minValue, int maxValue)
    {
        // Make sure that the values are withing the rotation range 
        if (minValue > 360)
            minValue -= 360;
        if (maxValue > 360)
            maxValue -= 360;
        
        float totalSegments = 360f; // Start off with a full circle 
        float currentAngle = 0;

        // One point per degree; index i lies at i degrees measured from the second in-plane axis.
        Vector3[] positions = new Vector3[360];

        // Create the full circle. Subtract values based on constrains after  
        for(int i = 0; i < 360; i++)
        {
            float x = Mathf.Sin(Mathf.Deg2Rad * currentAngle) * radius;
            float y = Mathf.Cos(Mathf.Deg2Rad * currentAngle) * radius;
            Vector3 pos;
            switch (axis)
            {
                case TransformConstraintHandler.Axis.X:
                default:
                    pos = centre + new Vector3(0, x, y);
                    break; 
                case TransformConstraintHandler.Axis.Y:
                    pos = centre + new Vector3(x, y, 0);
                    break; 
                case TransformConstraintHandler.Axis.Z:
                    pos = centre + new Vector3(x, 0, y);
                    break;
            }

            positions[i] = pos;

            currentAngle += (360 / totalSegments);
        }
        
        // Transparent objects rotate in the opposite rotation to what one would expect, Line Renderers rotate in the positive 
        if (minValue <= maxValue)
        {
            // Count is max minus min, so the arc stops one degree short of max, and equal limits
            // draw nothing.
            int pointCount = maxValue - minValue;
            _lineRenderer.positionCount = pointCount;
            for (int i = 0; i < pointCount; i++)
            {
                int positionIndex = 360 - originalRot + minValue + i;

                positionIndex = ((positionIndex % 360) + 360) % 360;

                // Index is mirrored because ghost copies rotate the opposite way to the circle's
                // angle. Example: original 0, min 10 gives 350 then index 10.
                positionIndex = 360 - positionIndex;

                if (positionIndex == 360)
                    positionIndex = 0;

                _lineRenderer.SetPosition(i, positions[positionIndex]);
            }
        }
        // Circle is cut between the min and max
        else
        {
            // If min is greater than max the allowed range wraps around. The min to max indices
            // are collected, and the arc uses every other point.
            int startPosition = maxValue;
            int endPosition = minValue;

            int positionsToSelect = endPosition - startPosition;

            List<int> cutPositions = new List<int>(); 
            for(int i = 0; i < positionsToSelect; i++)
            {
                int positionIndex = 360 - originalRot + startPosition + i;

                positionIndex = ((positionIndex % 360) + 360) % 360;

                positionIndex = 360 - positionIndex;

                if (positionIndex == 360)
                    positionIndex = 0;

                cutPositions.Add(positionIndex);
            }

            _lineRenderer.positionCount = 360 - positionsToSelect; 
            
            List<int> arcPositions = new List<int>(); 
            for(int i = 0; i < 360; i++)
            {
                if(!cutPositions.Contains(i))
                    arcPositions.Add(i);
            }

            int leftoverPositions = 0;
            // Finds the first gap in the arc indices so the arc starts after it and wraps
            // without a jump across the circle.
            for(int i = 0; i < arcPositions.Count; i++)
            {
                if (i != arcPositions.Count - 1)
                {
                    if(arcPositions[i + 1] != arcPositions[i] + 1)
                    {
                        leftoverPositions = i + 1;
                        break;
                    }
                }
            }

            int arrayPosition = 0; 
            for(int i = leftoverPositions; i < arcPositions.Count; i++)
            {
                _lineRenderer.SetPosition(arrayPosition, positions[arcPositions[i]]);
                arrayPosition++;
            }

            for(int i = 0; i < leftoverPositions; i++)
            {
                _lineRenderer.SetPosition(arrayPosition, positions[arcPositions[i]]);
                arrayPosition++;
            }
        }

        _lineRenderer.enabled = true; 
    }

    private void Start()
    {
        _lineRenderer.startWidth = 0.01f;
        _lineRenderer.endWidth = 0.01f;
        _lineRenderer.enabled = false;
    }
}
