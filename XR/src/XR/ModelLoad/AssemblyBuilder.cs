using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace XR.ModelLoad
{
    /// <summary>Builds model structure apart from object geometry</summary>
    internal class AssemblyBuilder
    {
        private readonly ShadowCastingMode _castShadows;
        private readonly bool _receiveShadows;
        private readonly LightProbeUsage _useLightProbes;
        private readonly ReflectionProbeUsage _useReflectionProbes;
        private readonly bool _useLODGroups;
        private readonly int _modelLayer;
        private readonly Material _pointCloudMaterial;
        private readonly Action<bool> _pointCloudLoadedListener;
        private GameObject[] _instanceNodes;
        private int _instanceIndex;
        private int _trianglesInstanced;
        private int _totalMeshInstances, _totalNodes;
        private float _unitScale;
        private float _diameter;
        private Transform _modelContainerTransform;
        private readonly Dictionary<string, List<Transform>> _objectTransforms = new Dictionary<string, List<Transform>>();
        private readonly Dictionary<GameObject, float> _nodeScales = new Dictionary<GameObject, float>();
        private NodeBounds _nodeBounds = new NodeBounds();
        private bool _pointCloudLoaded;

        /// <summary>Constructor to create an instance of an AssemblyBuilder</summary>
        /// <param name="container">Transform to set as parent of model assembly</param>
        /// <param name="modelLayer">Unity layer to set model assembly</param>
        /// <param name="pointCloud">Instance of a point cloud material to use</param>
        /// <param name="pointCloudLoaded">
        /// Action to call when point cloud state change is detected
        /// </param>
        /// <param name="useLODGroups">Flag to include additional structures for LOD to work</param>
        /// <param name="castShadows">Shadow casting mode to apply to models</param>
        /// <param name="receiveShadows">Flag to indicate model should receive shadows</param>
        /// <param name="useLightProbes">Flag to indicate models should use light probes</param>
        /// <param name="useReflectionProbes">Flag to indicate model should use reflection probes</param>
        public AssemblyBuilder(
            Transform container,
            int modelLayer,
            Material pointCloud,
            Action<bool> pointCloudLoaded,
            bool useLODGroups,
            ShadowCastingMode castShadows,
            bool receiveShadows,
            LightProbeUsage useLightProbes,
            ReflectionProbeUsage useReflectionProbes)
        {
            _modelContainerTransform = container;
            _modelLayer = modelLayer;
            _pointCloudMaterial = pointCloud;
            _pointCloudLoadedListener = pointCloudLoaded;
            _useLODGroups = useLODGroups;
            _castShadows = castShadows;
            _receiveShadows = receiveShadows;
            _useLightProbes = useLightProbes;
            _useReflectionProbes = useReflectionProbes;
        }

        /// <summary>Build model assembly asynchronously</summary>
        /// <param name="details">Interface to model details</param>
        /// <param name="assembly">Interface for assembly</param>
        /// <param name="modelObjects">Meshes and materials built for the model</param>
        /// <param name="cancelToken">Token to cancel async operation</param>
        /// <param name="progressChangedHandler">Handler to receive progress changes</param>
        /// <returns>Creation result, check for success before using results</returns>
        public async Task<BuildAssemblyResult> BuildAssemblyAsync(
            IObjectDetailManager details,
            IAssemblyDefinitionInternal assembly,
            IModelObjects modelObjects,
            CancellationToken cancelToken,
            EventHandler<int> progressChangedHandler)
        {
            List<Action> tasks = new List<Action>
            {
                () => { AllocateInstances(assembly.InstanceCount); },
                () =>
                {
                    if (!BuildAssembly(details, assembly, out string error))
                    {
                        throw new Exception(error);
                    }
                }
            };

            // populate each object while it's being constructed
            foreach (string modelName in details.ModelNames)
            {
                tasks.Add(() =>
                {
                    if (!PopulateObject(details, modelObjects, modelName, out string error))
                    {
                        throw new Exception(error);
                    }
                });
            }

            // then now-constructed assembly can be populated and scaled
            tasks.Add(() =>
            {
                if (!PopulateAndScaleRoot(assembly.Units, out string error))
                {
                    throw new Exception(error);
                }
            });

            Progress<int> progress = new Progress<int>();
            progress.ProgressChanged += progressChangedHandler;

            MainThreadTaskProcessor mainThreadTaskProcessor =
                new MainThreadTaskProcessor(tasks.ToArray());
            await mainThreadTaskProcessor.ProcessTasksAsync(progress, cancelToken);

            progress.ProgressChanged -= progressChangedHandler;

            if (cancelToken.IsCancellationRequested)
            {
                // clear any created structure from thread
                Clear();
            }

            cancelToken.ThrowIfCancellationRequested();

            // trigger our own progress changed event
            progressChangedHandler.Invoke(null, 100);

            // return result to caller (location of model assembly)
            return new BuildAssemblyResult(
                _modelContainerTransform, _nodeBounds, _trianglesInstanced, _unitScale, _diameter);
        }

        /// <summary>Render (show) the constructed model assembly asynchronously</summary>
        /// <param name="cancelToken">Token to cancel async operation</param>
        /// <param name="progressChangedHandler">Handler to receive progress changes</param>
        /// <returns>Creation result, check for success before using results</returns>
        public async Task RenderAssemblyAsync(
            CancellationToken cancelToken,
            EventHandler<int> progressChangedHandler)
        {
            List<Action> tasks = new List<Action>();

            foreach (Transform transform in GetAllMeshTransforms())
            {
                Transform tempMesh = transform;
                tasks.Add(() => { ShowMesh(tempMesh); });
            }

            Progress<int> progress = new Progress<int>();
            progress.ProgressChanged += progressChangedHandler;

            MainThreadTaskProcessor mainThreadTaskProcessor =
                new MainThreadTaskProcessor(tasks.ToArray());
            await mainThreadTaskProcessor.ProcessTasksAsync(progress, cancelToken);

            progress.ProgressChanged -= progressChangedHandler;

            if (cancelToken.IsCancellationRequested)
            {
                // clear any created structure from thread
                Clear();
            }

            cancelToken.ThrowIfCancellationRequested();

            // trigger our own progress changed event
            progressChangedHandler.Invoke(null, 100);
        }

        /// <summary>Destroy any constructed model assembly nodes</summary>
        public void Clear()
        {
            if (_instanceNodes != null && _instanceNodes.Length > 0)
            {
                for (int i = _instanceNodes.Length - 1; i >= 0; --i)
                {
                    if (_instanceNodes[i] != null)
                    {
                        UnityEngine.Object.Destroy(_instanceNodes[i]);
                    }
                }
            }

            // if model assembly has already been reflected to parent, clear that too
            if (_modelContainerTransform != null && _modelContainerTransform.childCount > 0)
            {
                // destroy first child of parent - where we add the model assembly root
                UnityEngine.Object.Destroy(_modelContainerTransform.GetChild(0).gameObject);
            }

            // stop point cloud from rendering
            PointCloudLoadedStateChanged(false);

            // reset any count that's been accumulating
            _trianglesInstanced = 0;
        }

        /// <summary>Iterator returning all node mesh transforms</summary>
        /// <returns>A new enumerator each time this iterator is called</returns>
        private IEnumerable<Transform> GetAllMeshTransforms()
        {
            foreach (List<Transform> transformList in _objectTransforms.Values)
            {
                foreach (Transform nodeTransform in transformList)
                {
                    foreach (Transform meshTransform in nodeTransform.transform)
                    {
                        yield return meshTransform;
                    }
                }
            }
        }

        /// <summary>Show mesh (colliders and renderers)</summary>
        /// <param name="mesh">Transform representing a loaded mesh</param>
        private void ShowMesh(Transform mesh)
        {
            // show each mesh instantiation
            MeshFilter meshFilter = mesh.GetComponent<MeshFilter>();
            MeshRenderer renderer = mesh.GetComponent<MeshRenderer>();
            MeshCollider collider = mesh.GetComponent<MeshCollider>();

            // if collider isn't required and there's nothing to render just skip this
            bool proceduralPoints = false;
            if (meshFilter != null && meshFilter.mesh.GetTopology(0) == MeshTopology.Points)
            {
                // if points, might have to use procedural mesh
                proceduralPoints = true;
            }

            if (collider == null && renderer == null && !proceduralPoints)
            {
                return;
            }

            // show collider
            if (collider != null)
            {
                collider.enabled = true;
            }

            // show mesh
            if (renderer != null)
            {
                renderer.enabled = true;
            }

            // show gameObject
            mesh.gameObject.SetActive(true);
        }

        /// <summary>Allocate single instances of assembly nodes</summary>
        /// <param name="count">Number of node instances to create</param>
        private void AllocateInstances(int count)
        {
            _instanceNodes = new GameObject[count];
            for (int i = 0; i < count; i++)
            {
                _instanceNodes[i] = new GameObject("instance_" + (i + 1));
            }
            _instanceIndex = 0;
            _totalMeshInstances = 0;
            _totalNodes = 0;
        }

        /// <summary>
        /// Build assembly - constructs parent/child relationships of model instances
        /// </summary>
        /// <param name="detailManager">Object to provide model details</param>
        /// <param name="assembly">Interface to assembly definition</param>
        /// <param name="error">A string describing the cause of any error</param>
        /// <returns>true if successful, false if an error occurs</returns>
        private bool BuildAssembly(
            IObjectDetailManager detailManager,
            IAssemblyDefinitionInternal assembly,
            out string error)
        {
            try
            {
                error = string.Empty;
                GameObject root = _instanceNodes[_instanceIndex++];
                root.name = assembly.RootName;
                root.transform.SetParent(_modelContainerTransform, false);
                CreateStructure(root.transform, assembly.RootName, detailManager, assembly);
            }
            catch (Exception ex)
            {
                Debug.Log("Error building assembly: " + ex.Message + "\n" + ex.StackTrace);
                error = "Failed to build assembly - " + ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>Populate object on current thread</summary>
        /// <param name="detailManager">Object to provide model details</param>
        /// <param name="buildData">Object to provide build components</param>
        /// <param name="name">Name of model to populate</param>
        /// <param name="error">A string describing the cause of any error</param>
        /// <returns>true if successful, false if an error occurs</returns>
        private bool PopulateObject(
            IObjectDetailManager detailManager, IModelObjects buildData, string name, out string error)
        {
            try
            {
                if (_objectTransforms.ContainsKey(name))
                {
                    foreach (Transform transform in _objectTransforms[name])
                    {
                        if (transform != null && transform.gameObject != null)
                        {
                            PopulateNode(detailManager, buildData, transform.gameObject, name);
                        }
                        else
                        {
                            Debug.LogWarning(
                                "Invalid node [" + transform?.name + "] for object: " + name);
                        }
                    }
                }
                // if named object doesn't exist then check if only one object exists
                else if (_objectTransforms.Count == 1)
                {
                    foreach (List<Transform> transforms in _objectTransforms.Values)
                    {
                        foreach (Transform transform in transforms)
                        {
                            if (transform != null && transform.gameObject != null)
                            {
                                PopulateNode(
                                    detailManager,
                                    buildData,
                                    transform.gameObject,
                                    name);
                            }
                            else
                            {
                                Debug.LogWarning(
                                    "Invalid node [" + transform.name + "] for object: " + name);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = "Failed to populate object " + name + ":\n " + ex.Message + "\n " + ex.StackTrace;
                return false;
            }
            error = string.Empty;
            return true;
        }

        /// <summary>Returns all meshes for object, if it's been defined</summary>
        /// <param name="name">Name of object to search for meshes</param>
        /// <returns>Iterator for transforms under named object</returns>
        public IEnumerable<Transform> GetMeshTransforms(string name)
        {
            if (_objectTransforms.ContainsKey(name))
            {
                foreach (Transform nodeTransform in _objectTransforms[name])
                {
                    foreach (Transform meshTransform in nodeTransform.transform)
                    {
                        yield return meshTransform;
                    }
                }
            }
        }

        /// <summary>Calculate bounds and build info for object</summary>
        /// <param name="units">Model units used to calculate scale</param>
        /// <param name="error">A string describing the cause of any error</param>
        /// <returns>true if successful, false if an error occurs</returns>
        private bool PopulateAndScaleRoot(float units, out string error)
        {
            Bounds rendererBounds, meshBounds;

            Transform[] nodes = DepthFirstOrder(_modelContainerTransform.GetChild(0));
            int nodesTotal = nodes.Length;
            for (int i = 0; i < nodesTotal; i++)
            {
                if (nodes[i].childCount > 0 && !_nodeBounds.HasBounds(nodes[i].gameObject))
                {
                    bool initBounds = true;
                    rendererBounds = new Bounds();
                    meshBounds = new Bounds();
                    foreach (Transform child in nodes[i])
                    {
                        GameObject childNode = child.gameObject;
                        Bounds childRendererBounds, childMeshBounds;
                        if (childNode.GetComponent<Renderer>() != null)
                        {
                            childRendererBounds = childNode.GetComponent<Renderer>().bounds;
                            if (childNode.GetComponent<MeshFilter>() != null)
                            {
                                childMeshBounds =
                                    childNode.GetComponent<MeshFilter>().mesh.bounds;
                            }
                            else
                            {
                                childMeshBounds = new Bounds();

                                // normal for point clouds
                                Debug.LogWarning(
                                    "ModelBuilder.PopulateAndScaleRoot: missing Mesh component "
                                    + "on instance [" + childNode.name + "]");
                            }
                        }
                        else
                        {
                            if (_nodeBounds.TryGetBounds(childNode, out BoundsData data))
                            {
                                childRendererBounds = data.rendererBounds;
                                childMeshBounds = data.meshBounds;
                            }
                            else
                            {
                                childRendererBounds = new Bounds();
                                childMeshBounds = new Bounds();
                            }
                        }

                        childMeshBounds.center = child.localRotation * childMeshBounds.center +
                                                 child.localPosition;
                        if (child.localRotation == Quaternion.identity)
                        {
                            childMeshBounds.size =
                                childMeshBounds.size * child.localScale.x; // child node scale
                        }
                        else
                        {
                            childMeshBounds.size =
                                Vector3Abs(child.localRotation * childMeshBounds.size) *
                                child.localScale.x; // child node scale
                        }

                        if (childRendererBounds.extents != Vector3.zero)
                        {
                            if (initBounds)
                            {
                                rendererBounds.center = childRendererBounds.center;
                                rendererBounds.size = childRendererBounds.size;
                                meshBounds.center = childMeshBounds.center;
                                meshBounds.size = childMeshBounds.size;

                                initBounds = false;
                            }
                            else
                            {
                                rendererBounds.Encapsulate(childRendererBounds);
                                meshBounds.Encapsulate(childMeshBounds);
                            }
                        }
                    }

                    if (!_nodeScales.TryGetValue(nodes[i].gameObject, out float scale))
                    {
                        scale = 1f;
                    }

                    _nodeBounds.Add(
                        nodes[i].gameObject,
                        new BoundsData(meshBounds, rendererBounds, scale,
                                       (rendererBounds.center - nodes[i].localPosition) / scale,
                                       false));
                }
            }

            // get root and fall back on meshBounds
            GameObject root = _modelContainerTransform.GetChild(0).gameObject;
            if (_nodeBounds.TryGetBounds(root, out BoundsData rootFullData))
            {
                float rootDistance =
                    Vector3.Distance(
                                rootFullData.rendererBounds.min, rootFullData.rendererBounds.max);
                if (rootDistance == 0.0f)
                {
                    error = "No geometry was found for " + root.name;
                    return false;
                }

                _diameter = rootDistance;

                // move vertices to origin
                root.transform.localPosition = -rootFullData.rendererBounds.center;
            }

            _unitScale = units / 1000f; // assume in mm, convert to m
            error = string.Empty;
            return true;
        }

        /// <summary>Reveal constructed, populated and scaled model assembly for rendering</summary>
        public void ShowMesh()
        {
            while (--_instanceIndex > 0)
            {
                foreach (Transform transform in _instanceNodes[_instanceIndex].transform)
                {
                    if (!transform.gameObject.activeInHierarchy)
                    {
                        transform.gameObject.SetActive(true);
                    }
                }
            }
        }

        /// <summary>Setup instances of each node, required when moving to unity thread</summary>
        /// <param name="node">Node being created / setup</param>
        /// <param name="objectName">Model or instance name for node</param>
        /// <param name="detailManager">Interface for model details</param>
        /// <param name="assembly">Interface for assembly</param>
        private void CreateStructure(
            Transform node,
            string objectName,
            IObjectDetailManager detailManager,
            IAssemblyDefinitionInternal assembly)
        {
            if (objectName != null)
            {
                if (!_objectTransforms.ContainsKey(objectName))
                {
                    _objectTransforms.Add(objectName, new List<Transform>());
                }
                _objectTransforms[objectName].Add(node);
            }

            if (assembly.HasChildren(objectName))
            {
                foreach (string instance in assembly.GetInstances(objectName))
                {
                    InstanceDefinition instanceDef = assembly.GetInstance(instance);
                    string instanceObject = instanceDef.ObjectName;
                    if (instanceObject != null &&
                        (detailManager.HasModel(instanceObject) ||
                         assembly.HasChildren(instanceObject)))
                    {
                        GameObject childObject = _instanceNodes[_instanceIndex++];
                        childObject.name = instance;
                        Transform childTransform = childObject.transform;
                        childTransform.SetParent(node);
                        childTransform.localScale = instanceDef.Scale;
                        childTransform.localPosition = instanceDef.Position;
                        childTransform.localRotation = instanceDef.Rotation;

                        // create structure for instance
                        CreateStructure(
                            childTransform, instanceObject, detailManager, assembly);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(_instanceNodes[_instanceIndex++]);
                    }
                }
                _nodeScales.Add(node.gameObject, node.lossyScale.x);
            }
        }

        /// <summary>
        /// Add mesh objects to node - we create it and all associated components
        /// </summary>
        /// <param name="detailManager">Interface for model details</param>
        /// <param name="buildData">Info needed to build objects</param>
        /// <param name="node">Object node being constructed</param>
        /// <param name="objectName">Object name</param>
        private void PopulateNode(
            IObjectDetailManager detailManager,
            IModelObjects buildData,
            GameObject node,
            string objectName)
        {
            Vector3 center = _modelContainerTransform.position;
            if (objectName != null && detailManager.HasModel(objectName))
            {
                // iterate over defined objects
                Bounds meshBounds = new Bounds(), rendererBounds = new Bounds();
                foreach (ModelObject objectDetail in detailManager.GetModel(objectName).Objects)
                {
                    // geometry must have faces (trangles or quads) for rendering
                    bool isProceduralCloud = !objectDetail.HasFaces &&
                                             objectDetail.VertexArray.Length > 0;

                    // point clouds - use procedural mesh?
                    if (objectDetail.HasFaces || isProceduralCloud)
                    {
                        if (objectDetail.HasFaces)
                        {
                            // divide by three, vertex indexes are per face indexes not per vertex
                            _trianglesInstanced += (objectDetail.FaceArray.Length / 3);
                        }

                        Mesh mesh = buildData.GetMesh(objectName, objectDetail.Name);
                        Material material = isProceduralCloud
                                                ? _pointCloudMaterial
                                                : buildData.GetMaterial(objectDetail.Material);

                        // mesh created with data in "registered" space
                        // e.g. origin is based on origin of supplied file, not model root
                        // so we have to adjust for that in transform localPosition
                        // this keeps meshes aligned to world space
                        MeshRenderer renderer =
                            CreateMeshObject(objectDetail.Name, node.transform, mesh, material);

                        // encapsulate this mesh in the total node bounds
                        if (mesh.bounds.size != Vector3.zero || isProceduralCloud)
                        {
                            if (meshBounds.size == Vector3.zero)
                            {
                                meshBounds = new Bounds(mesh.bounds.center, mesh.bounds.size);
                            }
                            else
                            {
                                meshBounds.Encapsulate(mesh.bounds);
                            }
                        }

                        // encapsulate the negative probe offset bounds in the node bounds
                        Bounds probeOffsetBounds =
                            new Bounds(
                                renderer.bounds.center - center, renderer.bounds.size);
                        if (probeOffsetBounds.size != Vector3.zero || isProceduralCloud)
                        {
                            if (rendererBounds.size == Vector3.zero)
                            {
                                rendererBounds = probeOffsetBounds;
                            }
                            else
                            {
                                rendererBounds.Encapsulate(probeOffsetBounds);
                            }
                        }

                        // if required, notify point cloud has loaded
                        if (isProceduralCloud && !_pointCloudLoaded)
                        {
                            PointCloudLoadedStateChanged(true);
                        }

                        // use x-scale until we can figure out what to do with per-axis scaling
                        float scale = renderer.transform.lossyScale.x;
                        _nodeBounds.Add(
                            renderer.gameObject,
                            new BoundsData(mesh.bounds, probeOffsetBounds, scale,
                                           (probeOffsetBounds.center -
                                            renderer.transform.localPosition) / scale, true));
                    }
                }

                // use x-scale until we can figure out what to do with per-axis scaling
                float nodeScale = node.transform.lossyScale.x;
                _nodeBounds.Add(node, new BoundsData(meshBounds, rendererBounds, nodeScale,
                                                     (rendererBounds.center -
                                                      node.transform.localPosition) / nodeScale,
                                                     false));
                _totalNodes++;
            }
        }

        /// <summary>Create a mesh object from supplied mesh</summary>
        /// <param name="name">Name of model mesh</param>
        /// <param name="parent">Parent transform for mesh (model container)</param>
        /// <param name="mesh">Mesh to draw</param>
        /// <param name="material">Material to use for rendering mesh</param>
        private MeshRenderer CreateMeshObject(
            string name, Transform parent, Mesh mesh, Material material)
        {
            // don't activate until we've finished constructing
            GameObject meshObject = new GameObject("MESH_" + name) { layer = _modelLayer };
            meshObject.SetActive(false);

            meshObject.transform.SetParent(parent);
            meshObject.transform.localPosition = Vector3.zero;
            meshObject.transform.localScale = Vector3.one;
            meshObject.transform.localRotation = Quaternion.identity;

            MeshFilter meshFilter = meshObject.AddComponent<MeshFilter>();
            meshFilter.sharedMesh = mesh;
            if (mesh.GetTopology(0) == MeshTopology.Triangles)
            {
                // only create a collider for triangle mesh
                MeshCollider meshCollider = meshObject.AddComponent<MeshCollider>();
                meshCollider.enabled = false;
                meshCollider.sharedMesh = mesh;
            }

            // disable renderer when we create or position will shift later
            MeshRenderer returnValue = meshObject.AddComponent<MeshRenderer>();
            returnValue.enabled = false;
            returnValue.shadowCastingMode = _castShadows;
            returnValue.receiveShadows = _receiveShadows;
            returnValue.lightProbeUsage = _useLightProbes;
            returnValue.reflectionProbeUsage = _useReflectionProbes;
            returnValue.sharedMaterial = material;

            _totalMeshInstances++;
            return returnValue;
        }

        /// <summary>Returns list of transforms ordered by depth first</summary>
        /// <param name="transform">Root of transforms</param>
        /// <returns>Iterator of transforms in depth first order</returns>
        private Transform[] DepthFirstOrder(Transform transform)
        {
            List<Transform> returnValue = new List<Transform>();

            // using LIFO - last in, first out
            Stack<Transform> transforms = new Stack<Transform>();
            Stack<Transform> visited = new Stack<Transform>();
            transforms.Push(transform);

            // parse all the transforms (preserve order)
            while (transforms.Count > 0)
            {
                Transform transformOut = transforms.Peek();

                // do children - they come out first
                if (transformOut.childCount > 0)
                {
                    // first time we've seen this item, push all children onto stack
                    if (visited.Count == 0 || visited.Peek() != transformOut)
                    {
                        visited.Push(transformOut);
                        for (int i = transformOut.childCount - 1; i >= 0; --i)
                        {
                            transforms.Push(transformOut.GetChild(i));
                        }
                        continue;
                    }

                    // second item visted, so remove from visted stack
                    visited.Pop();
                }

                returnValue.Add(transformOut);
                transforms.Pop();
            }

            return returnValue.ToArray();
        }

        /// <summary>Send point cloud loaded state to any listener</summary>
        /// <param name="pointCloudLoaded">true if point cloud is now loaded</param>
        private void PointCloudLoadedStateChanged(bool pointCloudLoaded)
        {
            _pointCloudLoaded = pointCloudLoaded;
            _pointCloudLoadedListener?.Invoke(_pointCloudLoaded);
        }

        /// <summary>Convert all vector components to positive components</summary>
        /// <param name="value">Vector to convert</param>
        /// <returns>Vector with all positive components</returns>
        private Vector3 Vector3Abs(Vector3 value)
        {
            return new Vector3(
                value.x < 0.0f ? -value.x : value.x,
                value.y < 0.0f ? -value.y : value.y,
                value.z < 0.0f ? -value.z : value.z);
        }
    }
}
