/*
 * Singly linked node holding one position; next starts null.
 */
using UnityEngine;

namespace MeshLineRenderer
{
    internal class Point
    {
        public Vector3 p = Vector3.zero;
        public Point next;
    }
}
