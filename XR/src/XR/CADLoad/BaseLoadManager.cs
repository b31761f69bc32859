using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using XR.External;
using XR.General;
using XR.ModelLoad;

namespace XR.CADLoad
{
    /// <summary>
    /// Loads model files into the scene. A load gets the file from the cache, reads it
    /// (LoadModelFile), builds its meshes and materials (ModelBuilder), builds its nodes under a new
    /// container (AssemblyBuilder), shows them and gives each node a MeshNodeViewModel. A whole
    /// model is handed to AssemblyManager and registered as the single assembly; a component is
    /// left to its caller. Several loads may run at once and are cancelled together.
    /// </summary>
    public class BaseLoadManager : MonoBehaviour, ILoadManager
    {
        /// <summary>Instance id of the assembly of a whole model, as opposed to a layout's components</summary>
        public const int MODEL_INSTANCE_ID = -1;
        private const string MODEL_LAYER = "CADModel";

        public static BaseLoadManager Instance { get; private set; }

        /// <summary>Raised on the loading context with the stage and its percentage</summary>
        public event EventHandler<LoadProgressEventArgs> ProgressChanged;

        private readonly List<IModelObjects> _builtModels = new List<IModelObjects>();
        private readonly List<GameObject> _containers = new List<GameObject>();
        private CancellationTokenSource _cancelSource;
        private int _runningLoads;
        private readonly ConcurrentDictionary<Guid, object> _cacheFileLocks = new ConcurrentDictionary<Guid, object>();

        public bool CanCancel => _runningLoads > 0 && !_cancelSource.IsCancellationRequested;
        public bool IsComplete => _runningLoads == 0;
        public bool IsError { get; private set; }
        public string Error { get; private set; }

        protected virtual void Awake()
        {
            Instance = this;
        }

        protected virtual void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        public void CancelLoad()
        {
            _cancelSource?.Cancel();
        }

        /// <summary>Load a listed model; the file is taken from the cache, downloaded if out of date</summary>
        public async Task<LoadManagerResult> ManageAsync(CADFile file, bool isComponent = false)
        {
            CancellationToken cancelToken = BeginLoad();
            try
            {
                ReportProgress(EProgressStage.Download, 0);
                FileCacheManager cacheManager = Managers.Get<FileCacheManager>();
                // Loads of one cache file wait for each other, so none reads it while another downloads into it.
                string path = await Task.Run(() => { lock (_cacheFileLocks.GetOrAdd(file.Id, _ => new object())) return cacheManager.RequestCADModel(file.Id, file.ModifiedDate); });
                if (string.IsNullOrEmpty(path))
                {
                    return EndLoad(new LoadManagerResult($"{file.Name} could not be downloaded"));
                }
                ReportProgress(EProgressStage.Download, 100);

                LoadManagerResult result = await LoadAsync(path, file.Name, cancelToken);
                if (!result.IsError)
                {
                    file.UnitScale = result.UnitScale;
                    file.Diameter = result.Diameter;
                    if (!isComponent)
                    {
                        AssemblyManager.Instance.ManageAssembly(result.ModelContainer.gameObject, file);
                        if (AssemblyDictionary.Instance != null)
                        {
                            result.Assembly.AssignMonobehaviours(result.ModelContainer.gameObject, file, MODEL_INSTANCE_ID);
                        }
                    }
                }
                return EndLoad(result);
            }
            catch (Exception e)
            {
                return EndLoad(new LoadManagerResult(ErrorOf(e, file.Name)));
            }
        }

        /// <summary>Load a model file of a load-detail (ungroup) package from a local folder, as a component</summary>
        public async Task<LoadManagerResult> ManageUngroupAsync(string folderPath, string binFileName)
        {
            CancellationToken cancelToken = BeginLoad();
            try
            {
                return EndLoad(await LoadAsync(Path.Combine(folderPath, binFileName), binFileName, cancelToken));
            }
            catch (Exception e)
            {
                return EndLoad(new LoadManagerResult(ErrorOf(e, binFileName)));
            }
        }

        /// <summary>Put every mesh object under the root on the model layer</summary>
        public void SetModelLayers(Transform modelRoot)
        {
            int layer = LayerMask.NameToLayer(MODEL_LAYER);
            foreach (MeshRenderer meshRenderer in modelRoot.GetComponentsInChildren<MeshRenderer>(true))
            {
                meshRenderer.gameObject.layer = layer;
            }
        }

