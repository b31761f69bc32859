using UnityEngine;

namespace Solrelia.GraphicsSettings
    {
    [CreateAssetMenu(fileName = "ModelMaterials", menuName = "Solrelia/Graphics Settings/ModelMaterials")]
    public class ModelMaterials : ScriptableObject
        {
        /// <summary>
        /// Groups the materials used to render the model. Each field holds one material per render
        /// mode.
        /// </summary>
        public Material
            OpaqueMaterial, TransparentMaterial, PointCloudMaterial;
        }
    }
