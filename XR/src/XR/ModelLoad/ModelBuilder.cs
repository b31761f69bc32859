/*
 * Turns parsed model data into Unity meshes and materials on the main thread, as many small
 * actions that MainThreadTaskProcessor spreads across frames. BuildModelAsync queues them in a
 * fixed order: a pool of empty meshes, a pool of opaque material copies, one mesh dictionary per
 * model, then per model its object meshes and its materials, and finally colours and textures for
 * every material. BuildMesh and CreateMaterial take entries from the pools through _meshIndex and
 * _materialIndex. The filled dictionaries go into the result, and on cancellation everything
 * created is destroyed before the exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace XR.ModelLoad
{
    internal class ModelBuilder
    {
        /// <summary>
        /// Name given to the plain opaque copy returned with every successful build.
        /// </summary>
        private const string FALLBACK_MATERIAL = "<default_material>";

        /// <summary>
        /// Map file type keys as stored in material records. MaterialDefinition compares against
        /// the alpha and emission keys, and SetMaterials maps these keys to shader texture
        /// properties.
        /// </summary>
        public const string TEX_TYPE_KEY_MAIN_TEXTURE = "Texture";
        public const string TEX_TYPE_KEY_ALPHA = "TextureAlpha";
        public const string TEX_TYPE_KEY_BUMP_NORMAL = "BumpMap";
        public const string TEX_TYPE_KEY_EMISSION = "TextureSpecularExponent";

        /// <summary>
        /// Meshes keyed by model name, then by object name; Clear destroys the meshes but leaves
        /// the entries.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, Mesh>> _detailMeshes = new Dictionary<string, Dictionary<string, Mesh>>(0);
        private readonly Dictionary<string, Material> _detailMaterials = new Dictionary<string, Material>(0);
        private readonly Material _opaqueMaterial;
        private readonly Material _transparentMaterial;
        private readonly bool _recalculateNormals;
        /// <summary>
        /// Pools sized from the detail manager's totals; BuildMesh and CreateMaterial take the next
        /// entry and advance _meshIndex or _materialIndex.
        /// </summary>
        private Mesh[] _meshes;
        private Material[] _materials;
        private int _meshIndex;
        private int _materialIndex;
        /// <summary>
        /// Sum of triangles over meshes built from faces; point clouds add nothing.
        /// </summary>
        private int _trianglesTotal;
        private int _totalMeshInstances;

        public int TrianglesTotal => _trianglesTotal;
        public Action<bool> PointCloudLoaded;

        /*----------------------------------------------------------------------------*/
        public ModelBuilder(Material opaque, Material transparent, bool recalculateNormals = false)
        {
            _opaqueMaterial = opaque;
            _transparentMaterial = transparent;
            _recalculateNormals = recalculateNormals;
            _meshes = null;
            _materials = null;
        }

        /*----------------------------------------------------------------------------*/

        /// <summary>Build meshes and materials as a sequence of small tasks processed on the main thread.</summary>
        public async Task<BuildModelResult> BuildModelAsync(
            IObjectDetailManager objectDetails, bool ignoreSpecular,
            CancellationToken cancelToken, EventHandler<int> progressChangedHandler)
        {
            var tasks = new List<Action>();
            // The allocation and dictionary actions come first because the per-object and
            // per-model actions read the pools and dictionaries they create.
            tasks.Add(() => AllocateMeshes(objectDetails.TotalMeshes));

            tasks.Add(() => AllocateMaterials(objectDetails.TotalMaterials));

            tasks.Add(() => CreateDetailMeshes(objectDetails));

            foreach (string modelName in objectDetails.ModelNames)
            {
                ModelData model = objectDetails.GetModel(modelName);
                for (int objId = 0; objId < model.ObjectCount; objId++)
                {
                    ModelObject modelObject = model.Objects[objId];
                    // modelName and modelObject are fresh for each iteration, so each queued
                    // lambda builds its own object when it runs later.
                    tasks.Add(() => CreateObjectMesh(modelName, modelObject));
                }

                // A model's materials are queued after its meshes. Materials are shared by name
                // across models, so each name is created only for the first model whose objects
                // use it.
                tasks.Add(() => BuildMaterials(objectDetails, modelName));
            }

            // Queued last so every material that BuildMaterials created exists when colours and
            // textures are applied.
            tasks.Add(() => SetMaterials(objectDetails, ignoreSpecular));

            // yield before processing - stops Unity from complaining
            await Task.Yield();

            Progress<int> progress = new Progress<int>();
            progress.ProgressChanged += progressChangedHandler;

            MainThreadTaskProcessor taskProcessor = new MainThreadTaskProcessor(tasks.ToArray());
            // Runs all actions on the current thread, yielding between time slices. It returns
            // normally on cancellation and leaves this method to check the token.
            await taskProcessor.ProcessTasksAsync(progress, cancelToken);

            progress.ProgressChanged -= progressChangedHandler;

            // cancel on main thread
            if (cancelToken.IsCancellationRequested)
            {
                // Destroys whatever meshes and materials were created before the stop; the throw
                // below then reports the cancellation to the caller.
                Clear();
            }

            cancelToken.ThrowIfCancellationRequested();

            // report 100% progress
            progressChangedHandler.Invoke(null, 100);

            // create a plain material
            Material defaultMaterial = new Material(_opaqueMaterial)
            {
                name = FALLBACK_MATERIAL
            };

            return new BuildModelResult(_detailMeshes, _detailMaterials, defaultMaterial, _trianglesTotal);
        }

        /*----------------------------------------------------------------------------*/
        public void Clear()
        {
            // Destroys the pooled meshes and materials, then every mesh and material stored in the
            // dictionaries, which covers transparent copies that never came from the pool. It then
            // resets the triangle count.
            if (_meshes != null)
            {
                for (int i = 0; i < _meshes.Length; i++)
                {
                    UnityEngine.Object.Destroy(_meshes[i]);
                    _meshes[i] = null;
                }
                _meshes = null;
            }

            if (_materials != null)
            {
                for (int i = 0; i < _materials.Length; i++)
                {
                    UnityEngine.Object.Destroy(_materials[i]);
                    _materials[i] = null;
                }
                _materials = null;
            }

            foreach (var details in _detailMeshes)
            {
                foreach (var mesh in details.Value)
                {
                    UnityEngine.Object.Destroy(mesh.Value);
                }
            }

            foreach (var details in _detailMaterials)
            {
                UnityEngine.Object.Destroy(details.Value);
            }

            _trianglesTotal = 0;
        }

        /*----------------------------------------------------------------------------*/
        private void AllocateMeshes(int count)
        {
            // One empty mesh for each expected object; entries that are never used stay until
            // Clear destroys them.
            _meshes = new Mesh[count];
            for (int i = 0; i < count; i++)
            {
                _meshes[i] = new Mesh();
            }

            _meshIndex = 0;
        }

        /*----------------------------------------------------------------------------*/
        private void AllocateMaterials(int count)
        {
            _materials = new Material[count];
            for (int i = 0; i < count; i++)
            {
                // Every pooled material starts as a copy of the opaque template; transparent
                // materials are copied on demand in CreateMaterial instead.
                _materials[i] = new Material(_opaqueMaterial);
            }

            _materialIndex = 0;
        }

        /*----------------------------------------------------------------------------*/
        private void CreateDetailMeshes(IObjectDetailManager detailManager)
        {
            // Must run before any CreateObjectMesh action, which adds into these dictionaries; a
            // repeated model name makes Add throw.
            _detailMeshes.EnsureCapacity(detailManager.TotalModels);
            foreach (string modelName in detailManager.ModelNames)
            {
                _detailMeshes.Add(modelName,
                    new Dictionary<string, Mesh>(detailManager.GetModel(modelName).ObjectCount));
            }
        }

        /*----------------------------------------------------------------------------*/
        private void CreateObjectMesh(string modelName, ModelObject modelObject)
        {
            // Object names must be unique within a model, because Dictionary.Add throws on a
            // repeat and the exception stops the remaining actions. A failed build stores null for
            // the object.
            _detailMeshes[modelName].Add(modelObject.Name, BuildMesh(modelObject));
        }

        /*----------------------------------------------------------------------------*/
        private void SetMaterials(IObjectDetailManager detailManager, bool ignoreSpecular)
        {
            MaterialDefinition materialDef;
            bool hasSmoothness = false;
            foreach (string materialName in detailManager.MaterialNames)
            {
                // Only materials that BuildMaterials created are configured; names that no object
                // uses are skipped.
                if (_detailMaterials.ContainsKey(materialName))
                {
                    materialDef = detailManager.MaterialDefinition(materialName);

                    // set material colour
                    if (_detailMaterials[materialName].HasProperty("_BaseColor"))
                    {
                        _detailMaterials[materialName].SetColor("_BaseColor", materialDef.Diffuse);
                    }
                    else
                    {
                        _detailMaterials[materialName].color = materialDef.Diffuse;
                    }

                    // materialDef.Ambient not used...

                    // smoothness in here
                    if (materialDef.HasShininess)
                    {
                        // Shininess goes to _Shininess when present; otherwise it is written to
                        // whichever of _Glossiness and _Smoothness exist, possibly both.
                        if (_detailMaterials[materialName].HasProperty("_Shininess"))
                        {
                            _detailMaterials[materialName].SetFloat("_Shininess", materialDef.Shininess);
                        }
                        else
                        {
                            bool hasGlossiness = _detailMaterials[materialName].HasProperty("_Glossiness");
                            hasSmoothness = _detailMaterials[materialName].HasProperty("_Smoothness");
                            if (hasGlossiness)
                            {
                                _detailMaterials[materialName].SetFloat("_Glossiness", materialDef.Shininess);
                            }
                            if (hasSmoothness)
                            {
                                _detailMaterials[materialName].SetFloat("_Smoothness", materialDef.Shininess);
                            }
                        }
                    }

                    // Specular goes to _SpecColor, or failing that its grayscale value goes to
                    // _Metallic; ignoreSpecular skips both.
                    if (!ignoreSpecular && materialDef.HasSpecular)
                    {
                        if (_detailMaterials[materialName].HasProperty("_SpecColor"))
                        {
                            _detailMaterials[materialName].SetColor("_SpecColor", materialDef.Specular);
                        }
                        else
                        if (_detailMaterials[materialName].HasProperty("_Metallic"))
                        {
                            _detailMaterials[materialName].SetFloat("_Metallic", materialDef.Specular.grayscale);
                        }
                    }

                    if (materialDef.HasEmissive)
                    {
                        // Whichever of _Emission or _EmissionColor exists gets the emissive
                        // colour, and the _EMISSION keyword is enabled with it.
                        if (_detailMaterials[materialName].HasProperty("_Emission"))
                        {
                            _detailMaterials[materialName].SetColor("_Emission", materialDef.Emissive);
                            _detailMaterials[materialName].EnableKeyword("_EMISSION");
                        }
                        else
                        if (_detailMaterials[materialName].HasProperty("_EmissionColor"))
                        {
                            _detailMaterials[materialName].SetColor("_EmissionColor", materialDef.Emissive);
                            _detailMaterials[materialName].EnableKeyword("_EMISSION");
                        }
                    }

                    if (materialDef.HasMapFiles)
                    {
                        // A main texture resets _Metallic and _Glossiness to 0, overriding values
                        // set from specular and shininess above.
                        if (materialDef.HasMapFileType(TEX_TYPE_KEY_MAIN_TEXTURE))
                        {
                            if (_detailMaterials[materialName].HasProperty("_Metallic"))
                            {
                                _detailMaterials[materialName].SetFloat("_Metallic", 0);
                            }
                            if (_detailMaterials[materialName].HasProperty("_Glossiness"))
                            {
                                _detailMaterials[materialName].SetFloat("_Glossiness", 0);
                            }
                        }

                        // NameValueCollection joins values added under the same key with commas.
                        // The main texture key therefore yields "_MainTex,_BaseMap", and the Split
                        // below tries both properties; every other key has one property.
                        NameValueCollection lookup = new NameValueCollection()
                        {
                            { TEX_TYPE_KEY_MAIN_TEXTURE, "_MainTex" },
                            { TEX_TYPE_KEY_MAIN_TEXTURE, "_BaseMap" },
                            { TEX_TYPE_KEY_BUMP_NORMAL, "_BumpMap" },
                            { "HeightMap", "_ParallaxMap" },
                            { TEX_TYPE_KEY_EMISSION, "_EmissionMap" },
                            { "MetallicMap", "_MetallicGlossMap" },
                            { "OcclusionMap", "_OcclusionMap" },
                            { "DetailTexture", "_DetailAlbedoMap" },
                            { "DetailBump", "_DetailNormalMap" },
                            { "DetailMask", "_DetailMask" }
                        };

                        foreach (string type in lookup.AllKeys)
                        {
                            foreach (string propertyName in lookup[type].Split(','))
                            {
                                // A texture is loaded only when the material has a map of that
                                // type and the shader has the property; each matching property
                                // gets its own Texture2D.
                                if (materialDef.HasMapFileType(type) && _detailMaterials[materialName].HasProperty(propertyName))
                                {
                                    // do we have an alpha map for this material?
                                    bool haveAlphaFile = false;
                                    Texture2D texAlpha = null;
                                    // Only the main texture takes an alpha map, and only when the
                                    // alpha bytes decode as an image.
                                    if (type == TEX_TYPE_KEY_MAIN_TEXTURE && materialDef.HasMapFileType(TEX_TYPE_KEY_ALPHA))
                                    {
                                        texAlpha = new Texture2D(2, 2);
                                        byte[] fileData = materialDef.GetMapFileTypeBytes(TEX_TYPE_KEY_ALPHA);
                                        haveAlphaFile = texAlpha.LoadImage(fileData);
                                    }

                                    // The 2 by 2 size is a placeholder; LoadImage replaces it with
                                    // the size of the decoded image.
                                    Texture2D tex = new Texture2D(2, 2);
                                    byte[] bytes = materialDef.GetMapFileTypeBytes(type);
                                    bool loaded = tex.LoadImage(bytes);

                                    // if there is an alpha map, copy its intensity values into the alpha channel
                                    if (haveAlphaFile)
                                    {
                                        Color[] colors = tex.GetPixels();
                                        Color[] alphaColors = texAlpha.GetPixels();
                                        // Pixel counts must match; two 512 by 512 images give
                                        // 262144 each. The red channel of the alpha image becomes
                                        // each pixel's alpha, and Apply(true) uploads the result
                                        // and rebuilds the mipmaps.
                                        if (alphaColors.Length == colors.Length)
                                        {
                                            for (int i = 0; i < colors.Length; i++)
                                            {
                                                colors[i].a = alphaColors[i].r;
                                            }
                                            tex.SetPixels(colors);
                                            tex.Apply(true);
                                        }
                                        else
                                        {
                                            Debug.LogWarning("Albedo Texture and Alpha Texture are different dimensions - ignoring alpha");
                                        }
                                    }

                                    // A texture that fails to decode is not assigned, so the
                                    // property keeps its current value.
                                    if (loaded)
                                    {
                                        _detailMaterials[materialName].SetTexture(propertyName, tex);

                                        // bump map
                                        if (type == TEX_TYPE_KEY_BUMP_NORMAL)
                                        {
                                            // The bump texture also needs the _NORMALMAP keyword
                                            // enabled.
                                            _detailMaterials[materialName].EnableKeyword("_NORMALMAP");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /*----------------------------------------------------------------------------*/
        private void BuildMaterials(IObjectDetailManager detailManager, string objectName)
        {
            // A null or unknown model name adds nothing.
            if (objectName == null)
            {
                return;
            }

            if (!detailManager.HasModel(objectName))
            {
                return;
            }

            foreach (ModelObject modelObject in detailManager.GetModel(objectName).Objects)
            {
                // An object counts as a point cloud when it has vertices but no faces. Objects
                // with neither, or with no material name, get no material.
                bool hasPointCloud = !modelObject.HasFaces && modelObject.VertexArray.Length != 0;

                // skip objects with neither faces nor points
                if (!modelObject.HasFaces && !hasPointCloud)
                {
                    continue;
                }

                string materialName = modelObject.Material;
                if (string.IsNullOrEmpty(materialName))
                {
                    continue;
                }

                // The first use of a name creates the material; later objects with the same name
                // share it.
                if (!_detailMaterials.ContainsKey(materialName))
                {
                    _detailMaterials.Add(materialName, CreateMaterial(detailManager, materialName));
                }
            }
        }

        /*----------------------------------------------------------------------------*/
        private Material CreateMaterial(IObjectDetailManager detailManager, string name)
        {
            // When the pool is used up the entry is null, so with TotalMaterials 2 a third
            // distinct opaque name gets null. This check runs before the alpha test, so it applies
            // to transparent materials too.
            if (_materialIndex >= _materials.Length)
            {
                return null;
            }

            Material result;
            // Materials with alpha get a fresh copy of the transparent template and leave the pool
            // index unchanged.
            if (detailManager.MaterialDefinition(name).HasAlpha)
            {
                result = new Material(_transparentMaterial);
            }
            else
            {
                result = _materials[_materialIndex++];
            }

            result.name = name;
            return result;
        }

        /*----------------------------------------------------------------------------*/
        private Mesh BuildMesh(ModelObject modelObject)
        {
            try
            {
                // The pool index advances even if a later step throws. Any failure, an exhausted
                // pool included, makes this method return null.
                Mesh mesh = _meshes[_meshIndex++];

                mesh.name = modelObject.Name;
                if (modelObject.HasFaces)
                {
                    // Unity meshes default to 16-bit indices, which reach only 65535, so larger
                    // objects switch to 32-bit indices.
                    if (modelObject.VertexCount > 65535)
                    {
                        mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    }

                    mesh.SetVertices(modelObject.VertexArray);
                    mesh.SetNormals(modelObject.NormalsArray);
                    if (modelObject.TextureArray != null && modelObject.TextureArray.Length != 0)
                    {
                        mesh.SetUVs(0, modelObject.TextureArray);
                    }

                    mesh.SetTriangles(modelObject.FaceArray, 0);      // note: for UWP using SetTriangles on worker thread can cause device loss after a minute or 2

                    // Recalculated normals replace the ones set from the file above.
                    if (_recalculateNormals)
                    {
                        mesh.RecalculateNormals();
                    }

                    mesh.RecalculateBounds();

                    // FaceArray holds three indices per triangle, so 36 entries add 12.
                    _trianglesTotal += (modelObject.FaceArray.Length / 3);
                }
                else if (modelObject.VertexArray.Length != 0)
                {
                    // Point clouds get one index per vertex, drawn with Points topology, and the
                    // same 32-bit switch applies above 65535 points.
                    if (modelObject.VertexArray.Length > 65535)
                    {
                        mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    }

                    mesh.vertices = modelObject.VertexArray;

                    int[] indices = new int[modelObject.VertexArray.Length];
                    for (int i = 0; i < indices.Length; i++)
                    {
                        indices[i] = i;
                    }

                    // Vertex colours are applied only when there is exactly one per vertex.
                    if (modelObject.VertexColourArray != null && modelObject.VertexColourArray.Length == modelObject.VertexArray.Length)
                    {
                        mesh.colors32 = modelObject.VertexColourArray;
                    }

                    mesh.SetIndices(indices, MeshTopology.Points, 0);
                    mesh.RecalculateBounds();
                }

                return mesh;
            }
            catch
            {
            }

            return null;
        }
    }
}
