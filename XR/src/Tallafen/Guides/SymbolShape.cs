/*
 * Animates a symbol guide shape: a serialized animation transform is animated, and its pose is
 * copied onto the active transform each frame until GuidesGrabBehaviour reports this shape
 * grabbed. Releasing it, or a release with no shape while it was held, saves the current position
 * as the true position and restarts the copy. The stored animation is reapplied after data setup,
 * and the grab subscription made at initialisation is removed in OnDestroy.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;

namespace Tallafen.Guides
{
    public class SymbolShape : GuideShape
    {
        [SerializeField] private Transform _animationTransform;
        
        private bool _isGrabbed = false;

        public override Task InitialiseFromData(string name, int shapeInstancesIndex)
        {
            base.InitialiseFromData(name, shapeInstancesIndex);
            
            // Needs the animator and data pairing set up by the base call.
            SetAnimation(DataManager.GetShapeAnimationType(this));
            
            GuidesGrabBehaviour.Instance.OnShapeGrabStateChanged += GrabStateChanged;

            return Task.CompletedTask;
        }

        public override Task InitialiseAsNew(string name, Shape shape)
        {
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
            _isGrabbed = true;
            
            base.RestoreOrientation();

            _isGrabbed = false;
            
            StartCoroutine(CopyAnimationPosition());
        }

        private void GrabStateChanged(bool isOn, GuideShape shape)
        {
            if (shape == this)
            {
                _isGrabbed = isOn;
                
                // Turned off so the held symbol is not moved by the animation; the copy loop
                // re-enables it when an animation is set.
                Animator.enabled = false;
                if (!isOn)
                {
                    _truePosition = ActiveTransform.position;
                    StartCoroutine(CopyAnimationPosition());
                }
            }
            else if(_isGrabbed && !isOn && shape == null)
            {
                _isGrabbed = false;
                _truePosition = ActiveTransform.position;
                StartCoroutine(CopyAnimationPosition());
            }
        }

        private IEnumerator CopyAnimationPosition()
        {
            // With no animation set, the loop is skipped and the animator is not re-enabled.
            if (CurrentAnimation == ShapeAnimationType.None)
            {
                yield break;
            }
            
            _animationTransform.position = ActiveTransform.position;
            _animationTransform.eulerAngles = ActiveTransform.eulerAngles;

            Animator.enabled = true;
            
            // Exits on the first frame after a grab sets the flag.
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

            GuidesGrabBehaviour.Instance.OnShapeGrabStateChanged -= GrabStateChanged;
        }
    }
}
