/*
 * Sits on a model node named in an ungroup definition. It holds that node's entry, the
 * UngroupBehaviour that owns it, a ComponentInstance for its bounding box and, after an ungroup,
 * the loaded replacement. Ungroup requests go to the owning behaviour. Undo shows the node again,
 * removes the replacement from the layout and destroys it.
 */
using Tallafen.ProductionLayout;
using UnityEngine;

namespace TS_Ungroup
{
    /// <summary>
    /// Marks a model node that can be replaced by its detailed sub model
    /// </summary>
    public class UngroupNode : MonoBehaviour
    {
        [SerializeField]
        private UngroupBehaviour _ungroupBehaviour;

        [SerializeField]
        private UngroupObject _ungroupObject;

        private ComponentInstance _boundingBoxCompInst;

        private UngroupManager _ungroupManager;

        [SerializeField]
        private Transform _ungroupedReplacement;

        public UngroupBehaviour UngroupBehaviour
        {
            get { return _ungroupBehaviour; }
        }

        public UngroupObject UngroupObject
        {
            get { return _ungroupObject; }
        }

        public Transform UngroupedReplacement
        {
            get { return _ungroupedReplacement; }
        }

        public ComponentInstance BoundingBoxComponentInstance
        {
            get { return _boundingBoxCompInst; }
        }

        /// <summary>
        /// Requires a SceneryAssembly on this object or a parent, which becomes the root for the
        /// bounding box instance.
        /// </summary>
        public void Initialise(UngroupBehaviour ungroupBehaviour, UngroupObject ungroupObj)
        {
            _ungroupBehaviour = ungroupBehaviour;
            _ungroupObject = ungroupObj;

            SceneryAssembly assembly = GetComponentInParent<SceneryAssembly>();
            _boundingBoxCompInst = ComponentInstance.EnsureComponentInstance(gameObject, assembly.transform);

            _ungroupManager = UngroupManager.Instance;
        }

        /// <summary>
        /// The node's own box always shows: in the hovered material when hovered, otherwise in the
        /// plain one. The gazed object gets its own instance, whose box shows only while it is
        /// hovered.
        /// </summary>
        public void SetBoundsState(bool isHovered, GameObject hoveredNode)
        {
            Material material = isHovered ? _ungroupManager.HoveredMaterial : _ungroupManager.BoundingBoxMaterial;

            _boundingBoxCompInst.ShowBoundingBox(material);

            ComponentInstance hoveredInstance = ComponentInstance.EnsureComponentInstance(hoveredNode, hoveredNode.GetComponentInParent<SceneryAssembly>().transform);

            if (isHovered)
            {
                hoveredInstance.ShowBoundingBox(material);
                return;
            }

            hoveredInstance.HideBoundingBox();
        }

        public void RequestNodeUngroup()
        {
            _ungroupBehaviour.UngroupChildNode(this);
        }

        public void LinkUngroupedReplacement(Transform ungroupedReplacementModel)
        {
            _ungroupedReplacement = ungroupedReplacementModel;
        }

        /// <summary>
        /// _ungroupedReplacement must already have been linked by a finished ungroup when this
        /// runs.
        /// </summary>
        public void UndoUngroup()
        {
            gameObject.SetActive(true);

            ComponentInstance replacementInstance = _ungroupedReplacement.GetComponent<ComponentInstance>();
            if (replacementInstance != null)
            {
                LayoutBehaviour.Instance.ComponentRemove(replacementInstance.InstanceId, true);
            }

            Destroy(_ungroupedReplacement.gameObject);
        }
    }
}
