/*
 * Adds an UngroupNode to each model node named in an ungroup definition. When a node is ungrouped,
 * it extracts that node's binary file from the experience archive into the file cache on a
 * background worker, loads it as a sub model and puts the sub model where the node was. Initialise
 * must run first: it stores the CAD file, the experience index and the managers, builds the
 * name-to-node dictionary and registers with UngroupManager. The coroutine shares _binFileName,
 * _tallafenFilePath and _extractionError with the worker, and _lastSelectedUngroupNode with the
 * load callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Tallafen.ProductionLayout;
using Ionic.Zip;
using UnityEngine;
using XR.CADLoad;
using XR.External;
using XR.General;

namespace TS_Ungroup
{
    /// <summary>
    /// Links the nodes of a loaded model to their ungroup definitions and loads the detailed sub model on request
    /// </summary>
    public class UngroupBehaviour : MonoBehaviour
    {
        [SerializeField]
        private UngroupDefinition _linkedUngroupDefinition;

        private UngroupManager _ungroupManager;

        private Dictionary<string, UngroupNode> _ungroupDict;

        private UngroupNode _lastSelectedUngroupNode;

        private CADFile _cadFile;

        private int _experienceIndex;

        private bool _zipFilesExtracted;

        private Exception _extractionError;

        private string _tallafenFilePath;

        private string _binFileName;

        private FileCacheManager _cacheManager;

        [SerializeField]
        private ComponentInstance _childComponentInstance;

        /// <summary>
        /// For each definition object, the first active transform with a matching name gets an
        /// UngroupNode, searching this object and everything under it. A missing node or a repeated
        /// name throws inside the try, so that object is logged and skipped and the rest are still
        /// processed.
        /// </summary>
        public void CreateDictionary()
        {
            _ungroupDict = new Dictionary<string, UngroupNode>();

            foreach (UngroupObject ungroupObject in _linkedUngroupDefinition.UngroupObjects)
            {
                try
                {
                    GameObject nodeObject = null;

                    //find the node in the model with the name given in the definition
                    foreach (Transform child in transform.GetComponentsInChildren<Transform>())
                    {
                        if (child.name == ungroupObject.Name)
                        {
                            nodeObject = child.gameObject;
                            break;
                        }
                    }

                    if (nodeObject == null)
                    {
                        throw new Exception(string.Format("No Load Detail node with name {0} found", ungroupObject.Name));
                    }

                    // Runs again with the same arguments on every pass. It needs this object to
                    // have at least one child; without one, GetChild throws and the object is
                    // caught and logged like a missing node.
                    _childComponentInstance = ComponentInstance.EnsureComponentInstance(transform.GetChild(0).gameObject, transform);

                    UngroupNode node = nodeObject.AddComponent<UngroupNode>();
                    node.Initialise(this, ungroupObject);
                    _ungroupDict.Add(ungroupObject.Name, node);
                }
                catch (Exception ex)
                {
                    Debug.LogErrorFormat("Could not create Dictionary entry for {0}, Error = {1}", ungroupObject.Name, ex.ToString());
                }
            }
        }

        public void Initialise(UngroupDefinition ungroupDefinition, CADFile cadFile, int experienceIndex)
        {
            _cadFile = cadFile;
            _experienceIndex = experienceIndex;
            _ungroupManager = UngroupManager.Instance;
            _cacheManager = Managers.Get<FileCacheManager>();
            _linkedUngroupDefinition = ungroupDefinition;

            CreateDictionary();

            _ungroupManager.AddNewUngroupBehaviour(this);
            _ungroupManager.UngroupModeChanged += OnUngroupModeChanged;
            _ungroupManager.SetIsProcessingState(false);
        }

        public void UngroupChildNode(UngroupNode childNode)
        {
            // IsProcessing stays true until the coroutine hits an extraction error or the load
            // callback reaches OnUngroupSubComponentLoadCompleted.
            _ungroupManager.SetIsProcessingState(true);

            Debug.LogWarningFormat("For Load Detail node {0}, binary file to load is {1}", childNode.UngroupObject.Name, childNode.UngroupObject.File);

            StartCoroutine(UngroupNodeAsync(childNode));
        }

        private IEnumerator UngroupNodeAsync(UngroupNode childNode)
        {
            InteractionMenuLayoutManager.Instance.ProgressVM.ShowProgress("Preparing Load Detail Files...", null, true);

            _childComponentInstance.AssignInstanceId(null);

            ExperienceData.ModelId = _cadFile.Id;
            // Copies the chosen experience from the CAD file and asks the cache manager for its
            // archive path, which the worker then opens.
            ExperienceData.Experience = new Experience(_cadFile.Experiences[_experienceIndex]);

            _tallafenFilePath = _cacheManager.RequestExperience(ExperienceData.ModelId,
                                                           ExperienceData.Experience.File,
                                                           ExperienceData.Experience.Id,
                                                           ExperienceData.Experience.ModifiedDate,
                                                           false,
                                                           null);

            // These values are fields because the background worker reads them, so both must be
            // set before PrepareBinaryFilesInCache starts.
            _binFileName = childNode.UngroupObject.File;

            yield return PrepareBinaryFilesInCache();

            // If the worker threw, the ungroup stops here: the processing flag is cleared,
            // progress is set to full and the node is left in place.
            if (_extractionError != null)
            {
                Debug.LogErrorFormat("Could not extract {0} from Tallafen, Error = {1}", _binFileName, _extractionError.ToString());
                _ungroupManager.SetIsProcessingState(false);
                InteractionMenuLayoutManager.Instance.ProgressVM.SetProgress(1f, true);
                yield break;
            }

            _lastSelectedUngroupNode = childNode;

            int instanceId = BaseComponentManager.Instance.CurrentInstanceId();

            // Once the sub model has been placed, the callback records an UngroupAction for undo.
            // A presenter with an undo listener also passes the ungroup on to that listener.
            ProductionLayoutManager.Instance.LoadUngroupSubModel(_cacheManager.CachePath, childNode.UngroupObject.File, instanceId, trans =>
            {
                OnUngroupSubComponentLoadCompleted(trans);

                UndoManager.Instance.Add(new UngroupAction(_childComponentInstance.InstanceId, childNode.UngroupObject.Name));

                if (MultiUserManager.Instance.IsPresenter && ApplicationManager.Instance.UndoActionListener != null)
                {
                    ApplicationManager.Instance.UndoActionListener.Ungroup(_childComponentInstance.InstanceId, childNode.UngroupObject.Name);
                }
            });

            if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter)
            {
                ILayoutActionListener listener = ApplicationManager.Instance.LayoutActionListener;
                if (listener != null)
                {
                    listener.UngroupComponent(_childComponentInstance.InstanceId, childNode.gameObject.name);
                }
            }

            InteractionMenuLayoutManager.Instance.ProgressVM.SetProgress(1f, true);
        }

        /// <summary>
        /// Runs the extraction on a BackgroundWorker and waits frame by frame until
        /// RunWorkerCompleted sets the flag. args.Error carries any exception from the work method.
        /// _extractionError is reset first so an earlier failure cannot end a later ungroup.
        /// </summary>
        private IEnumerator PrepareBinaryFilesInCache()
        {
            var worker = new BackgroundWorker();
            bool completed = false;
            _extractionError = null;
            worker.DoWork += ExtractSpecificBinaryFileToCache;
            worker.RunWorkerCompleted += (s, args) => { _extractionError = args.Error; completed = true; };
            worker.RunWorkerAsync();

            yield return new WaitUntil(() => completed);

            worker.DoWork -= ExtractSpecificBinaryFileToCache;
        }

        /// <summary>
        /// Extracts only the entry whose name exactly matches _binFileName. DoNotOverwrite keeps an
        /// existing cached file, so the File.Exists check only picks the log message. If no entry
        /// matches, nothing is extracted and no error is raised.
        /// </summary>
        private void ExtractSpecificBinaryFileToCache(object sender, DoWorkEventArgs e)
        {
            using (ZipFile zip = ZipFile.Read(_tallafenFilePath))
            {
                foreach (ZipEntry entry in zip)
                {
                    if (entry.FileName != _binFileName) continue;

                    if (File.Exists(Path.Combine(_cacheManager.CachePath, _binFileName)))
                    {
                        Debug.LogWarningFormat("{0} in Ungroup tallafen found in cache, not extracting from Tallafen", _binFileName);
                    }
                    else
                    {
                        Debug.LogWarningFormat("{0} in Ungroup tallafen not found in cache, extracting now", _binFileName);
                    }

                    entry.Extract(_cacheManager.CachePath, ExtractExistingFileAction.DoNotOverwrite);
                    return;
                }
            }
        }

        /// <summary>
        /// Moves the model under the replaced node's parent without keeping its world position,
        /// then copies the node's local position, rotation and scale. For example, a node at local
        /// (2, 0, 1) with scale 0.5 puts the model at the same local values. The inner mesh node is
        /// then reset to identity relative to its own parent.
        /// </summary>
        private void OnUngroupSubComponentLoadCompleted(Transform modelTransform)
        {
            Debug.LogWarning("In OnUngroupSubComponentLoadCompleted, with " + modelTransform.name);

            MeshNodeViewModel meshNode = modelTransform.GetComponentInChildren<MeshNodeViewModel>();

            //place the loaded model where the replaced node was
            modelTransform.transform.SetParent(_lastSelectedUngroupNode.transform.parent, false);
            modelTransform.transform.localPosition = _lastSelectedUngroupNode.transform.localPosition;
            modelTransform.transform.localEulerAngles = _lastSelectedUngroupNode.transform.localEulerAngles;
            modelTransform.transform.localScale = _lastSelectedUngroupNode.transform.localScale;

            meshNode.transform.localPosition = Vector3.zero;
            meshNode.transform.localRotation = Quaternion.identity;
            meshNode.transform.localScale = Vector3.one;

            if (BaseNetworkClientMain.Instance != null && BaseNetworkClientMain.Instance.IsPresenter)
            {
                modelTransform.GetComponent<ComponentInstance>().UpdateTransform();
            }

            // The link is kept for UndoUngroup, and the node is deactivated so only the sub model
            // shows.
            _lastSelectedUngroupNode.LinkUngroupedReplacement(modelTransform.transform);
            _lastSelectedUngroupNode.gameObject.SetActive(false);

            _ungroupManager.SetIsProcessingState(false);
        }

        /// <summary>
        /// Only nodes that made it into the dictionary get their boxes shown or hidden.
        /// </summary>
        private void OnUngroupModeChanged(bool inUngroupMode)
        {
            foreach (KeyValuePair<string, UngroupNode> entry in _ungroupDict)
            {
                if (inUngroupMode)
                {
                    entry.Value.BoundingBoxComponentInstance.ShowBoundingBox(_ungroupManager.BoundingBoxMaterial);
                }
                else
                {
                    entry.Value.BoundingBoxComponentInstance.HideBoundingBox();
                }
            }
        }

        /// <summary>
        /// Unregistering can hide the ungroup toggle when no behaviours remain.
        /// </summary>
        private void OnDestroy()
        {
            _ungroupManager.RemoveUngroupBehaviour(this);
            _ungroupManager.UngroupModeChanged -= OnUngroupModeChanged;
        }
    }
}
