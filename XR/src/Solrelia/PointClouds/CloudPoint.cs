/*
 * Holds one point of a cloud: a position fixed at construction and a color that ColorOverwrite can
 * replace later.
 */
using UnityEngine;

namespace Solrelia.PointClouds
{
    public class CloudPoint
    {
        public Vector3 Position { get; private set; }
        public Color Color { get; private set; }

        public CloudPoint(Vector3 position, Color color)
        {
            Position = position;
            Color = color;
        }

        public void ColorOverwrite(Color color)
        {
            Color = color;
        }
    }
}
