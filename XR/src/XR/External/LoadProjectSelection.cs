/*
 * Callers start the worker with LoadInBackground and then poll the properties, since GetProjects
 * reports only through IsComplete, IsError, Error and Projects. Progress reads the cache manager's
 * own progress value.
 */
using System;

namespace XR.External
{
    /// <summary>
    /// Fetches the project folder list on a BackgroundWorker, downloading first unless working
    /// offline.
    /// </summary>
    class LoadProjectSelection
    {
        readonly FileCacheManager _cacheManager;

        readonly System.ComponentModel.BackgroundWorker _worker;

        /// <summary>
        /// Each LoadInBackground call overwrites this before the worker starts.
        /// </summary>
        private bool _forceRefresh = true;

        public LoadProjectSelection()
        {
            _cacheManager = XR.General.Managers.Get<FileCacheManager>();

            _worker = new System.ComponentModel.BackgroundWorker();
            _worker.DoWork += (s, e) => GetProjects();
            _worker.WorkerSupportsCancellation = true;
        }

        public bool IsComplete { get; private set; }
        public bool IsError { get; private set; }
        public bool WasCancelled { get; private set; }
        public string Error { get; private set; }
        public float Progress => _cacheManager.Progress;
        public bool IsProcessing { get; private set; }
        public ProjectFolder[] Projects { get; private set; }

        public void LoadInBackground(bool forceRefresh)
        {
            _forceRefresh = forceRefresh;
            // BackgroundWorker throws InvalidOperationException if this runs while an earlier call
            // is still busy.
            _worker.RunWorkerAsync();
        }

        public void CancelLoad()
        {
            // CancelAsync only raises a request flag, and GetProjects runs on. IsComplete is set
            // here so a poller stops waiting at once.
            _worker.CancelAsync();
            WasCancelled = true;
            IsComplete = true;
        }

        void GetProjects()
        {
            try
            {
                // Offline, only the cached folder list is read.
                if (!XR.General.BaseLicensingManager.Instance.IsWorkingOffline)
                {
                    _cacheManager.DownloadProjects(_forceRefresh);
                }

                // This is set only after the download step, so it marks the read from the cache.
                IsProcessing = true;

                Projects = _cacheManager.RequestProjectFolders();

                // Only a null list counts as an error; an empty array does not.
                if (Projects == null)
                {
                    IsError = true;
                    Error = "No Projects are available.\n\nPlease try again later.";
                }
            }
            catch (Exception ex)
            {
                IsError = true;
                Error = "The project selection is not available at this time.\n\n" + ex.Message;
            }
            finally
            {
                // This runs in finally, so it is set after success, error or exception alike.
                IsComplete = true;
            }
        }
    }
}
