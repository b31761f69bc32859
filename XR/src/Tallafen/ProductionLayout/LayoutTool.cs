/*
 * Base for hand-held layout tools that shows or hides a tool's panel info and physical object
 * together. Equipping moves the object between two parents supplied by ToolManager.Instance.
 * Subclasses call SetValues, typically from Start, to give the name and the offsets the object
 * takes in the tool slot.
 */
using UnityEngine;

namespace Tallafen.ProductionLayout
{
    public abstract class LayoutTool : MonoBehaviour
    {
        [Tooltip("The physical object.")]
        [SerializeField]
        private GameObject _toolObject = null;

        [Tooltip("The info on the tool panel that corresponds to this tool.")]
        [SerializeField]
        private GameObject _toolInfo = null;

        [Tooltip("The position and dirction for the CUIRaycaster to emit from.")]
        [SerializeField]
        private Transform _rayOrigin = null;

        public string Name { get; private set; }
        public Transform RayOrigin { get { return _rayOrigin; } }

        public Vector3 PositionOffset { get; private set; }
        public Vector3 RotationOffset { get; private set; }

        public GameObject ToolInfo { get { return _toolInfo; } }
        protected GameObject ToolObject { get { return _toolObject; } }

        /// <summary>
        /// Equipping parents the object under the tool slot at the subclass offsets. Unequipping
        /// returns it to the container at zero local position and rotation. Until SetValues has
        /// run, both offsets are still zero.
        /// </summary>
        public virtual void SetEquippedState(bool equipped)
        {
            ToolInfo.SetActive(equipped);
            ToolObject.transform.parent = equipped ? ToolManager.Instance.ToolSlot : ToolManager.Instance.ToolContainer;
            ToolObject.transform.localPosition = equipped ? PositionOffset : Vector3.zero;
            ToolObject.transform.localEulerAngles = equipped ? RotationOffset : Vector3.zero;
            SetToolActiveState(equipped);
        }

        public virtual void SetToolActiveState(bool active)
        {
            _toolObject.SetActive(active);
        }

        protected void SetValues(string name, Vector3 positionOffset, Vector3 rotationOffset)
        {
            Name = name;
            PositionOffset = positionOffset;
            RotationOffset = rotationOffset;
        }

        private void Start()
        {
            SetToolActiveState(false);
        }
    }
}
