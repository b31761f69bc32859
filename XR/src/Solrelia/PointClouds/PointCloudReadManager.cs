/*
 * Loads a scan file for display as a point cloud. SetFile records the cache path and looks up the
 * file entry. StartRead then either reuses a cached file whose length matches the expected size,
 * or downloads it and polls the file until it reaches that size. It then hands the path to the
 * reader, which parses on background threads. The LoadState shared with the reader decides what
 * Update shows on the progress panel. The reader's completion sets a flag that Update turns into a
 * coroutine, which builds meshes, places the anchor, reports the cloud's size and resets bounds,
 * in that order.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using XR.External;
using XR.General;
using XR;
using Solrelia.InteractionMenu;
using Tallafen;
using Tallafen.Guides;
using Tallafen.ProductionLayout;

namespace Solrelia.PointClouds
{
    public class PointCloudReadManager : MonoBehaviour
    {
        /// <summary>
        /// Awake assigns this without a check, so the instance awakened last replaces any earlier
        /// one.
        /// </summary>
        public static PointCloudReadManager Instance { get; private set; }

        /// <summary>
        /// Written here and by the reader's worker threads; Update only changes the panel for
        /// ProcessingPoints and Rendering.
        /// </summary>
        public enum LoadState
        {
            Waiting,
            LoadingFile,
            ProcessingPoints,
            Rendering,
            Downloading
        }

        /// <summary>
        /// Passed to the reader as zIsUp; when false, each point's Y and Z are swapped.
        /// </summary>
        [SerializeField]
        private bool DEBUG_Z_IS_UP;
        [SerializeField]
        private PointCloudManager _PCM;
        [SerializeField]
        private PointCloudFileReader _pointCloudFileReader;
        [SerializeField, Header("Components Transform")]
        private Transform _componentsTransform;

        /// <summary>
        /// 100 MiB (104857600 bytes); larger files ask for confirmation before downloading when the
        /// menu layout is present.
        /// </summary>
        private const long LARGE_FILE_SIZE = 104857600;

        private CADFile _PTSFileContainer;
        /// <summary>
        /// Must be at least 1: it is both the reader's sampling stride and the divisor for the
        /// expected point count in Update.
        /// </summary>
        private uint _readOneLineInEveryX;
        /// <summary>
        /// Once set, CheckDownload stops polling on its next pass.
        /// </summary>
        private bool _cancelDownload;
        /// <summary>
        /// Set on the reader's worker thread and cleared on the main thread in Update.
        /// </summary>
        private bool _startRenderNextFrame;
        /// <summary>
        /// Kept so the cancel branch of the large-file dialog can stop the waiting coroutine.
        /// </summary>
        private Coroutine _openFileCoroutine;
        /// <summary>
        /// Larger than any count, so the reader is limited only by the file's declared total.
        /// </summary>
        private int _linesToRead = int.MaxValue;

        #region Properties

        public CADFile PTSFileContainer
        {
            get
            {
                return _PTSFileContainer;
            }
            set
            {
                _PTSFileContainer = value;
            }
        }

        public string PTSPath { get; set; }

        public LoadState LoadingState { get; set; }

        public uint ReadOneLineInEveryX
        {
            get { return _readOneLineInEveryX; }
        }

        #endregion Properties

        /// <summary>
        /// Must run before StartRead, because OpenPTSFile reads PTSPath and the container's
        /// FileSize. The lookup by id fetches and parses the scan list again.
        /// </summary>
        public void SetFile(CADFile cadFile, uint readOneLineInEvery)
        {
            PTSPath = Path.Combine(Managers.Get<FileCacheManager>().CachePath, cadFile.Name);
            PTSFileContainer = PointCloudManager.Instance.GetPointCloudFile(cadFile.Id);
            SetReadOneLineInEveryX(readOneLineInEvery);
        }

        /// <summary>
        /// Reading starts in a coroutine; the anchor returned here receives the meshes later.
        /// </summary>
        public GameObject StartRead(bool isNew = true)
        {
            LoadingState = LoadState.LoadingFile;

            // StartCoroutine runs OpenPTSFile at once up to its first yield. With a valid cached
            // file, the reader threads are therefore already running before the anchor below is
            // created; the anchor is first needed when meshes are built in a later frame.
            _openFileCoroutine = StartCoroutine(OpenPTSFile());

            GameObject pointcloudHolder = new GameObject();
            pointcloudHolder.name = "PointCloudAnchor";
            // Passing false keeps the anchor's local transform at identity under the components
            // transform.
            pointcloudHolder.transform.SetParent(_componentsTransform, false);

            PointCloudManager.Instance.CloudAnchor = pointcloudHolder.transform;


            // Guide models are told about the new cloud only when a GuidesManager exists.
            if (GuidesManager.Instance != null)
            {
                GuideModelsManager.Instance.OnPointCloudLoadConfirmed(isNew,pointcloudHolder, PTSFileContainer, _readOneLineInEveryX);

            }

            MenuRowMiscellaneous.Instance.SetPointCloudScalingAvailability(true);

            return pointcloudHolder;
        }

        /// <summary>
        /// The reader calls this when the file's first line yields no point count.
        /// </summary>
        public void OnError(string errorName, string errorMessage)
        {
            PointCloudUI.Instance.ShowError(errorName, errorMessage);
        }

        public void SetReadOneLineInEveryX(uint value)
        {
            _readOneLineInEveryX = value;
        }

        #region Download File(s)

        /// <summary>
        /// Disables the read options and start button; CheckDownload re-enables them once the file
        /// reaches full size.
        /// </summary>
        private void Download(long fileSize)
        {
            LoadingState = LoadState.Downloading;
            var pointCloudUI = PointCloudUI.Instance;
            pointCloudUI.SetFileReadOptionsGroupInteractable(false);
            pointCloudUI.SetStartButtonActive(false);
            StartCoroutine(CheckDownload(fileSize));
        }

        private void CancelDownload()
        {
            if (!_cancelDownload)
            {
                _cancelDownload = true;
            }
        }

        private void CancelAll()
        {
            CancelDownload();
            _pointCloudFileReader.CancelFileParse();
        }

        private void DownloadPTSFile()
        {
            // Runs when the download finishes to record the scan in the cache.
            Action cacheDataCallback = () =>
            {
                Managers.Get<FileCacheManager>().AddScanToCache(_PTSFileContainer, PTSPath);
            };

            // Both conditions are required; without the menu layout, even a large file downloads
            // with no prompt.
            if (_PTSFileContainer.FileSize > LARGE_FILE_SIZE && InteractionMenuLayoutManager.Instance != null)
            {
                InteractionMenuManager.Instance.QuestionDlg.Show("Large Model Selected(> 100MB), are you sure you want to load this?", QuestionDialogViewModel.Buttons.YesCancel, () =>
                {
                    XR.External.WebClientManager.Instance.DownloadScanModelAsync(_PTSFileContainer.Id, PTSPath, cacheDataCallback, null);
                    PointCloudUI.Instance.ShowProgressPanel($"Downloading...");
                    // The confirmed path downloads and monitors progress; on cancel the UI is
                    // restored and nothing is downloaded.
                    Download(_PTSFileContainer.FileSize);
                }, null, () =>{
                    // Stopping OpenPTSFile here keeps it from waiting for a file that will not be
                    // downloaded.
                    if (_openFileCoroutine != null)
                    {
                        StopCoroutine(_openFileCoroutine);
                        _openFileCoroutine = null;
                    }
                    LoadingState = LoadState.Waiting;
                    PointCloudUI pointCloudUI = PointCloudUI.Instance;
                    if (pointCloudUI != null)
                    {
                        pointCloudUI.SetStartButtonActive(true);
                        pointCloudUI.SetPointCloudOverlayPanelActive(false);
                        pointCloudUI.SetFileReadOptionsGroupInteractable(true);
                    }
                });
                return;
            }

            XR.External.WebClientManager.Instance.DownloadScanModelAsync(_PTSFileContainer.Id, PTSPath, cacheDataCallback, null);

            Download(_PTSFileContainer.FileSize);
        }

        #endregion Download File(s)

        /// <summary>
        /// Subscribing here and unsubscribing in OnDestroy keeps the reader from calling into a
        /// destroyed manager.
        /// </summary>
        private void Start()
        {
            LoadingState = LoadState.Waiting;
            _pointCloudFileReader.FileReadCompleted += OnFileReadCompleted;
        }

        private void OnDestroy()
        {
            _pointCloudFileReader.FileReadCompleted -= OnFileReadCompleted;
            // Cancels both the download polling and the background parse.
            CancelAll();
        }

        /// <summary>
        /// Raised from the reader's worker thread; it only sets a flag so rendering starts on the
        /// main thread in Update.
        /// </summary>
        private void OnFileReadCompleted()
        {
            UnityEngine.Debug.Log("In OnFileReadCompleted");
            LoadingState = PointCloudReadManager.LoadState.Rendering;
            _startRenderNextFrame = true;
        }

        /// <summary>
        /// Runs on the main thread after CreateMeshes has built every chunk.
        /// </summary>
        private void OnRenderComplete()
        {
            LoadingState = LoadState.Waiting;
            PointCloudUI pointCloudUI = PointCloudUI.Instance;

            if (pointCloudUI != null)
            {
                pointCloudUI.SetStartButtonActive(true);
                // The start button is always restored; the overlay and options are restored only
                // when the UI is active.
                if (pointCloudUI.IsActive)
                {
                    pointCloudUI.SetPointCloudOverlayPanelActive(false);
                    pointCloudUI.SetFileReadOptionsGroupInteractable(true);
                }

            }

            // The anchor is moved after meshes are built, and bounds reset afterwards so the next
            // load starts clean.
            PointCloudManager.Instance.CloudAnchor.position = BaseComponentManager.Instance.SceneryOffset;

            // The size is the bounds diagonal; for example, min (0,0,0) and max (3,4,0) give 5. It
            // must be read before the bounds are reset on the next line.
            float pcSize = Vector3.Distance(_PCM.PCBounds.min, _PCM.PCBounds.max);
            ApplicationManager.Instance.ModelLoaded(pcSize);
            _PCM.ResetPointCloudBounds();
        }

        #region Utility Functions
        private IEnumerator OpenPTSFile()
        {
            FileInfo ptsFile = new FileInfo(PTSPath);

            // A cached file is reused only when its length equals the expected size; otherwise it
            // is downloaded again.
            if (File.Exists(PTSPath))
            {
                // A cached file of a different length falls through to download and then to the
                // waiting loops below.
                if (ptsFile.Length == _PTSFileContainer.FileSize)
                {
                    _pointCloudFileReader.StartFileRead(PTSPath, _linesToRead, (int)_readOneLineInEveryX, DEBUG_Z_IS_UP);
                    yield break;
                }
                DownloadPTSFile();
            }
            else
            {
                DownloadPTSFile();
            }

            // Wait until file is created
            do
            {
                // A fresh FileInfo is needed because Exists is captured when the object is
                // created.
                ptsFile = new FileInfo(PTSPath);
                yield return new WaitForSeconds(0.5f);
            } while (!ptsFile.Exists);

            // Wait until file is done downloading
            do
            {
                // Refresh is needed because Length is cached. The loop ends only when the length
                // equals the expected size exactly.
                ptsFile.Refresh();
                yield return new WaitForSeconds(0.5f);
            } while (ptsFile.Length != _PTSFileContainer.FileSize);

            // Runs alongside CheckDownload; both poll the same file independently.
            _pointCloudFileReader.StartFileRead(PTSPath, _linesToRead, (int)_readOneLineInEveryX, DEBUG_Z_IS_UP);
        }

        #endregion Open File(s)

        #region End-of-File-Read Subscription

        private IEnumerator StartRenderProcess()
        {
            UnityEngine.Debug.Log("In StartRenderProcess");

            // Resets the counter before the next read, since it is never cleared elsewhere.
            _pointCloudFileReader.GoodLinesRead = 0;
            // Waits half a second before building meshes, which happens in one frame on the main
            // thread.
            yield return new WaitForSeconds(0.5f);
            _PCM.CreateMeshes();
            OnRenderComplete();
            // Runs after OnRenderComplete, so the mesh lists are cleared only once bounds have
            // been read and reset.
            _PCM.CleanMemory();
        }

        #endregion End-of-File-Read Subscription

        #region Download Subscription

        /// <summary>
        /// Polls every 0.1 seconds. A missing file is treated as not yet started rather than as an
        /// error.
        /// </summary>
        private IEnumerator CheckDownload(long fileSize)
        {
            PointCloudUI pointCloudUI = PointCloudUI.Instance;
            bool downloadFinished = false;
            while (!_cancelDownload && !downloadFinished)
            {
                if (File.Exists(PTSPath))
                {
                    var info = new FileInfo(PTSPath);
                    var len = info.Length;
                    if (len == fileSize)
                    {
                        // Only the UI is restored here; the read itself is started by OpenPTSFile
                        // when it sees the same length.
                        downloadFinished = true;
                        pointCloudUI.SetProgressPanelProgress(1);
                        LoadingState = LoadState.Waiting;
                        pointCloudUI.SetStartButtonActive(true);
                        pointCloudUI.SetFileReadOptionsGroupInteractable(true);
                    }
                    else
                    {
                        // Shown in whole mebibytes; for example 52428800 of 104857600 bytes shows
                        // 50/100MB at progress 0.5.
                        pointCloudUI.SetProgressPanelProgress((float)len / fileSize);
                        // Integer division truncates; for example, 1572864 bytes shows as 1MB.
                        pointCloudUI.SetProgressPanelMessage($"Downloading: {(len / 1024 / 1024)}/{(fileSize / 1024 / 1024)}MB");
                        yield return new WaitForSeconds(0.1f);
                    }
                }
                else
                {
                    yield return new WaitForSeconds(0.1f);
                }
            }

            if (_cancelDownload)
            {
                UnityEngine.Debug.LogWarning($"CheckDownload while loop was cancelled");
                // Forces the bar to full so it does not stay at a partial value after cancelling.
                pointCloudUI.SetProgressPanelProgress(1);
            }
        }

        #endregion Download Subscription

        #region Unity Functions

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            var pointCloudUI = PointCloudUI.Instance;
            if (pointCloudUI != null)
            {
                switch (LoadingState)
                {
                    // GoodLinesRead counts only lines with a recognised field count, so skipped
                    // lines keep the bar below 1.
                    case LoadState.ProcessingPoints:
                        // Progress is good lines over sampled lines; for example 1000 lines read
                        // one in 4 expects 250 points.
                        pointCloudUI.SetProgressPanelProgress(_pointCloudFileReader.GoodLinesRead / (_pointCloudFileReader.NoOfLinesToRead / (float)_readOneLineInEveryX));
                        pointCloudUI.SetProgressPanelMessage($"{_pointCloudFileReader.GoodLinesRead} / {_pointCloudFileReader.NoOfLinesToRead / _readOneLineInEveryX} Points Read");
                        break;
                    case LoadState.Rendering:
                        pointCloudUI.SetProgressPanelProgress(1);
                        break;
                }
            }

            // Cleared before starting so the render coroutine runs once per completed read.
            if (_startRenderNextFrame)
            {
                _startRenderNextFrame = false;
                StartCoroutine(StartRenderProcess());
            }
        }

        /// <summary>
        /// Stops background parsing so worker threads do not keep adding points after the
        /// application exits.
        /// </summary>
        private void OnApplicationQuit()
        {
            CancelAll();
        }

        #endregion Unity Functions
    }
}
