/*
 * Creates and tracks per-object material copies for scans, models and tag groups, and adjusts
 * their opacity. Awake clones the serialized base materials, and later copies are cloned from
 * these working bases, so copies created afterwards inherit shader and alpha changes made to a
 * base. Copies are kept in dictionaries keyed by scan, model or tag-list ID, and the Get methods
 * return either the stored copy or a shared fallback. The opacity methods swap shaders when the
 * scene value leaves or returns to full opacity; otherwise they only update _Alpha.
 */
using System.Collections.Generic;

using Caldedor.Viewer.Scene;

using XR.External;

using UnityEngine;

namespace DalriRa
{
    public class CaldedorMaterialManager : MonoBehaviour
    {
        [Header("Original Caldedor Materials")]
        [SerializeField] private Material _caldedorOriginalScanMaterial;
        [SerializeField] private Material _caldedorOriginalOpaqueModelMaterial;
        [SerializeField] private Material _caldedorOriginalTransparentModelMaterial;

        [Header("Caldedor Shaders")]
        [Header("Scan Shaders")]
        [SerializeField] private Shader _opaqueScanShader;
        [SerializeField] private Shader _transparentScanShader;

        [Header("Model Shaders")]
        [SerializeField] private Shader _opaqueModelShader;
        [SerializeField] private Shader _transparentModelShader;

        [Header("Tag Material")]
        [SerializeField] private Material _caldedorOriginalTagMaterial;

        /// <summary>
        /// Maps a scan ID to one material per mesh part. Entries are added once and removed by
        /// ClearScanMaterials.
        /// </summary>
        private Dictionary<string, Material[]> _scanMaterials = new Dictionary<string, Material[]>();
        /// <summary>
        /// Maps a model ID to one material per model material, in the model's order.
        /// </summary>
        private Dictionary<string, Material[]> _modelMaterials = new Dictionary<string, Material[]>();
        
        /// <summary>
        /// Scene opacity after scaling, from 0 to 1, where 1 means fully opaque and selects the
        /// opaque shaders.
        /// </summary>
        private float _scanOpacity = 1;
        private float _modelOpacity = 1;

        /// <summary>
        /// Working copies made in Awake. The opacity methods change these rather than the
        /// serialized assets.
        /// </summary>
        private Material _caldedorScanMaterial;
        private Material _caldedorOpaqueModelMaterial;
        private Material _caldedorTransparentModelMaterial;

        /// <summary>
        /// Holds one material per tag-list ID.
        /// </summary>
        public Dictionary<string, Material> _tagMaterials = new Dictionary<string, Material>();

        #region Public Methods
        public Material ScanMaterial => _caldedorScanMaterial;


        public void CreateScanMaterialInstances(Scan scan)
        {
            string scanID = scan.id;

            // A scan that is already known keeps its materials, so calling again does not reset
            // them.
            if (_scanMaterials.ContainsKey(scanID))
            {
                return;
            }

            uint materialsCount = scan.nbMeshParts;

            _scanMaterials.Add(scanID, new Material[materialsCount]);

            for (int i = 0; i < materialsCount; i++)
            {
                // Each copy takes the base scan material as it is now, so a scan added while
                // opacity is below 1 starts with the transparent shader and the current alpha.
                _scanMaterials[scanID][i] = Object.Instantiate(_caldedorScanMaterial);
            }
        }

        public Material GetScanMaterial(string scanID, uint materialID)
        {
            if (_scanMaterials.ContainsKey(scanID))
            {
                // materialID indexes a mesh part and must be below the scan's nbMeshParts.
                return _scanMaterials[scanID][materialID];
            }

            return _caldedorScanMaterial;
        }