        /// <summary>Destroy the meshes, materials and containers of every model loaded so far</summary>
        public void Clear()
        {
            foreach (IModelObjects built in _builtModels)
            {
                built.Clear();
            }
            _builtModels.Clear();

            foreach (GameObject container in _containers)
            {
                if (container != null)
                {
                    Destroy(container);
                }
            }
            _containers.Clear();

            IsError = false;
            Error = null;
        }

        /// <summary>Read, build and show one model file under a new container</summary>
        private async Task<LoadManagerResult> LoadAsync(string path, string name, CancellationToken cancelToken)
        {
            QualityManager quality = Managers.Get<QualityManager>();
            bool isDoubleSided = ApplicationManager.Instance != null && ApplicationManager.Instance.IsDoubleSided;
            IModelObjects built = null;
            GameObject container = null;
            try
            {
                LoadModelFile modelFile = new LoadModelFile(path);
                LoadModelFileResult fileResult = await modelFile.LoadModelAsync(isDoubleSided, cancelToken, (s, p) => ReportProgress(EProgressStage.LoadFile, p));

                ModelBuilder modelBuilder = new ModelBuilder(quality.OpaqueMaterial, quality.TransparentMaterial);
                built = await modelBuilder.BuildModelAsync(fileResult.Details, false, cancelToken, (s, p) => ReportProgress(EProgressStage.BuildModel, p));

                container = new GameObject(name);
                AssemblyBuilder assemblyBuilder = new AssemblyBuilder(container.transform, LayerMask.NameToLayer(MODEL_LAYER),
                    quality.PointCloudMaterial, null, false, quality.CastShadows, quality.ReceiveShadows,
                    quality.UseLightProbes, quality.UseReflectionProbes);
                BuildAssemblyResult assembly = await assemblyBuilder.BuildAssemblyAsync(fileResult.Details, fileResult.Assembly, built, cancelToken,
                    (s, p) => ReportProgress(EProgressStage.BuildAssembly, p));
                await assemblyBuilder.RenderAssemblyAsync(cancelToken, (s, p) => ReportProgress(EProgressStage.RenderAssembly, p));

                AddNodeViewModels(assembly.nodeBounds);

                // geometry now lives in the meshes; the hierarchy stays for the assembly's nodes
                fileResult.Details.Clear();

                _builtModels.Add(built);
                _containers.Add(container);
                return new LoadManagerResult(container.transform, container.transform.GetChild(0),
                    new CADAssembly(fileResult.Assembly), assembly.unitScale, assembly.modelDiameter);
            }
            catch
            {
                built?.Clear();
                if (container != null)
                {
                    Destroy(container);
                }
                throw;
            }
        }

        /// <summary>Give each node (not its mesh objects) a view model with the bounds found when it was built</summary>
        private static void AddNodeViewModels(NodeBounds nodeBounds)
        {
            foreach (KeyValuePair<GameObject, BoundsData> node in nodeBounds.All)
            {
                if (node.Value.isLeaf || node.Key == null)
                {
                    continue;
                }

                MeshNodeViewModel nodeVM = node.Key.GetComponent<MeshNodeViewModel>() ?? node.Key.AddComponent<MeshNodeViewModel>();
                nodeVM.MeshBounds = node.Value.meshBounds;
                nodeVM.RendererBounds = node.Value.rendererBounds;
                nodeVM.CentreR = node.Value.centre;
                nodeVM.GlobalScale = Vector3.one * node.Value.scale;
                nodeVM.ViewRotation = node.Key.transform.rotation.eulerAngles;
            }
        }

        private CancellationToken BeginLoad()
        {
            if (_runningLoads == 0)
            {
                _cancelSource = new CancellationTokenSource();
            }
            _runningLoads++;
            IsError = false;
            Error = null;
            return _cancelSource.Token;
        }

        private LoadManagerResult EndLoad(LoadManagerResult result)
        {
            _runningLoads--;
            if (result.IsError)
            {
                IsError = true;
                Error = result.Error;
            }
            return result;
        }

        private static string ErrorOf(Exception e, string name)
        {
            if (e is OperationCanceledException)
            {
                return "Cancelled";
            }
            Debug.LogError($"Loading {name} failed: {e.Message}\n{e.StackTrace}");
            return string.IsNullOrEmpty(e.Message) ? $"{name} could not be loaded" : e.Message;
        }

        private void ReportProgress(EProgressStage stage, int progress)
        {
            ProgressChanged?.Invoke(this, new LoadProgressEventArgs { stage = stage, progress = progress });
        }
    }
}
