/*
 * Keeps a target transform and a remembered uniform scale so callers can set, reset or
 * re-initialise the model's transform. SetActiveModel must run before the other methods.
 */
using System;
using UnityEngine;
using XR.CADLoad;

namespace XR.CADModel
{
    public class CADViewModel : MonoBehaviour
    {
        private Transform _activeModel;
        private float _scale;

        /// <summary>
        /// With useParent, the parent is stored, but the scale still comes from activeModel's own
        /// MeshNodeViewModel, defaulting to 1. An exception leaves the earlier fields unchanged.
        /// </summary>
        public void SetActiveModel(Transform activeModel, bool useParent = true)
        {
            try
            {
                _activeModel = useParent ? activeModel.parent : activeModel;
                var meshNode = activeModel.GetComponent<MeshNodeViewModel>();
                _scale = meshNode != null ? meshNode.Scale : 1f;
            }
            catch (Exception)
            {
            }
        }

        public void InitialiseTransform()
        {
            _activeModel.localScale = Vector3.one;
            _activeModel.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Unlike InitialiseTransform, this restores the remembered scale instead of one.
        /// </summary>
        public void ResetTransform()
        {
            _activeModel.localScale = Vector3.one * _scale;
            _activeModel.localRotation = Quaternion.identity;
        }        

        public void SetScale(float scale)
        {
            _scale = scale;
            _activeModel.localScale = new Vector3(scale, scale, scale);
        }
    }
}
