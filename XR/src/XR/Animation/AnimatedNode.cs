using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using XR.CADLoad;
using XR.SnapshotSequence;

namespace XR.Animation
{
    /// <summary>
    /// The animation of one model instance: its frames, each a "location" of 12 or more values
    /// (a row-major 3x4 or 4x4 transform) or 3 values (a translation). Absolute framesets place the
    /// node at the frame's pose; relative ones apply the frame's pose on top of its starting pose.
    /// </summary>
    public class AnimatedNode
    {
        [XmlAttribute("name")]   public string Name { get; set; }
        [XmlElement("Frame")]    public List<AnimationFrame> Frames { get; set; }

        private Transform _node;
        private Vector3 _startPosition;
        private Quaternion _startRotation;

        /// <summary>
        /// Finds the node among the model's mesh nodes by instance name.
        /// </summary>
        public void EstablishAnimation(Transform rootTransform, List<MeshNodeViewModel> meshNodeViewModels)
        {
            string preparedName = PreparedName();
            var nodeVM = meshNodeViewModels.Find(vm => vm.InstanceName == Name)
                         ?? meshNodeViewModels.Find(vm => vm.InstanceName == preparedName);
            SetNode(nodeVM != null ? nodeVM.transform : null);
        }

        /// <summary>
        /// Finds the node among the instances of a snapshot model by instance name.
        /// </summary>
        public void EstablishAnimation(Dictionary<string, MeshTree> instances)
        {
            if (!instances.TryGetValue(Name ?? string.Empty, out var meshTree))
            {
                instances.TryGetValue(PreparedName(), out meshTree);
            }
            SetNode(meshTree?.Mesh != null ? meshTree.Mesh.transform : null);
        }

        /// <summary>
        /// Poses the node at the last frame at or before frame. isFirstNode is true for the first
        /// node of the frameset only.
        /// </summary>
        public void EvaluateCurve(int frame, bool absolute, bool isFirstNode)
        {
            if (_node == null || Frames == null || Frames.Count == 0)
            {
                return;
            }

            AnimationFrame current = null;
            foreach (var animationFrame in Frames)
            {
                if (animationFrame.FrameNumber <= frame && (current == null || animationFrame.FrameNumber >= current.FrameNumber))
                {
                    current = animationFrame;
                }
            }
            if (current?.Location == null)
            {
                return;
            }

            GetPose(current.Location, out Vector3 position, out Quaternion rotation);
            if (absolute)
            {
                _node.localPosition = position;
                _node.localRotation = rotation;
            }
            else
            {
                _node.localPosition = _startPosition + _startRotation * position;
                _node.localRotation = _startRotation * rotation;
            }
        }

        /// <summary>
        /// Puts the node back at its starting pose.
        /// </summary>
        public void ResetNode()
        {
            if (_node != null)
            {
                _node.localPosition = _startPosition;
                _node.localRotation = _startRotation;
            }
        }

        private void SetNode(Transform node)
        {
            _node = node;
            if (_node == null)
            {
                Debug.LogWarning($"[Animation] No instance named {Name} in the model");
                return;
            }
            _startPosition = _node.localPosition;
            _startRotation = _node.localRotation;
        }

        private string PreparedName()
        {
            return string.IsNullOrEmpty(Name) ? string.Empty : SnapshotData.PrepareNameForInstanceLookup(Name);
        }

        private static void GetPose(double[] location, out Vector3 position, out Quaternion rotation)
        {
            rotation = Quaternion.identity;
            if (location.Length >= 12)
            {
                position = new Vector3((float)location[3], (float)location[7], (float)location[11]);
                var forward = new Vector3((float)location[2], (float)location[6], (float)location[10]);
                var up = new Vector3((float)location[1], (float)location[5], (float)location[9]);
                if (forward != Vector3.zero && up != Vector3.zero)
                {
                    rotation = Quaternion.LookRotation(forward, up);
                }
            }
            else if (location.Length >= 3)
            {
                position = new Vector3((float)location[0], (float)location[1], (float)location[2]);
            }
            else
            {
                position = Vector3.zero;
            }
        }
    }
}
