/*
 * Collects points for one mesh in three parallel lists. AddPoint appends to all three together, so
 * entry i of each list describes the same point, and the index is whatever the caller passes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solrelia.PointClouds
{
    public class PointMeshData
    {
        public List<int> Indices { get { return _indices; } }
        public List<Vector3> Vertices { get { return _vertices; } }
        public List<Color> Colours { get { return _colours; } }

        private List<int> _indices = new List<int>();
        private List<Vector3> _vertices = new List<Vector3>();
        private List<Color> _colours = new List<Color>();

        public void AddPoint(int index, CloudPoint point)
        {
            _indices.Add(index);
            _vertices.Add(point.Position);
            _colours.Add(point.Color);
        }
    }
}
