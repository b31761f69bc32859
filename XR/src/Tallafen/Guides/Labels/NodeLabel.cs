/*
 * Labels one mesh node. Initialise makes it a Standard label, takes its text from the node name
 * and anchors its line to the node. It also subscribes DestroyLabel to the label-hiding and
 * return-to-title events, which OnDestroy unsubscribes. A per-frame coroutine hides the canvas and
 * line while the node is hidden or inactive in the hierarchy.
 */
using System.Collections;
using UnityEngine;
using XR.CADLoad;

namespace Tallafen.Guides.Labels
{
    public class NodeLabel : BaseLabelWorldSpace
    {
        public MeshNodeViewModel ParentMeshNode { get; private set; }

        public void Initialise(MeshNodeViewModel parentNode, string overwriteName = "")
        {
            Type = BaseLabel.LabelType.Standard;
            ParentMeshNode = parentNode;

            // Example: a node named MESH_Pump yields Pump, because Remove(0, 5) drops the five
            // prefix characters.
            if (overwriteName == "")
            {
                /// Remove the "MESH_" identifier from the name of the parent mesh node
                if (parentNode.name.StartsWith("MESH_"))
                    this.name = parentNode.name.Remove(0, 5);
                else
                    this.name = parentNode.name;
            }
            else this.name = overwriteName;

            LabelText.text = name;

            SetLabelPoints(parentNode.LabelPoint, parentNode.transform, parentNode.RendererBounds, parentNode.transform.lossyScale.x);

            UI.LabelsPanel.Instance.OnHideLabels += DestroyLabel;
            GuidesManager.Instance.OnReturnToTitle += DestroyLabel;

            StartCoroutine(MonitorActiveState());
        }

        IEnumerator MonitorActiveState()
        {
            while (enabled)
            {
                // Checked every frame until the component is disabled.
                Canvas.enabled = !ParentMeshNode.IsHidden && ParentMeshNode.gameObject.activeInHierarchy;
                LineRenderer.enabled = !ParentMeshNode.IsHidden && ParentMeshNode.gameObject.activeInHierarchy;
                yield return null;
            }
        }

        private void OnDestroy()
        {
            UI.LabelsPanel.Instance.OnHideLabels -= DestroyLabel;
            GuidesManager.Instance.OnReturnToTitle -= DestroyLabel;
        }
    }
}
