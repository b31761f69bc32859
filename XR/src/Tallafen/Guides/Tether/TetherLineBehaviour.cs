/*
 * Places five transforms that form a sagging line from the tether sphere object to the sphere's
 * TetherPoint. DrawLine copies the two ends, then derives the three inner points, each from points
 * already placed. Positions only update when DrawLine is called.
 */
using UnityEngine;

namespace Tallafen.Guides.Tether
{
    public class TetherLineBehaviour : MonoBehaviour
    {
        [SerializeField] TetherSphere _tetherSphere;
        [SerializeField] private GameObject _tetherSphereObj;

        [SerializeField] private Transform PointA;
        [SerializeField] private Transform Point1;
        [SerializeField] private Transform Point2;
        [SerializeField] private Transform Point3;
        [SerializeField] private Transform PointB;

        private Vector3 _bPos;
        private Vector3 _midPoint;
        private Vector3 _a3midPoint;

        public void DrawLine()
        {
            PointA.position = _tetherSphereObj.transform.position;
            PointB.position = _tetherSphere.TetherPoint.position;
            _bPos = PointB.position;

            //pointA
            _midPoint = _bPos + (PointA.position - _bPos) / 2f;
            float heightOffset = PointB.position.y - PointA.position.y;
            // Point2 is the midpoint of A and B, lowered by half their height gap minus 0.1, which
            // always lands 0.1 above A's height. For example, A at y 0 and B at y 2 give a
            // midpoint at y 1, lowered by 0.9 to 0.1.
            Point2.position = _midPoint - new Vector3(0f, heightOffset / 2 - 0.1f, 0f);

            //pointA3
            _a3midPoint = Point2.position + (PointA.position - Point2.position) / 2f;
            float heightOffsetInside = Point2.position.y - PointA.position.y;
            // The same halving between Point2 and A, without the 0.1, always puts Point1 at
            // exactly A's height. In the example, (0.1 + 0) / 2 - 0.05 gives 0.
            Point1.position = _a3midPoint - new Vector3(0f, heightOffsetInside / 2, 0f);

            // pointB
            float heightOffset1 = PointB.position.y - 0.1f;
            float XOffset = PointB.position.x - (PointB.position.x - Point2.position.x) / 7f;
            float ZOffset = PointB.position.z - (PointB.position.z - Point2.position.z) / 7f;
            // Point3 sits 0.1 below B, a seventh of the horizontal way from B toward Point2, which
            // shapes the bend near the tether point.
            Point3.position = new Vector3(XOffset, heightOffset1, ZOffset);
        }
    }
}
