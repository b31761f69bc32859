/*
 * Fetches the list of CAD models on a background thread through FileCacheManager. A load call
 * starts the worker. GetModels downloads the model list unless the licensing manager reports
 * offline working, then reads the models from the cache, while the caller polls IsComplete,
 * IsError and Models.
 */
using System;

namespace XR.External
{
    class LoadModelSelection
    {
        readonly FileCacheManager _cacheManager;

        readonly System.ComponentModel.BackgroundWorker _worker;

        private bool _useCache;
        /// <summary>
        /// Starts as true, so a download refreshes unless a load call passes false.
        /// </summary>
        private bool _forceRefresh = true;
        
        public LoadModelSelection()
        {
            if (_worker != null && _worker.IsBusy)
                return;

            _cacheManager = XR.General.Managers.Get<FileCacheManager>();

            _worker = new System.ComponentModel.BackgroundWorker();
            _worker.DoWork += (s, e) => GetModels();
            _worker.WorkerSupportsCancellation = true;
        }

        public bool IsComplete { get; private set; }
        public bool IsError { get; private set; }
        public bool WasCancelled { get; private set; }
        public string Error { get; private set; }
        public float Progress => _cacheManager.Progress;
        public bool IsProcessing { get; private set; }
        public CADFile[] Models { get; private set; }

        public void LoadInBackground(bool forceRefresh)
        {
            _useCache = false;
            _forceRefresh = forceRefresh;
            _worker.RunWorkerAsync();
        }

        public void LoadFromCacheInBackground(bool forceRefresh)
        {
            _useCache = _cacheManager.HasCachedModels;
            _forceRefresh = forceRefresh;
            _worker.RunWorkerAsync();
        }
        
        public void CancelLoad()
        {
            _worker.CancelAsync();
            WasCancelled = true;
            IsComplete = true;
        }

        void GetModels()
        {
            // Whether to download is decided here from the offline state, replacing the value set
            // by LoadInBackground or LoadFromCacheInBackground: when online the list is always
            // downloaded first, and when offline only the cache is read.
            if (!XR.General.BaseLicensingManager.Instance.IsWorkingOffline)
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
                    _cacheManager.DownloadModels(_forceRefresh);
                }
                
                IsProcessing = true;

                Models = _cacheManager.RequestModels();

                // A null result gives an error whose text depends on the web client: when it is
                // disabled the message points at the cache, and when it is enabled the message
                // asks the user to retry.
                if (Models == null)
                {
                    IsError = true;
                    if (WebClientManager.Instance.IsEnabled == false)
                    {
                        Error = "No Models are available in the Cache";
                    }
                    else
                    {
                        Error = "No Models are available.\n\nPlease try again later.";
                    }
                }
            }
            catch (Exception ex)
            {
                IsError = true;
                Error = "The model selection is not available at this time.\n\n" + ex.Message;
            }
            finally
            {
                // Set in finally so polling callers are released even after an exception.
                IsComplete = true;
            }
        }
    }
}
