/*
 * Loads the panoramic listing on a BackgroundWorker and exposes the outcome through polled
 * properties. IsComplete turns true when the load ends for any reason, IsError and Error describe
 * failures, and PanoramicFiles holds the result. The worker downloads the listing through
 * FileCacheManager when online and then parses the cached listing file.
 */
using System;
using System.ComponentModel;
using XR.General;


namespace XR.External
{
    internal class LoadPanoramicSelection
    {
        private readonly FileCacheManager _cacheManager;
        private readonly BackgroundWorker _worker;

        public bool IsComplete { get; private set; }
        public bool IsError { get; private set; }
        public bool WasCancelled { get; private set; }
        public string Error { get; private set; }
        public float Progress => _cacheManager.Progress;
        public bool IsProcessing { get; private set; }
        public PanoramicFile[] PanoramicFiles { get; private set; }

        private bool _useCache;
        private bool _returnHomeError;
        private bool _forceRefresh = true;

        public bool ReturnHomeError => _returnHomeError;

        /// <summary>
        /// Each instance owns one worker, so only one load runs per instance. Calling a Load method
        /// again while it is busy makes RunWorkerAsync throw InvalidOperationException.
        /// </summary>
        public LoadPanoramicSelection()
        {
            // Don't start a new background load if one is already in progress.
            if (_worker is not null and {IsBusy: true})
                return;

            _cacheManager = Managers.Get<FileCacheManager>();

            _worker = new BackgroundWorker();
            _worker.DoWork += (s, e) => { GetPanoramics(); };
            _worker.WorkerSupportsCancellation = true;
        }

        public void LoadInBackground(bool forceRefresh)
        {
            _useCache = false;
            _forceRefresh = forceRefresh;
            _worker.RunWorkerAsync();
        }

        public void LoadFromCacheInBackground(bool forceRefresh)
        {
            _useCache = _cacheManager.HasCachedPanoramics;
            _forceRefresh = forceRefresh;
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Sets WasCancelled and IsComplete at once, without waiting for the worker to stop, so
        /// pollers stop waiting immediately.
        /// </summary>
        public void CancelLoad()
        {
            _worker.CancelAsync();
            WasCancelled = true;
            IsComplete = true;
        }

        /// <summary>
        /// Offline mode alone decides whether to download: online always fetches the listing first,
        /// and offline only reads the cached file. This overrides the _useCache value set by the
        /// Load methods.
        /// </summary>
        private void GetPanoramics()
        {
            if (!BaseLicensingManager.Instance.IsWorkingOffline)
            {
                _useCache = false;
            }
            else
            {
                _useCache = true;
            }
            
            try
            {
                if (!_useCache)
                {
                    _cacheManager.DownloadPanoramics(_forceRefresh);
                }
                
                // Turns true once any download is done and the cached listing is being parsed.
                IsProcessing = true;
                PanoramicFiles = _cacheManager.RequestPanoramics();

                // Null means the listing file is missing, unreadable or has no NonProcFile
                // element. When the web client is disabled, ReturnHomeError is also set.
                if (PanoramicFiles == null)
                {
                    IsError = true;
                    if (WebClientManager.Instance.IsEnabled)
                    {
                        Error = "No Panoramics are available.\n\nPlease try again later.";
                    }
                    else
                    {
                        Error = "No Panoramics are available in the Cache";
                        _returnHomeError = true;
                    }
                }
            }
            catch (Exception e)
            {
                // Download failures from DownloadPanoramics end up here, with the exception
                // message appended to Error.
                IsError = true;
                Error = $"The panoramic selection is not available at this time.\n\n{e.Message}";
            }
            finally
            {
                IsComplete = true;
            }
        }
    }
}