        public void CreateModelMaterialInstances(Model model)
        {
            string modelID = model.id;

            if (_modelMaterials.ContainsKey(modelID))
            {
                return;
            }

            int materialsCount = model.materials.Count;

            _modelMaterials.Add(modelID, new Material[materialsCount]);

            for (int i = 0; i < materialsCount; i++)
            {
                Caldedor.Data.Material caldedorMaterial = model.materials[i];

                Material material = null;
                Material originalMaterial = null;

                Color color = Color.white;
                Color specularColor = Color.black;
                float opacity = 1;

                // get color data from Caldedor.Material
                if (caldedorMaterial.diffuseColor.hasValue) { color = CaldedorColorToColor(caldedorMaterial.diffuseColor.value); }
                if (caldedorMaterial.specularColor.hasValue) { specularColor = CaldedorColorToColor(caldedorMaterial.specularColor.value); }

                // use appropriate shader depending on transparency
                if (caldedorMaterial.transparency.hasValue && caldedorMaterial.transparency.value != 0) // material has opacity
                {
                    originalMaterial = _caldedorTransparentModelMaterial;
                    opacity = 1 - caldedorMaterial.transparency.value;
                }
                else
                {
                    originalMaterial = _caldedorOpaqueModelMaterial;
                }

                // if scene opacity is max, create material from opaque or transparent shader
                if (_modelOpacity == 1)
                {
                    material = Object.Instantiate(originalMaterial);
                }
                // as soon as scene opacity is lower than max, create material as transparent
                else
                {
                    material = Object.Instantiate(_caldedorTransparentModelMaterial);
                }

                //-- set individual material values --//
                color.a = opacity;
                material.color = color;

                material.SetColor("_SpecularColor", specularColor);

                _modelMaterials[modelID][i] = material;
            }
        }

        public Material GetModelMaterial(string modelID, int materialID)
        {
            if (_modelMaterials.ContainsKey(modelID))
            {
                return _modelMaterials[modelID][materialID];
            }

            return _caldedorScanMaterial;
        }

        public void CreateTagGroupMaterial(CaldedorTagGroup tagGroup)
        {
            // Duplicates are ignored, so the first creation fixes a group's color.
            if (_tagMaterials.ContainsKey(tagGroup.ListID))
            {
                return;
            }

            Material tagMaterial = Object.Instantiate(_caldedorOriginalTagMaterial);

            tagMaterial.color = tagGroup.TagGroupColor;

            _tagMaterials[tagGroup.ListID] = tagMaterial;
        }

        public Material GetTagMaterial(string tagListID)
        {
            // The second test rejects an entry whose material has been destroyed, because a
            // destroyed Unity object converts to false. In that case the shared original is
            // returned.
            if (_tagMaterials.ContainsKey(tagListID) && _tagMaterials[tagListID])
            {
                return _tagMaterials[tagListID];
            }

            return _caldedorOriginalTagMaterial;
        }

        public void AlterScanOpacity(float opacity)
        {
            // Slider values are scaled by 0.05, so 20 gives 1 and 10 gives 0.5. The comparisons
            // below are exact.
            opacity *= 0.05f; //changes 20 to 1

            if (opacity != _scanOpacity)
            {
                // Leaving full opacity: the base and every stored copy switch to the transparent
                // shader and take the new alpha.
                if (_scanOpacity == 1)
                {
                    _caldedorScanMaterial.shader = _transparentScanShader;
                    SetMaterialOpacity(ref _caldedorScanMaterial, opacity);

                    AlterScanMaterials(opacity);
                }
                else if (opacity == 1)
                {
                    // Returning to full opacity: the base goes back to opaque, and each copy's
                    // shader is chosen from its color alpha.
                    _caldedorScanMaterial.shader = _opaqueScanShader;

                    ResetScanMaterials();
                }
                else
                {
                    // Between two partial values only the alpha changes, since the shaders are
                    // already transparent.
                    SetMaterialOpacity(ref _caldedorScanMaterial, opacity);
                    UpdateScanOpacityValues(opacity);
                }

                //-- set new opacity value --//
                _scanOpacity = opacity;
            }
        }

        public void AlterModelOpacity(float opacity)
        {
            opacity *= 0.05f; //changes 20 to 1

            if (opacity != _modelOpacity)
            {
                if (_modelOpacity == 1)
                {
                    AlterModelMaterials(opacity);
                }
                else if (opacity == 1)
                {
                    ResetModelMaterials();
                }
                else
                {
                    UpdateModelOpacityValues(opacity);
                }

                // The transparent base always takes the new value, so models created later at
                // partial opacity start with it.
                SetMaterialOpacity(ref _caldedorTransparentModelMaterial, opacity);

                //-- set new opacity value --//
                _modelOpacity = opacity;
            }
        }

        public void ClearScanMaterials(string scanID)
        { 
            if (!_scanMaterials.ContainsKey(scanID))
            {
                return;
            }

            foreach(Material material in _scanMaterials[scanID])
            {
                // Destroys this scan's copies, so later lookups for the ID fall back to the shared
                // base.
                Destroy(material);
            }

            _scanMaterials.Remove(scanID);
        }

