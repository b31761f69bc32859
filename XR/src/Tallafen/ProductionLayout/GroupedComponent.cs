/*
 * Marks a component as a member of a group, holding its group index, its ComponentInstance and a
 * child indicator object whose renderer shows the group colour and whose scale shows its size.
 * SetGroupingIndicator must be called before the material, dimension, colour or visibility
 * methods, since they use the cached renderer or object. A separate visibility flag lets hiding
 * always apply while showing is refused once the component is marked hidden. On destroy it hands
 * itself to the registered callback and destroys its indicator.
 */
using System;
using UnityEngine;
using XR.CADLoad;
using XR.General;

namespace Tallafen.ProductionLayout
{
    public class GroupedComponent : MonoBehaviour
    {
        private Action<GroupedComponent> _onDestroyAction;
        private GameObject _groupingIndicator;
        private MeshRenderer _meshRenderer;
        private int _groupedIndex;
        private bool _groupedComponentVisible = true;

        public bool IsGroupedComponentVisible { get { return _groupedComponentVisible; } }
        public ComponentInstance ComponentInstance { get; set; }

        public void SetOnDestroyAction(Action<GroupedComponent> destroyAction)
        {
            _onDestroyAction = destroyAction;
        }

        public int GroupedIndex
        {
            get { return _groupedIndex; }

            set { _groupedIndex = value; }
        }

        public void SetGroupingIndicator(GameObject groupingIndicator)
        {
            _groupingIndicator = groupingIndicator;
            _meshRenderer = _groupingIndicator.GetComponent<MeshRenderer>();
        }

        public void SetRendererMaterial(Material material)
        {
            _meshRenderer.material = material;
        }

        public void SetDimensions(Vector3 dimensions)
        {
            _groupingIndicator.transform.localScale = dimensions;
        }

        public Color GetCurrentMaterialColour()
        {
            return _meshRenderer.material.color;
        }

        public void SetGroupingIndicatorVisibility(bool visibility)
        {
            // Hiding always applies; showing only applies if the grouped component is visible permenantly.
            if (_groupedComponentVisible || !visibility)
                _meshRenderer.enabled = visibility;
        }

        public void SetGroupedComponentVisibility(bool visibility)
        {
            _groupedComponentVisible = visibility;
        }

        private void OnDestroy()
        {
            // The callback runs first so the owner can unregister this component while it still
            // holds its group index.
            if (_onDestroyAction != null)
                _onDestroyAction.Invoke(this);
            if (_groupingIndicator != null)
            {
                Destroy(_groupingIndicator);
            }
        }
    }

}
