/*
 * Binds XML-loaded animation framesets to scene nodes and plays one selected frameset frame by
 * frame on a model root. Selecting or playing a frameset wraps the frameset call between
 * PreAnimationFrame and PostAnimationFrame. Those two detach the root, pose it at the origin with
 * _modelScale, and then restore it. _modelScale is set only by the Transform overload of
 * SetupAnimations, so that call should come before playback.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using XR.CADLoad;

namespace XR.Animation
{
    [XmlRoot("Framesets")]
    public class AnimationDefinition
    {
        private struct TransformStruct
        {
            public Vector3 position;
            public Vector3 rotation;
            public Vector3 scale;
            public Transform parent;
        }

        private bool _animationDefinitionPrepared;
        /// <summary>
        /// Divided by the caller's scale in SetupAnimations, so a scale of 2 gives 0.0005 per axis.
        /// </summary>
        private Vector3 _modelBuilderDefaultScale = Vector3.one / 1000f;

        Vector3 _modelScale;
        TransformStruct _previousRootTransform;

        int _selectedFrameset;

        /// <summary>
        /// The loops run to this value rather than to the list length, so it must not exceed the
        /// number of Frameset elements.
        /// </summary>
        [XmlAttribute("count")] public int FramesetCount { get; set; }

        [XmlAttribute("type")] public string FramesetType { get; set; }

        [XmlElement("Frameset")] public List<AnimationFrameset> AnimationFrameset { get; set; }

        public void SetupAnimations(Transform rootTransform, float scale)
        {
            // Later calls return without binding again or changing _modelScale.
            if (_animationDefinitionPrepared)
                return;

            _modelScale = _modelBuilderDefaultScale / scale;

            var meshNodeViewModels = new List<MeshNodeViewModel>(rootTransform.GetComponentsInChildren<MeshNodeViewModel>());

            for (var frameset = 0; frameset < FramesetCount; frameset++)
            {
                AnimationFrameset[frameset]
                    .SetupAnimation(rootTransform, meshNodeViewModels);
            }

            _animationDefinitionPrepared = true;
        }

        /// <summary>
        /// This overload has no prepared guard and leaves _modelScale untouched, so each call runs
        /// every frameset's setup again.
        /// </summary>
        public void SetupAnimations(Dictionary<string, MeshTree> instances)
        {
            for (var frameset = 0; frameset < FramesetCount; frameset++)
            {
                AnimationFrameset[frameset]
                    .SetupAnimation(instances);
            }
        }

        public string[] GetFramsetNames()
        {
            var framesetNames = new string[FramesetCount];

            for (var frameset = 0; frameset < FramesetCount; frameset++)
            {
                framesetNames[frameset] = AnimationFrameset[frameset].Name;
            }

            return framesetNames;
        }

        public void SelectFramset(Transform modelRoot, int selectedFrameset)
        {
            ResetFramesetAnimation(modelRoot, selectedFrameset);
        }

        public int GetFramesetFrameNumber()
        {
            return AnimationFrameset[_selectedFrameset].LastPlayedFrame;
        }

        public bool PlayFrameset(Transform modelRoot, int frame)
        {
            PreAnimationFrame(modelRoot);
            // ToLower makes "Absolute" match as well; any other type plays in non-absolute mode.
            AnimationFrameset[_selectedFrameset].PlayAnimation(frame, FramesetType.ToLower() == "absolute");
            PostAnimationFrame(modelRoot);

            // With a FrameCount of 10, frame 9 or above returns true, which marks the end of the
            // frameset.
            return frame >= AnimationFrameset[_selectedFrameset].FrameCount - 1;
        }

        /// <summary>
        /// Without a parent, the local pose equals the world pose, so frames are evaluated at the
        /// origin. Only one pose is saved, so each call must be followed by PostAnimationFrame
        /// before the next call.
        /// </summary>
        void PreAnimationFrame(Transform root)
        {
            _previousRootTransform.parent = root.parent;
            _previousRootTransform.position = root.localPosition;
            _previousRootTransform.rotation = root.localEulerAngles;
            _previousRootTransform.scale = root.localScale;

            root.parent = null;
            root.localPosition = Vector3.zero;
            root.localEulerAngles = Vector3.zero;
            root.localScale = _modelScale;

        }
        
        void PostAnimationFrame(Transform root)
        {
            // The parent is set first because assigning it keeps the world pose; the local values
            // set after it then put the root back exactly where it was.
            root.parent = _previousRootTransform.parent;
            root.localPosition = _previousRootTransform.position;
            root.localEulerAngles = _previousRootTransform.rotation;
            root.localScale = _previousRootTransform.scale;
        }

        /// <summary>
        /// Resets the old frameset before switching, then replays the new one at its
        /// LastPlayedFrame (0 if it was never played), so a frameset resumes where it stopped.
        /// </summary>
        bool ResetFramesetAnimation(Transform modelRoot, int selectedFrameset)
        {
            PreAnimationFrame(modelRoot);
            AnimationFrameset[_selectedFrameset].ResetAnimation();
            PostAnimationFrame(modelRoot);

            _selectedFrameset = selectedFrameset;
            PlayFrameset(modelRoot, AnimationFrameset[_selectedFrameset].LastPlayedFrame);

            return true;
        }

    }
}
