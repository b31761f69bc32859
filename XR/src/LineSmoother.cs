/*
 * Densifies a polyline along a smooth curve through its points. Each axis becomes an
 * AnimationCurve keyed by point index, and extra points are sampled between neighbours.
 */
using System.Collections.Generic;
using UnityEngine;

public class LineSmoother : MonoBehaviour
{
    public static Vector3[] SmoothLine(Vector3[] inputPoints, float segmentSize)
    {
        var smoothXCurve = new AnimationCurve();
        var smoothYCurve = new AnimationCurve();
        var smoothZCurve = new AnimationCurve();

        var keyframesX = new Keyframe[inputPoints.Length];
        var keyframesY = new Keyframe[inputPoints.Length];
        var keyframesZ = new Keyframe[inputPoints.Length];

        for (var i = 0; i < inputPoints.Length; i++)
        {
            // The keyframe time is the point index, so the curve passes through point i at time i.
            keyframesX[i] = new Keyframe(i, inputPoints[i].x);
            keyframesY[i] = new Keyframe(i, inputPoints[i].y);
            keyframesZ[i] = new Keyframe(i, inputPoints[i].z);
        }

        smoothXCurve.keys = keyframesX;
        smoothYCurve.keys = keyframesY;
        smoothZCurve.keys = keyframesZ;

        for (var i = 0; i < inputPoints.Length; i++)
        {
            // Weight 0 for SmoothTangents flattens the tangents at each key so each axis runs
            // smoothly through every original point.
            smoothXCurve.SmoothTangents(i, 0);
            smoothYCurve.SmoothTangents(i, 0);
            smoothZCurve.SmoothTangents(i, 0);
        }

        var smoothedPoints = new List<Vector3>();

        for (var i = 0; i < inputPoints.Length; i++)
        {
            smoothedPoints.Add(inputPoints[i]);

            if (i + 1 < inputPoints.Length)
            {
                // j is the whole number of segmentSize steps that fit between the two points, and
                // j-1 points are inserted. For example, a distance of 1 with segmentSize 0.25
                // gives j = 4, sampled at i+0.25, i+0.5 and i+0.75. When the distance is under
                // twice segmentSize, j is at most 1 and nothing is inserted.
                for (int j = (int)(Vector3.Distance(inputPoints[i], inputPoints[i + 1]) / segmentSize), k = 1; k < j; k++)
                {
                    var pct = (float)k / j + i;
                    var nextPos = new Vector3(smoothXCurve.Evaluate(pct), smoothYCurve.Evaluate(pct), smoothZCurve.Evaluate(pct));
                    smoothedPoints.Add(nextPos);
                }
            }
        }

        return smoothedPoints.ToArray();
    }
}
