/*
 * Represents a model node: it exposes its node data through the node interfaces and tracks the
 * user's on/off choice for the model separately from the visibility its parent passes down. The
 * model is shown only when both are true. Hiding the parent while the model is on turns the choice
 * off, reports it to the interaction manager and raises ModelVisibilityForcedDisabled.
 */
using UnityEngine;

namespace DalriRa
{
    public class ModelHandler : MonoBehaviour, ICaldedorUpdatable, ICaldedorNode
    {
        private CaldedorNodeData _caldedorNodeData = null;

        /// <summary>
        /// Starts false, so the model stays hidden until the user toggles it on.
        /// </summary>
        private bool _modelVisibility = false;

        public System.Action<bool> ModelVisibilityForcedDisabled = null;

        #region Public methods
        /// <summary>
        /// Intentionally empty: models do not keep a reference to their workzone.
        /// </summary>
        public void Initialize(WorkzoneNodeData parentWorkzone)
        {

        }

        public void SetCaldedorUpdatableVisibility(bool visible)
        {
            gameObject.SetActive(visible && _modelVisibility);

            // Once forced off, the model stays hidden when the parent is shown again, until the
            // user toggles it back on.
            if (!visible && _modelVisibility)
            {
                ForceDisableModelVisibility();
            }
        }

        public CaldedorNodeType GetCaldedorNodeType()
        {
            return _caldedorNodeData.NodeType;
        }

        public string GetCaldedorNodeID()
        {
            return _caldedorNodeData.ID;
        }

        public string GetCaldedorNodeName()
        {
            return _caldedorNodeData.Name;
        }

        public System.Action GetOnUIRowSelectedAction()
        {
            return null;
        }

        public System.Action<bool> GetOnUIRowToggleSelectionAction()
        {
            // The returned callback updates the flag and the GameObject, then reports the new
            // state to the interaction manager under the node's ID.
            return new System.Action<bool>((state) => {
                _modelVisibility = state;
                gameObject.SetActive(state);
                Debug.LogError("Model Visibility State Changed to = " + _modelVisibility.ToString());
                CaldedorInteractionManager.Instance.SetCaldedorNodeState(_caldedorNodeData.ID, _modelVisibility);
            });
        }

        public void SetCaldedorNodeData(CaldedorNodeData caldedorNodeData)
        {
            _caldedorNodeData = caldedorNodeData;
        }

        public CaldedorNodeData GetCaldedorNodeData()
        {
            return _caldedorNodeData;
        }

        public Transform GetNodeTransform()
        {
            return transform;
        }

        public uint GetCaldedorMeshPartCount()
        {
            return _caldedorNodeData.MeshPartCount;
        }
        #endregion

        #region Private methods
        private void ForceDisableModelVisibility()
        {
            _modelVisibility = false;
            CaldedorInteractionManager.Instance.SetCaldedorNodeState(_caldedorNodeData.ID, _modelVisibility);
            // Lets listeners such as the UI bring their own toggle back in line after the forced
            // change.
            ModelVisibilityForcedDisabled?.Invoke(_modelVisibility);
        }
        #endregion
    }
}
