/*
 * Holds one named frameset's animated nodes from XML and passes setup, playback and reset on to
 * each node in list order.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using XR.CADLoad;

namespace XR.Animation
{
    public class AnimationFrameset
    {
        [XmlAttribute("name")]                 public string Name { get; set; }
        [XmlAttribute("frame_count")]          public int FrameCount { get; set; }
        [XmlAttribute("num_instances")]        public int InstancesCount { get; set; }
        [XmlElement("Instance")]               public List<AnimatedNode> AnimationNodes { get; set; }

        /// <summary>
        /// Not serialized; it records the frame last passed to PlayAnimation so the definition can
        /// resume or report it, and ResetAnimation leaves it unchanged.
        /// </summary>
        [XmlIgnore]                            public int LastPlayedFrame { get; private set; }
        
        public void SetupAnimation(Transform rootTransform, List<MeshNodeViewModel> meshNodeViewModels)
        {
            for (var i = 0; i < AnimationNodes.Count; i++)
            {
                AnimationNodes[i].EstablishAnimation(rootTransform, meshNodeViewModels);
            }
        }

        public void SetupAnimation(Dictionary<string, MeshTree> instances)
        {
            for (var i = 0; i < AnimationNodes.Count; i++)
            {
                AnimationNodes[i].EstablishAnimation(instances);
            }
        }

        /// <summary>
        /// The frame is stored before the nodes are evaluated, so LastPlayedFrame reflects this
        /// call even when the list is empty.
        /// </summary>
        public void PlayAnimation(int frame, bool absolute)
        {
            LastPlayedFrame = frame;

            for (var i = 0; i < AnimationNodes.Count; i++)
            {
                // The third argument is true only for the first node in the list.
                AnimationNodes[i].EvaluateCurve(frame, absolute, i == 0 ? true : false);
            }
        }

        public void ResetAnimation()
        {
            for (var i = 0; i < AnimationNodes.Count; i++)
            {
                AnimationNodes[i].ResetNode();
            }
        }
    }
}
