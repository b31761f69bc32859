using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using XR.Utility;

namespace MeshLineRenderer
{
    /// <summary>
    /// Keeps and draws the lines that the layout's hand tools lay down, one line per tool instance:
    /// segments received from the network extend an instance's line, erasing removes it, and the
    /// lines are saved with the layout ("toolMeshLines.xml") and drawn again when it is loaded. A
    /// line is drawn as a flat ribbon mesh of its width and colour through its positions.
    /// </summary>
    public class DrawMeshLineManager : MonoBehaviour
    {
        public const string XML_FILENAME = "toolMeshLines.xml";

        public static DrawMeshLineManager Instance { get; private set; }

        [SerializeField] private Material _lineMaterial = null;
        [SerializeField] private float _defaultWidth = 0.01f;
        [SerializeField] private Color _defaultColour = Color.red;

        private readonly Dictionary<int, MeshLine> _lines = new Dictionary<int, MeshLine>();
        private readonly Dictionary<int, GameObject> _lineObjects = new Dictionary<int, GameObject>();

        /// <summary>
        /// Adds a segment to the end of the instance's line, starting the line when it has none. As the
        /// session state replays it, points[0] is a header whose x holds the segment count n, followed by
        /// the n + 1 positions; a segment that starts where the line ends adds only its new positions.
        /// </summary>
        public void ReceiveSegment(int instanceId, Vector3[] points)
        {
            if (!_lines.TryGetValue(instanceId, out MeshLine line))
            {
                line = new MeshLine
                {
                    InstanceId = instanceId,
                    LineTypeString = LineType.FlatRibbon.ToString(),
                    Width = _defaultWidth,
                    ColourString = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", _defaultColour.r, _defaultColour.g, _defaultColour.b, _defaultColour.a),
                    PositionStrings = new List<string>()
                };
                _lines.Add(instanceId, line);
            }

            int last = Mathf.Min((int)points[0].x + 1, points.Length - 1);
            for (int i = 1; i <= last; i++)
            {
                string position = points[i].ToFullString();
                if (i > 1 || line.PositionStrings.Count == 0 || line.PositionStrings[line.PositionStrings.Count - 1] != position)
                    line.PositionStrings.Add(position);
            }
            DrawLine(line);
        }

        /// <summary>
        /// An id that no line drawn holds, for a tool's new line.
        /// </summary>
        public int NewInstanceId()
        {
            int id = 1;
            foreach (int instanceId in _lines.Keys)
                id = Mathf.Max(id, instanceId + 1);
            return id;
        }

        public void EraseClientLine(int instanceId)
        {
            _lines.Remove(instanceId);
            if (_lineObjects.TryGetValue(instanceId, out GameObject lineObject))
            {
                Destroy(lineObject);
                _lineObjects.Remove(instanceId);
            }
        }

        public void EraseClientLines()
        {
            foreach (int instanceId in new List<int>(_lines.Keys))
            {
                EraseClientLine(instanceId);
            }
        }

        /// <summary>
        /// Replaces the lines drawn with the layout's; a layout without lines clears them.
        /// </summary>
        public void LoadToolLinesFromLayout(ToolLines toolLines)
        {
            EraseClientLines();
            if (toolLines == null || toolLines.Lines == null)
                return;

            foreach (MeshLine line in toolLines.Lines)
            {
                if (line.PositionStrings == null)
                    line.PositionStrings = new List<string>();
                _lines[line.InstanceId] = line;
                DrawLine(line);
            }
        }

        public ToolLines SaveToolLinesToLayout()
        {
            return new ToolLines { Lines = new List<MeshLine>(_lines.Values) };
        }

        private void DrawLine(MeshLine line)
        {
            if (!_lineObjects.TryGetValue(line.InstanceId, out GameObject lineObject) || lineObject == null)
            {
                lineObject = new GameObject("MeshLine " + line.InstanceId);
                lineObject.transform.SetParent(transform, false);
                lineObject.AddComponent<MeshFilter>();
                lineObject.AddComponent<MeshRenderer>().sharedMaterial = _lineMaterial;
                _lineObjects[line.InstanceId] = lineObject;
            }

            List<Vector3> positions = line.LinePositions;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            float halfWidth = line.Width / 2f;
            for (int i = 0; i < positions.Count - 1; i++)
            {
                Vector3 direction = positions[i + 1] - positions[i];
                Vector3 side = Vector3.Cross(direction, Vector3.up);
                if (side.sqrMagnitude < 1e-12f)
                    side = Vector3.Cross(direction, Vector3.right);
                side = side.normalized * halfWidth;

                int start = vertices.Count;
                vertices.Add(positions[i] - side);
                vertices.Add(positions[i] + side);
                vertices.Add(positions[i + 1] - side);
                vertices.Add(positions[i + 1] + side);
                triangles.AddRange(new[] { start, start + 2, start + 1, start + 1, start + 2, start + 3 });
            }

            var mesh = new Mesh { name = lineObject.name };
            mesh.vertices = vertices.ToArray();
            mesh.triangles = triangles.ToArray();
            var colours = new Color[vertices.Count];
            Color colour = string.IsNullOrEmpty(line.ColourString) ? _defaultColour : line.LineColour;
            for (int i = 0; i < colours.Length; i++)
                colours[i] = colour;
            mesh.colors = colours;
            mesh.RecalculateBounds();
            lineObject.GetComponent<MeshFilter>().sharedMesh = mesh;
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }
    }
}
