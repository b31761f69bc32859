using UnityEngine;

namespace DalriRa
{
    public partial class MeshPartProcessor
    {
        [SerializeField] private MeshPartHandler _meshPartHandlerPrefab = null;

        /// <summary>
        /// Returns the handler of one mesh part of an active node, creating it under the node on the
        /// part's first update. Scan parts take their own scan material instance, model parts the
        /// model material at materialIndex.
        /// </summary>
        private MeshPartHandler GetMeshPartHandler(string node, uint meshPartID, int materialIndex)
        {
            MeshPartHandler[] meshPartHandlers = _meshPartDictionary[node];
            MeshPartHandler meshPartHandler = meshPartHandlers[meshPartID];

            if (meshPartHandler == null)
            {
                ICaldedorNode caldedorNode = _caldedorNodeDictionary[node];
                Transform nodeTransform = caldedorNode.GetNodeTransform();
                bool isScan = caldedorNode.GetCaldedorNodeType() == CaldedorNodeType.Scan;

                meshPartHandler = Instantiate(_meshPartHandlerPrefab, nodeTransform);
                meshPartHandler.SetMeshPartType(nodeTransform.gameObject.layer, isScan);
                meshPartHandler.SetMaterial(isScan
                    ? _caldedorMaterialManager.GetScanMaterial(node, meshPartID)
                    : _caldedorMaterialManager.GetModelMaterial(node, materialIndex));

                meshPartHandlers[meshPartID] = meshPartHandler;
            }

            return meshPartHandler;
        }
    }
}
