/*
 * Drives an arrow guide shape. It bends the mesh through two blend shapes and keeps the curvature
 * in sync with the guide data as an int from 0 to 2. Its animation plays by copying a separately
 * animated transform onto the active transform every frame. A grab event from GuidesGrabBehaviour
 * ends that copy loop and disables the animator; on release the current position becomes the true
 * position and the loop restarts from there. Initialisation subscribes to the event and OnDestroy
 * unsubscribes.
 */
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;

namespace Tallafen.Guides
{
    public class ArrowShape : GuideShape
    {
        // This shape's skinned mesh renderer
        private SkinnedMeshRenderer _skinnedMeshRenderer;
        
        /// <summary>
        /// Pose source during animation: CopyAnimationPosition seeds it from the active transform,
        /// then copies it back each frame.
        /// </summary>
        [SerializeField] private Transform _animationTransform;
        
        /// <summary>
        /// Ends the per-frame copy loop once set; it is set while this shape is held.
        /// </summary>
        private bool _isGrabbed = false;

        public override Task InitialiseFromData(string name, int shapeInstancesIndex)
        {
            // Fetched before the base call, which ends by deactivating the active transform,
            // because GetComponentInChildren skips inactive objects by default.
            _skinnedMeshRenderer = GetComponentInChildren<SkinnedMeshRenderer>();

            base.InitialiseFromData(name, shapeInstancesIndex);

            // Restores the stored curvature and animation once the base call has paired this shape
            // with its data.
            SetArrowCurvature(DataManager.GetShapeBlendState(this));
            SetAnimation(DataManager.GetShapeAnimationType(this));
            
            GuidesGrabBehaviour.Instance.OnShapeGrabStateChanged += GrabStateChanged;

            return Task.CompletedTask;
        }

        public override Task InitialiseAsNew(string name, Shape shape)
        {
            _skinnedMeshRenderer = GetComponentInChildren<SkinnedMeshRenderer>();

            base.InitialiseAsNew(name, shape);
            
            GuidesGrabBehaviour.Instance.OnShapeGrabStateChanged += GrabStateChanged;

            return Task.CompletedTask;
        }

        public override void SetAnimation(ShapeAnimationType animationType)
        {
            base.SetAnimation(animationType);
            
            StartCoroutine(CopyAnimationPosition());
        }

        public override void RestoreOrientation()
        {
            // The flag is raised only for the base call, then a new copy loop starts from the
            // restored pose.
            _isGrabbed = true;
            
            base.RestoreOrientation();

            _isGrabbed = false;
            
            StartCoroutine(CopyAnimationPosition());
        }

        // Sets the blend shape of this arrow via blend state int
        public void SetArrowCurvature(int blendState)
        {
            // Example: 2 sets weight 0 to 100 and weight 1 to 0, giving Right. A value outside 0-2
            // changes no weight or curvature but is still stored.
            switch (blendState)
            {
                // Set arrow to straight
                case 0:
                    _skinnedMeshRenderer.SetBlendShapeWeight(0, 0);
                    _skinnedMeshRenderer.SetBlendShapeWeight(1, 0);
                    CurrentCurvature = ArrowCurvature.Straight;
                    break;

                // Set arrow to curving down
                case 1:
                    _skinnedMeshRenderer.SetBlendShapeWeight(0, 0);
                    _skinnedMeshRenderer.SetBlendShapeWeight(1, 100);
                    CurrentCurvature = ArrowCurvature.Left;
                    break;

                // Set arrow to curving up
                case 2:
                    _skinnedMeshRenderer.SetBlendShapeWeight(0, 100);
                    _skinnedMeshRenderer.SetBlendShapeWeight(1, 0);
                    CurrentCurvature = ArrowCurvature.Right;
                    break;
            }

            DataManager.SetShapeBlendState(this, blendState);
        }

        // Sets the blend shape of this arrow via ArrowCurvature
        public void SetArrowCurvature(ArrowCurvature curvature)
        {
            // Stays 0 for a curvature with no case, so such a curvature is stored as 0.
            int blendState = 0;

            switch (curvature)
            {
                // Set arrow to straight
                case ArrowCurvature.Straight:
                    _skinnedMeshRenderer.SetBlendShapeWeight(0, 0);
                    _skinnedMeshRenderer.SetBlendShapeWeight(1, 0);
                    blendState = 0;
                    break;

                // Set arrow to curving down
                case ArrowCurvature.Left:
                    _skinnedMeshRenderer.SetBlendShapeWeight(0, 0);
                    _skinnedMeshRenderer.SetBlendShapeWeight(1, 100);
                    blendState = 1;
                    break;

                // Set arrow to curving up
                case ArrowCurvature.Right:
                    _skinnedMeshRenderer.SetBlendShapeWeight(0, 100);
                    _skinnedMeshRenderer.SetBlendShapeWeight(1, 0);
                    blendState = 2;
                    break;
            }

            CurrentCurvature = curvature;
            DataManager.SetShapeBlendState(this, blendState);
        }

        private void GrabStateChanged(bool isOn, GuideShape shape)
        {
            if (shape == this)
            {
                _isGrabbed = isOn;
                
                // Disabled on both grab and release; after a release CopyAnimationPosition
                // re-enables it only when an animation is set.
                Animator.enabled = false;
                if (!isOn)
                {
                    _truePosition = ActiveTransform.position;
                    StartCoroutine(CopyAnimationPosition());
                }
            }
            else if(_isGrabbed && !isOn && shape == null)
            {
                // A release reported with no shape while this one was held is treated as this
                // shape's own release.
                _isGrabbed = false;
                _truePosition = ActiveTransform.position;
                StartCoroutine(CopyAnimationPosition());
            }
        }

        private IEnumerator CopyAnimationPosition()
        {
            // With no animation there is nothing to follow, so the active transform keeps its own
            // pose.
            if (CurrentAnimation == ShapeAnimationType.None)
            {
                yield break;
            }
            
            _animationTransform.position = ActiveTransform.position;
            _animationTransform.eulerAngles = ActiveTransform.eulerAngles;

            Animator.enabled = true;
            
            // The grab flag is checked once per frame before each copy.
            while (!_isGrabbed)
            {
                ActiveTransform.position = _animationTransform.position;
                ActiveTransform.eulerAngles = _animationTransform.eulerAngles;
                yield return null;
            }
        }
    
        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Unsubscribes so the singleton's event stops calling into a destroyed shape.
            GuidesGrabBehaviour.Instance.OnShapeGrabStateChanged -= GrabStateChanged;
        }
    }
}
