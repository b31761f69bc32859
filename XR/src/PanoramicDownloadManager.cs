/*
 * Downloads a panoramic package to a local path and, once the file is complete, hands it to
 * PanoramicManager. ForceStart runs a coroutine that starts a download unless the package is
 * flagged as cached or a file of the expected size is already there. It then polls every half
 * second until the file exists and its length equals the container's FileSize. Completion sets a
 * flag that Update reads on the next frame to call ProcessPanoramicPackage. Meanwhile a
 * CheckDownload coroutine feeds the progress indicator until the sizes match or CancelDownload
 * sets the shared cancel flag.
 */
using Ionic.Zip;
using System;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using XR.External;
using XR.General;

public class PanoramicDownloadManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake with no check, so the last instance to wake is the one other code reaches.
    /// </summary>
    public static PanoramicDownloadManager Instance { get; private set; }

    /// <summary>
    /// Package metadata: its FileSize is the byte count that every wait loop compares against, and
    /// its Name appears in the progress text, so it must be set before ForceStart or Download.
    /// </summary>
    CADFile _panoramaPackageContainer;
    public CADFile PanoramaPackageFileContainer
    {
        get { return _panoramaPackageContainer; }
        set { _panoramaPackageContainer = value; }
    }

    /// <summary>
    /// Local file the package is written to and polled at; it is also passed to PanoramicManager as
    /// the zip to extract.
    /// </summary>
    string _packagePath;
    public string PackagePath
    {
        get { return _packagePath; }
        set { _packagePath = value; }
    }

    /// <summary>
    /// Set by CancelDownload; CheckDownload loops end when they see it.
    /// </summary>
    bool _cancelDownload;

    public LoadState LoadingState { get; set; }

    public enum LoadState
    {
        Waiting,
        LoadingFile,
        ProcessingPoints,
        Rendering,
        Downloading
    }

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        CancelAll();
    }

    /// <summary>
    /// Defers ProcessPanoramicPackage from OnFileReadCompleted to the following Update, so it runs
    /// after the RefreshView call made in that same method.
    /// </summary>
    bool _startPanoramicNextFrame = false;
    void Update()
    {
        if (_startPanoramicNextFrame)
        {
            _startPanoramicNextFrame = false;
            PanoramicManager.Instance.ProcessPanoramicPackage(_packagePath, true);
        }
    }
    
    public void ForceStart()
    {
        StartCoroutine(OpenPanoramicPackageFile());
    }

    public void DownloadPanoramaPackageFile()
    {
        Download(PanoramaPackageFileContainer.FileSize);
        // The cache request runs on a BackgroundWorker, so this method returns without waiting for
        // the request to finish.
        var bw = new System.ComponentModel.BackgroundWorker();
        bw.DoWork += new System.ComponentModel.DoWorkEventHandler((s, e) =>
        {
            XR.General.Managers.Get<FileCacheManager>().RequestPanorama(PanoramicFileFromCADFile(_panoramaPackageContainer));
        });
        bw.RunWorkerAsync();

        Download(_panoramaPackageContainer.FileSize);
    }

    public void DownloadPanoramaFileToCache(PanoramicFile file, Action cacheDataCallback, Action<float> progressCallback = null)
    {
        // Each progress value is forwarded through MainThreadInvoker so the callback runs on the
        // main thread; with no callback, no Progress object is made.
        var progress = (progressCallback == null) ? null : new Progress<float>(p =>
        {
            MainThreadInvoker.Invoke(() =>
            {
                progressCallback(p);
            });
        });

        // Wait blocks the calling thread until the download task finishes.
        Task.Run(() => WebClientManager.Instance.DownloadPanoramaPackageAsync(file.Id, _packagePath, cacheDataCallback, progress)).Wait();
    }

    IEnumerator OpenPanoramicPackageFile()
    {
        // When the package is flagged as found in the cache, both wait loops are skipped and
        // processing starts at once.
        if (!ApplicationManager.Instance.FoundPanoramaInCache)
        {
            System.IO.FileInfo panoramicPackage = new System.IO.FileInfo(_packagePath);
            if (System.IO.File.Exists(_packagePath))
            {
                // A file whose length differs from the expected size, such as a partial earlier
                // download, is fetched again; a file of the right size is reused.
                if (panoramicPackage.Length != _panoramaPackageContainer.FileSize)
                {
                    DownloadPanoramaPackageFile();
                }
            }
            else
            {
                DownloadPanoramaPackageFile();
            }

            // The FileInfo is rebuilt on each pass until the file appears, checked at half-second
            // intervals.
            do
            {
                panoramicPackage = new System.IO.FileInfo(_packagePath);
                yield return new WaitForSeconds(0.5f);
            }
            while (!panoramicPackage.Exists);

            // Refresh re-reads the length; the loop ends only on an exact byte match with
            // FileSize, so a file that never reaches that size keeps the coroutine waiting.
            do
            {
                panoramicPackage.Refresh();
                yield return new WaitForSeconds(0.5f);
            }
            while (panoramicPackage.Length != _panoramaPackageContainer.FileSize);
        }
        OnFileReadCompleted();
    }

    void OnFileReadCompleted()
    {
        Debug.Log("In OnFileReadCompleted");
        _startPanoramicNextFrame = true;
        //Trigger the load panorama only after the models were refreshed
        InteractionMenuManager.Instance.SelectModelViewModel.RefreshView(true);
    }

    public void Download(long fileSize)
    {
        InteractionMenuManager.Instance.ProgressIndicatorInterface.ShowProgress(string.Format("Downloading {0}", PanoramaPackageFileContainer.Name));
        InteractionMenuManager.Instance.ProgressIndicatorInterface.SetProgress(0);
        StartCoroutine(CheckDownload(fileSize));
    }

    IEnumerator CheckDownload(long fileSize)
    {
        bool downloadFinished = false;
        // Sizes are compared in whole 100000-byte units: with fileSize 5,000,000, hundredPercent
        // is 50, and a 2,500,000-byte file gives 25 / 50 = 0.5.
        float hundredPercent = fileSize / 100000;
        while (!_cancelDownload && !downloadFinished)
        {
            if (System.IO.File.Exists(_packagePath))
            {
                long CurrentFileSize = new System.IO.FileInfo(_packagePath).Length;

                float Percentile = (CurrentFileSize / 100000) / hundredPercent;

                InteractionMenuManager.Instance.ProgressIndicatorInterface.SetProgress(Percentile);

                // Only an exact size match sets progress to 1 and ends the loop; otherwise the
                // file is checked again every 0.1 seconds.
                if (CurrentFileSize == fileSize)
                {
                    InteractionMenuManager.Instance.ProgressIndicatorInterface.SetProgress(1);
                    downloadFinished = true;
                    yield break;
                }
                else
                {
                    yield return new WaitForSeconds(0.1f);
                }
            }
            else
            {
                yield return new WaitForSeconds(0.1f);
            }
        }
    }

    public void CancelAll()
    {
        CancelDownload();
    }

    public void CancelDownload()
    {
        if(!_cancelDownload)
        {
            _cancelDownload = true;
        }
    }

    /// <summary>
    /// Wraps a panoramic file as a CADFile with a ".tallafen" suffix on the name and a single
    /// PanoramicImages experience; PanoramicFileFromCADFile removes the suffix again.
    /// </summary>
    public static CADFile CADFileFromPanoramic(PanoramicFile panoramic)
    {
        var copyFile = new CADFile();
        copyFile.FileSize = panoramic.FileSize;
        copyFile.Id = panoramic.Id;
        copyFile.Name = panoramic.Name + ".tallafen";
        copyFile.Folder = panoramic.Folder;
        copyFile.FolderId = panoramic.FolderId;
        copyFile.Experiences = new Experience[]
        {
            new Experience()
            {
                Type = "PanoramicImages",
                Name = panoramic.Name
            }
        };
        copyFile.ModifiedDate = panoramic.ModifiedDate;
        copyFile.IsPanoramic = true;
        return copyFile;
    }

    /// <summary>
    /// Reverses CADFileFromPanoramic for the shared fields; Experiences and IsPanoramic are not
    /// carried over.
    /// </summary>
    public static PanoramicFile PanoramicFileFromCADFile(CADFile cadFile)
    {
        var nonTallafenName = cadFile.Name;
        // Cuts at the first ".tallafen", so "a.tallafen.b.tallafen" becomes "a" and not "a.tallafen.b".
        if (nonTallafenName.EndsWith(".tallafen"))
        {
            nonTallafenName = nonTallafenName.Substring(0, nonTallafenName.IndexOf(".tallafen"));
        }

        return new PanoramicFile()
        {
            Id = cadFile.Id,
            Name = nonTallafenName,
            FileSize = cadFile.FileSize,
            Folder = cadFile.Folder,
            FolderId = cadFile.FolderId,
            ModifiedDate = cadFile.ModifiedDate
        };
    }

    void OnApplicationQuit()
    {
        CancelAll();
    }
}
