/*
 * Opens the product structure panel at a chosen node. The assembly and CAD node are picked from
 * the object's type: the passed node for an assembly, its own CAD node for an assembly node, and
 * the core node for a group. The panel then shows that assembly and scrolls the node into view. On
 * desktop the panel is fixed at GuidesUI's top-left anchor, and in VR it is summoned. Finally the
 * panel node is selected, and a visibility pass for its paired node runs 100 ms later.
 */
using System.Threading.Tasks;
using Tallafen.Guides.UI;
using UnityEngine;

namespace Tallafen.Guides
{
    /// <summary>
    /// Opens the product structure panel for a guides object.
    /// </summary>
    public static class ProductStructureHandler
    {
        public static void ShowProductStructurePanel(GuidesObject guidesObject, CADNode node = null)
        {
            ProductStructurePanelNode panelNode = null;

            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Assembly:
                    ProductStructurePanel.Instance.ShowInfoForAssembly(guidesObject.AsAssembly.CADAssembly);
                    // For an Assembly object the optional node is required, because its PanelNode
                    // is read right after.
                    ProductStructurePanel.Instance.EnsureNodeIsVisible(node);
                    panelNode = node.PanelNode;
                    break;
                case GuideObjectType.AssemblyNode:
                    ProductStructurePanel.Instance.ShowInfoForAssembly(guidesObject.AsAssemblyNode.ParentAssembly.CADAssembly);
                    ProductStructurePanel.Instance.EnsureNodeIsVisible(guidesObject.AsAssemblyNode.CADNode);
                    panelNode = guidesObject.AsAssemblyNode.CADNode.PanelNode;
                    break;
                case GuideObjectType.AssemblyNodeGroup:
                    ProductStructurePanel.Instance.ShowInfoForAssembly(guidesObject.AsGroup.CoreNode.CADNode.Assembly);
                    ProductStructurePanel.Instance.EnsureNodeIsVisible(guidesObject.AsGroup.CoreNode.CADNode);
                    panelNode = guidesObject.AsGroup.CoreNode.CADNode.PanelNode;
                    break;
            }

            if (!PlatformHandler.IsVR)
            {
                ProductStructurePanel.Instance.SetPanelIsFreePositioned();
                // The panel is made free-positioned before it is moved, and the auto-position
                // button is hidden, so it stays at the top-left anchor.
                ProductStructurePanel.Instance.GetComponent<RectTransform>().position = GuidesUI.Instance.TopLeft.position;
                ProductStructurePanel.Instance.SetAutoPositionButtonActive(false);
                ProductStructurePanel.Instance.SetPanelIsShowing(true);
            }
            else
            {
                ProductStructurePanel.Instance.SummonPanel();
            }

            // Selection happens after the panel is shown and positioned.
            panelNode.OnNodeSelected();
            DelayedEnsureNodeIsVisible(panelNode);
        }

        private static async void DelayedEnsureNodeIsVisible(ProductStructurePanelNode node)
        {
            // Runs without being awaited, so ShowProductStructurePanel returns before this second
            // visibility pass.
            await Task.Delay(100);
            ProductStructurePanel.Instance.EnsureNodeIsVisible(node.PairedNode);
        }
    }
}