        /// <summary>
        /// Destroys every copy in all three dictionaries but keeps the working bases from Awake.
        /// </summary>
        public void ClearMaterialInstances()
        {
            foreach (KeyValuePair<string, Material[]> pair in _scanMaterials)
            {
                foreach (Material material in pair.Value)
                {
                    Destroy(material);
                }
            }

            _scanMaterials.Clear();

            foreach (KeyValuePair<string, Material[]> pair in _modelMaterials)
            {
                foreach (Material material in pair.Value)
                {
                    Destroy(material);
                }
            }

            _modelMaterials.Clear();

            foreach (KeyValuePair<string, Material> pair in _tagMaterials)
            {
                Destroy(pair.Value);
            }

            _tagMaterials.Clear();
        }

        #endregion Public Methods

        #region Private Methods
        //-- COLOR CONVERSION --//

        private Color CaldedorColorToColor(Caldedor.Data.Color<float> caldedorColor)
        {
            // Alpha is not set and stays 0. CreateModelMaterialInstances overwrites it for the
            // diffuse color.
            return new Color { r = caldedorColor.red, g = caldedorColor.green, b = caldedorColor.blue, };
        }

        //-- MATERIAL HANDLING --//

        private void AlterScanMaterials(float opacity)
        {
            foreach (KeyValuePair<string, Material[]> materialPairs in _scanMaterials)
            {
                for (int i = 0; i < materialPairs.Value.Length; i++)
                {
                    materialPairs.Value[i].shader = _transparentScanShader;
                    SetMaterialOpacity(ref materialPairs.Value[i], opacity);
                }
            }
        }

        private void ResetScanMaterials()
        {
            foreach (KeyValuePair<string, Material[]> materialPairs in _scanMaterials)
            {
                foreach (Material material in materialPairs.Value)
                {
                    // The opacity slider writes _Alpha, not the color alpha, so this test reflects
                    // the material's own color alpha.
                    if (material.color.a == 1)
                    {
                        material.shader = _opaqueScanShader;
                    }
                    else
                    {
                        material.shader = _transparentScanShader;
                    }
                }
            }
        }

        private void UpdateScanOpacityValues(float opacity)
        {
            foreach (KeyValuePair<string, Material[]> materialPairs in _scanMaterials)
            {
                for (int i = 0; i < materialPairs.Value.Length; i++)
                {
                    SetMaterialOpacity(ref materialPairs.Value[i], opacity);
                }
            }
        }

        private void AlterModelMaterials(float opacity)
        {
            foreach (KeyValuePair<string, Material[]> materialPairs in _modelMaterials)
            {
                for (int i = 0; i < materialPairs.Value.Length; i++)
                {
                    materialPairs.Value[i].shader = _transparentModelShader;
                    SetMaterialOpacity(ref materialPairs.Value[i], opacity);
                }
            }
        }

        private void ResetModelMaterials()
        {
            foreach (KeyValuePair<string, Material[]> materialPairs in _modelMaterials)
            {
                foreach (Material material in materialPairs.Value)
                {
                    // A model material with transparency 0.25 has color alpha 0.75, so it keeps
                    // the transparent shader.
                    if (material.color.a == 1)
                    {
                        material.shader = _opaqueModelShader;
                    }
                    else
                    {
                        material.shader = _transparentModelShader;
                    }
                }
            }
        }

        private void UpdateModelOpacityValues(float opacity)
        {
            foreach (KeyValuePair<string, Material[]> materialPairs in _modelMaterials)
            {
                for (int i = 0; i < materialPairs.Value.Length; i++)
                {
                    SetMaterialOpacity(ref materialPairs.Value[i], opacity);
                }
            }
        }

        private void SetMaterialOpacity(ref Material material, float opacity)
        {
            // Opacity goes to the shader's _Alpha property, not to the color alpha.
            material.SetFloat("_Alpha", opacity);
        }
        #endregion

        #region Monobehaviour
        private void Awake()
        {
            // Cloning leaves the serialized assets unchanged when shaders and alpha are altered at
            // run time.
            _caldedorScanMaterial = Object.Instantiate(_caldedorOriginalScanMaterial);
            _caldedorOpaqueModelMaterial = Object.Instantiate(_caldedorOriginalOpaqueModelMaterial);
            _caldedorTransparentModelMaterial = Object.Instantiate(_caldedorOriginalTransparentModelMaterial);
        }
        #endregion
    }
}
