using UnityEngine;

namespace Tallafen.ProductionLayout
{
    /// <summary>
    /// Holds the layout's hand tools: an equipped tool sits in the tool slot, the others in the
    /// container.
    /// </summary>
    public class ToolManager : MonoBehaviour
    {
        public static ToolManager Instance { get; private set; }

        [SerializeField] private Transform _toolSlot;
        [SerializeField] private Transform _toolContainer;
        [SerializeField] private LayoutTool[] _tools = new LayoutTool[0];

        public Transform ToolSlot => _toolSlot;
        public Transform ToolContainer => _toolContainer;

        /// <summary>
        /// Leaving tool mode puts every tool back in the container.
        /// </summary>
        public void ExitToolMode()
        {
            foreach (LayoutTool tool in _tools)
            {
                if (tool != null) { tool.SetEquippedState(false); }
            }
        }

        private void Awake()
        {
            Instance = this;
        }
    }
}
