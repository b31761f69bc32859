/*
 * Turns Caldedor mesh parts into Unity mesh data on background threads and applies the results on
 * the Unity thread. Callers register nodes with AddCaldedorNodeEntry, call StartProcessing, submit
 * parts with AddForProcessing and mark nodes active or inactive with NodeVisibilityChanged. Worker
 * threads take pending parts keyed by (mesh ID, part ID) and drop parts whose node is inactive.
 * They convert the rest into ProcessedMeshPart arrays and push them onto a concurrent queue. A
 * coroutine drains that queue each frame within a time budget and hands each result to a
 * MeshPartHandler. A part submitted again while a worker still has it is moved to a priority queue
 * and picked up once the earlier run finishes.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using Caldedor.Data;
using Caldedor.Viewer.Scene;

using Solrelia.Minimap;

using UnityEngine;

using Debug = UnityEngine.Debug;

namespace DalriRa
{
    public partial class MeshPartProcessor : MonoBehaviour
    {
        /// <summary>
        /// Creates material instances when a node becomes visible and clears scan materials when
        /// one is hidden.
        /// </summary>
        [SerializeField] private CaldedorMaterialManager _caldedorMaterialManager = null;

        // Divider for the RGB values that come from Caldedor data
        private const float COLOUR_DIVISION_VALUE = 255f;
        // Divider for the intensity values that come from Caldedor data
        private const float INTENSITY_DIVISION_VALUE = 65535f;

        //List of active CaldedorNodes
        private List<string> _activeCaldedorNodes = new List<string>();

        //Dictionaries used to store relevant CaldedorNode data
        private Dictionary<string, MeshPartHandler[]> _meshPartDictionary = new Dictionary<string, MeshPartHandler[]>();
        private Dictionary<string, ICaldedorNode> _caldedorNodeDictionary = new Dictionary<string, ICaldedorNode>();

        //Controls how many active threads there are to process MeshParts
        private int _threadCountModifier = 2;

        //One through 20 milliseconds
        private int _threadSleepTime = 5;

        //Keeps track of all the Threads
        private List<Thread> _processingThreads = new List<Thread>();


        //Used to process mesh parts
        private bool _processing = false;

        //Lock for the queues
        private object _toProcessLock = new object();

        /// <summary>
        /// Keys whose part was resubmitted while still being processed wait here and are served
        /// before the main queue.
        /// </summary>
        private Queue<Tuple<string, uint>> _priorityQueue = new Queue<Tuple<string, uint>>(); // Priority Mesh part queue (obj is made up of Name and ID to create a unique ID for queue)
        /// <summary>
        /// Mirrors _priorityQueue's contents so the main-queue pass can tell a key is already
        /// waiting there.
        /// </summary>
        private List<Tuple<string, uint>> _priorityQueueMeshParts = new List<Tuple<string, uint>>();
        /// <summary>
        /// Each key is enqueued at most once while pending; the dictionary below holds its latest
        /// MeshPart data.
        /// </summary>
        private Queue<Tuple<string, uint>> _toProcessQueue = new Queue<Tuple<string, uint>>(); // Mesh part queue
        private Dictionary<Tuple<string, uint>, MeshPart> _toProcessDictionary = new Dictionary<Tuple<string, uint>, MeshPart>();



        //Currently processed MeshParts
        private object _processingLock = new object();
        /// <summary>
        /// Keys a worker is currently converting. A key in this list is never taken by a second
        /// worker at the same time.
        /// </summary>
        private List<Tuple<string, uint>> _processingMeshParts = new List<Tuple<string, uint>>();

        //Concurrent queue for dequeueing to Unity thread
        private ConcurrentQueue<Tuple<string, uint, ProcessedMeshPart>> _concurrentUpdateQueue = new ConcurrentQueue<Tuple<string, uint, ProcessedMeshPart>>();

        //Timer used for pushing info to the main Thead
        private Stopwatch _timer = new Stopwatch();
        // Time in MS to push to the main thread
        private int _thresholdMS = 11;

        /// <summary>
        /// Plain arrays built off the main thread, ready for the Mesh setters in MeshPartHandler.
        /// </summary>
        public struct ProcessedMeshPart
        {
            public Vector3[] Vertices;
            public Vector3[] Normals;
            public Color[] Colours;
            public int[] Indices;

            public UnityEngine.MeshTopology MeshTopology;

            /// <summary>
            /// True when the source vertices carry no normals, so Unity computes them instead.
            /// </summary>
            public bool RecalculateNormals;
            /// <summary>
            /// Set only for scan nodes; models carry no vertex colours.
            /// </summary>
            public bool HasColours;

            //Caldedor Data
            public uint ColourID;
            public Color UniqueColour;
            public int LOD;
            public int MaterialIndex;
        }

        #region Public methods
        public void AddCaldedorNodeEntry(ICaldedorNode caldedorNode)
        {
            // Both dictionaries share the node ID as key. Dictionary.Add throws if the ID is
            // already registered.
            _caldedorNodeDictionary.Add(caldedorNode.GetCaldedorNodeID(), caldedorNode);
            _meshPartDictionary.Add(caldedorNode.GetCaldedorNodeID(), new MeshPartHandler[(int)caldedorNode.GetCaldedorMeshPartCount()]);
        }

        public void SetThreadCountModifier(int threadCountModifier)
        {
            _threadCountModifier = threadCountModifier;
        }

        public void StartProcessing()
        {
            // StartCoroutine runs the coroutine up to its first yield right away, which sets
            // _processing to true before the workers start. Without that, their loops would exit
            // at once.
            if (!_processing)
            {
                StartCoroutine(MeshPartProcessingCoroutine());
                CreateProcessingThreads();
            }
        }

        public void StopProcessing()
        {
            // Clearing the flag ends the worker loops and the coroutine. Join waits for each
            // worker to finish the part it holds.
            _processing = false;
            _timer.Stop();

            for (int i = 0; i < _processingThreads.Count; i++)
            {
                _processingThreads[i].Join();
            }
            
            // Walks backwards because NodeVisibilityChanged removes entries from this list.
            for (int i = _activeCaldedorNodes.Count - 1; i >= 0; i--)
            {
                // Passes false so assets are unloaded once at the end instead of once per node.
                NodeVisibilityChanged(_activeCaldedorNodes[i], false, false);
            }
            
            _activeCaldedorNodes.Clear();
            
            lock (_toProcessLock)
            {
                _priorityQueue.Clear();
                _priorityQueueMeshParts.Clear();
                _toProcessQueue.Clear();
                _toProcessDictionary.Clear();
            }
            
            lock (_processingLock)
            {
                _processingMeshParts.Clear();
            }
            
            // Results that were produced but not yet applied are discarded.
            _concurrentUpdateQueue.Clear();
            
            _meshPartDictionary.Clear();
            
            _caldedorNodeDictionary.Clear();

            Resources.UnloadUnusedAssets();
        }

        public void AddForProcessing(ref MeshPart meshPart)
        {
            lock (_toProcessLock)
            {
                Tuple<string, uint> queueValue = new Tuple<string, uint>(meshPart.meshId, meshPart.id);

                // A part that is still pending keeps its place in the queue; only its data is
                // replaced with the newer submission.
                if (_toProcessDictionary.ContainsKey(queueValue))
                {
                    _toProcessDictionary[queueValue] = meshPart;
                }
                else
                {
                    _toProcessQueue.Enqueue(queueValue);
                    _toProcessDictionary.Add(queueValue, meshPart);
                }
            }
        }

        public void NodeVisibilityChanged(string node, bool visible, bool unloadUnusedAssets = true)
        {
            if (visible)
            {
                // Showing a node that is already active only reaches the SetActive call at the
                // end.
                if (!_activeCaldedorNodes.Contains(node))
                {
                    lock (_toProcessLock)
                    {
                        _activeCaldedorNodes.Add(node);
                    }
                    
                    if (_caldedorNodeDictionary.ContainsKey(node))
                    {
                        // Material instances are created for the node's type at the moment it
                        // becomes active.
                        if (_caldedorNodeDictionary[node].GetCaldedorNodeType() == CaldedorNodeType.Model)
                        {
                            _caldedorMaterialManager.CreateModelMaterialInstances(_caldedorNodeDictionary[node].GetCaldedorNodeData().CaldedorMesh as Model);
                        }
                        else if (_caldedorNodeDictionary[node].GetCaldedorNodeType() == CaldedorNodeType.Scan)
                        {
                            _caldedorMaterialManager.CreateScanMaterialInstances(_caldedorNodeDictionary[node].GetCaldedorNodeData().CaldedorMesh as Scan);
                        }
                    }
                }
            }
            else
            {
                if (_activeCaldedorNodes.Contains(node))
                {
                    lock (_toProcessLock)
                    {
                        _activeCaldedorNodes.Remove(node);
                    }

                    // Only scan materials are cleared on hide; model material instances are left
                    // in place.
                    if (_caldedorNodeDictionary.ContainsKey(node) && _caldedorNodeDictionary[node].GetCaldedorNodeType() == CaldedorNodeType.Scan)
                    {
                        _caldedorMaterialManager.ClearScanMaterials(_caldedorNodeDictionary[node].GetCaldedorNodeData().CaldedorMesh.id);
                    }
                    
                    if (_meshPartDictionary.ContainsKey(node))
                    {
                        for (int i = 0; i < _meshPartDictionary[node].Length; i++)
                        {
                            if (_meshPartDictionary[node][i] != null)
                            {
                                _meshPartDictionary[node][i].DestroyMeshPartHandler();
                            }
                        }
                        // A fresh array of nulls means handlers are built again from new results
                        // when the node is next shown. This relies on the node also being in
                        // _caldedorNodeDictionary, which AddCaldedorNodeEntry guarantees.
                        _meshPartDictionary[node] = new MeshPartHandler[(int)_caldedorNodeDictionary[node].GetCaldedorMeshPartCount()];

                        if (unloadUnusedAssets)
                        {
                            Resources.UnloadUnusedAssets();
                        }
                    }
                }
            }

            // Runs for both branches, even when the active state did not change.
            if (_caldedorNodeDictionary.ContainsKey(node))
            {
                _caldedorNodeDictionary[node].GetNodeTransform().gameObject.SetActive(visible);
            }
        }
        #endregion

        #region Private methods
        private IEnumerator MeshPartProcessingCoroutine()
        {
            _processing = true;

            bool meshPartUpdated = false;

            while (_processing)
            {
                // Restarted every frame, so the budget applies to each frame separately.
                _timer.Reset();
                _timer.Start();

                while (_concurrentUpdateQueue.TryDequeue(out Tuple<string, uint, ProcessedMeshPart> queueResult))
                {
                    // Results for nodes hidden after their part was queued are dequeued and
                    // dropped.
                    if (_activeCaldedorNodes.Contains(queueResult.Item1))
                    {
                        meshPartUpdated = true;
                        MeshPartHandler meshPartHandler = GetMeshPartHandler(queueResult.Item1, queueResult.Item2, queueResult.Item3.MaterialIndex);
                        ProcessedMeshPart processedMeshPart = queueResult.Item3;
                        meshPartHandler.UpdateMeshPartVisuals(ref processedMeshPart);
                    }
                    // Checked after each item, so at least one item is applied per frame. At 4 ms
                    // per item, three are applied (4, 8, 12 ms), then the loop stops and the rest
                    // wait.
                    if (_timer.ElapsedMilliseconds >= _thresholdMS)
                    {
                        break;
                    }
                }

                if (meshPartUpdated)
                {
                    // The minimap is refreshed at most once per frame, and only when something
                    // changed.
                    MinimapManager.Instance.UpdateCamera();
                    meshPartUpdated = false;
                }

                _timer.Stop();

                yield return null;
            }

            _processing = false;
        }

        private void CreateProcessingThreads()
        {
            if (_processingThreads.Count == 0)
            {
                // The thread count is processor count times the modifier, e.g. 4 × 2 = 8. A result
                // of zero is raised to one thread.
                int numOfThreads = Mathf.RoundToInt(SystemInfo.processorCount * _threadCountModifier);
                if (numOfThreads == 0)
                    numOfThreads = 1;
                Debug.LogErrorFormat("Creating {0} Threads", numOfThreads);

                for (int i = 0; i < numOfThreads; i++)
                {
                    Thread thread = new Thread(ThreadedMeshPartProcessing);
                    _processingThreads.Add(thread);
                    thread.Start();
                }
            }
            else
            {
                // A Thread object cannot be started twice, so each ended worker is joined and
                // replaced with a new one.
                for (int i = 0; i < _processingThreads.Count; i++)
                {
                    _processingThreads[i].Join();
                    _processingThreads[i] = new Thread(ThreadedMeshPartProcessing);
                    _processingThreads[i].Start();
                }
            }
        }

        private void ThreadedMeshPartProcessing()
        {
            MeshPart processingMeshPart = null;
            Tuple<string, uint> queueValue = null;
            bool found = false;

            while (_processing)
            {
                // An unlocked Count check serves as a cheap early-out before trying the locks.
                if (_toProcessDictionary.Count != 0)
                {
                    // TryEnter does not block. If either lock is busy, this worker falls through
                    // and sleeps instead of waiting. Locks are taken in the order processing, then
                    // toProcess.
                    if (Monitor.TryEnter(_processingLock))
                    {
                        if (Monitor.TryEnter(_toProcessLock))
                        {
                            //Priority Queue
                            for (int i = 0, count = _priorityQueue.Count; i < count; i++)
                            {
                                queueValue = _priorityQueue.Dequeue();
                                if (_processingMeshParts.Contains(queueValue))
                                {
                                    _priorityQueue.Enqueue(queueValue);
                                }
                                else
                                {
                                    if (_activeCaldedorNodes.Contains(queueValue.Item1))
                                    {
                                        found = true;
                                        processingMeshPart = _toProcessDictionary[queueValue];
                                        _processingMeshParts.Add(queueValue);
                                    }

                                    // The entry is removed even when its node is inactive, so
                                    // parts of hidden nodes are discarded rather than kept.
                                    _toProcessDictionary.Remove(queueValue);
                                    _priorityQueueMeshParts.Remove(queueValue);
                                    break;
                                }
                            }

                            //MeshPart Queue
                            while (!found && _toProcessQueue.Count != 0)
                            {
                                queueValue = _toProcessQueue.Dequeue();

                                // A key already waiting in the priority queue is dropped from the
                                // main queue. Its dictionary entry stays and is served from the
                                // priority queue.
                                if (!_priorityQueueMeshParts.Contains(queueValue))
                                {
                                    // Example: part (A,3) is being converted when (A,3) arrives
                                    // again. The new key is moved to the priority queue and its
                                    // data stays in the dictionary until the first run finishes.
                                    if (_processingMeshParts.Contains(queueValue))
                                    {
                                        _priorityQueue.Enqueue(queueValue);
                                        _priorityQueueMeshParts.Add(queueValue);
                                    }
                                    else
                                    {
                                        if (_activeCaldedorNodes.Contains(queueValue.Item1))
                                        {
                                            found = true;
                                            processingMeshPart = _toProcessDictionary[queueValue];
                                            _processingMeshParts.Add(queueValue);
                                        }

                                        _toProcessDictionary.Remove(queueValue);
                                    }
                                }
                            }

                            Monitor.Exit(_toProcessLock);
                        }

                        Monitor.Exit(_processingLock);
                    }
                }

                // Conversion runs outside both locks so other workers can keep taking parts.
                if (found)
                {
                    ProcessMeshPart(ref queueValue, ref processingMeshPart);
                    found = false;
                    processingMeshPart = null;
                }
                else
                {
                    Thread.Sleep(_threadSleepTime);
                }
            }
        }

        //Used to extract relevant visual data from the Caldedor MeshData
        private void ProcessMeshPart(ref Tuple<string, uint> queueValue, ref MeshPart processingMeshPart)
        {
            // Empty parts produce no result. The key is still released so later copies can be
            // processed.
            if (processingMeshPart.vertices.Count == 0)
            {
                lock (_processingLock)
                {
                    _processingMeshParts.Remove(queueValue);
                }

                return;
            }

            ProcessedMeshPart processedMeshPart = new ProcessedMeshPart();

            int processCount = processingMeshPart.vertices.Count;

            processedMeshPart.Vertices = new Vector3[processCount];

            // Only the first vertex is checked; the result applies to every vertex in the part.
            processedMeshPart.RecalculateNormals = (processingMeshPart.vertices[0].normal == null);

            if (!processedMeshPart.RecalculateNormals)
            {
                processedMeshPart.Normals = new Vector3[processCount];
            }

            // The node lookup depends on the part's meshId having been registered through
            // AddCaldedorNodeEntry.
            processedMeshPart.HasColours = (_caldedorNodeDictionary[processingMeshPart.meshId].GetCaldedorNodeType() == CaldedorNodeType.Scan);

            bool hasColour = false;
            bool hasIntensity = false;

            if (processedMeshPart.HasColours)
            {
                processedMeshPart.Colours = new Color[processCount];
                hasColour = (processingMeshPart.vertices[0].color != null);
                hasIntensity = processingMeshPart.vertices[0].intensity.HasValue;
            }

            Vector3 position = Vector3.zero;
            Vector3 normal = Vector3.zero;
            // Starts as opaque white. A channel with no source data stays at 1 for every vertex,
            // since both flags are fixed for the part.
            Color colour = new Color(1f, 1f, 1f, 1f);

            int index = 0;
            foreach (Vertex vertex in processingMeshPart.vertices)
            {
                //Within the CaldedorData Y and Z are switched so we need to switch back to work with Unity ordering
                position.x = vertex.position.x;
                position.y = vertex.position.z;
                position.z = vertex.position.y;

                processedMeshPart.Vertices[index] = position;

                //Normals are handled here as well as CaldedorData Y and Z normals are the same thing
                if (!processedMeshPart.RecalculateNormals)
                {
                    normal.x = vertex.normal.x;
                    normal.y = vertex.normal.z;
                    normal.z = vertex.normal.y;

                    processedMeshPart.Normals[index] = normal;
                }

                if (processedMeshPart.HasColours)
                {
                    //Some scan data can have individual colours for each caldedor mesh part
                    //CaldedorData sends this information individually and not globaly
                    //The below method sets the colour for each Vertex overriding the global colour
                    if (hasColour)
                    {
                        // Bytes are scaled to the 0–1 range, e.g. 128 / 255 ≈ 0.502.
                        colour.r = vertex.color.red / COLOUR_DIVISION_VALUE;
                        colour.g = vertex.color.green / COLOUR_DIVISION_VALUE;
                        colour.b = vertex.color.blue / COLOUR_DIVISION_VALUE;
                    }
                    if (hasIntensity)
                    {
                        // 16-bit intensity is stored in alpha, e.g. 32768 / 65535 ≈ 0.5.
                        colour.a = (vertex.intensity.Value / INTENSITY_DIVISION_VALUE);
                    }
                    
                    processedMeshPart.Colours[index] = colour;
                }

                index++;
            }

            processCount = processingMeshPart.primitiveIndices.Count;
            processedMeshPart.Indices = new int[processCount];

            // As CaldedorData gives back the vertex order in a different winding order to unity's default wind order
            // We need to correct the winding order by flipping every other number
            // Below is showing an example of what Caldedor sends back in regards to a triangle
            // Data From Caldedor : 21,20,0, Vertex: 21(-0.18008043617868241, 0.054782395510820116,  0.24247501207845193)
            // Data From Caldedor : 20,0,1,  Vertex: 20(-0.17023724769099434, 0.08103344665203023,   0.2413876039172034)
            // Data From Caldedor : 0,1,2,   Vertex: 0 (-0.17041291822589797, 0.0734515922918265,    0.24194404765595055)

            index = 2;
            if (processingMeshPart.primitiveType == MeshPart.PrimitiveType.Line)
            {
                for (int i = 0; i < processCount; i++)
                {
                    processedMeshPart.Indices[i] = (int)processingMeshPart.primitiveIndices[i];
                }
                // Line indices are copied unchanged. Setting index to the count skips the triangle
                // loop below.
                index = processCount;
            }
            // The loop only fills whole triples. With a count of 7, indices 0–5 are written and
            // Indices[6] stays 0.
            for (; index < processCount; index += 3)
            {
                processedMeshPart.Indices[index - 2] = (int)processingMeshPart.primitiveIndices[index];
                processedMeshPart.Indices[index - 1] = (int)processingMeshPart.primitiveIndices[index - 1];
                processedMeshPart.Indices[index] = (int)processingMeshPart.primitiveIndices[index - 2];
            }

            processedMeshPart.MeshTopology = (processingMeshPart.primitiveType == MeshPart.PrimitiveType.Line) ? UnityEngine.MeshTopology.Lines : UnityEngine.MeshTopology.Triangles;

            // With no material ID, MaterialIndex keeps its default of 0.
            if (processingMeshPart.materialId != null)
            {
                processedMeshPart.MaterialIndex = (int)processingMeshPart.materialId.Value;
            }

            processedMeshPart.ColourID = processingMeshPart.colorId;
            processedMeshPart.UniqueColour = CaldedorHelpers.UintToColour(processingMeshPart.colorId);
            processedMeshPart.LOD = processingMeshPart.lod;

            // The result is keyed by the same (meshId, id) pair used in the queues, so the
            // coroutine can find the right node and handler.
            Tuple<string, uint, ProcessedMeshPart> finalResult = new Tuple<string, uint, ProcessedMeshPart>(processingMeshPart.meshId, processingMeshPart.id, processedMeshPart);

            _concurrentUpdateQueue.Enqueue(finalResult);

            // Releasing the key after enqueueing lets a waiting priority-queue copy be taken.
            lock (_processingLock)
            {
                _processingMeshParts.Remove(queueValue);
            }
        }
        #endregion
    }
}
