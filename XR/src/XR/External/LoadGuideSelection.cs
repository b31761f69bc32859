using System;
using System.ComponentModel;
using UnityEngine;
using XR;
using XR.General;

namespace XR.External
{
    /// <summary>
    /// Fetches the guide list on a BackgroundWorker; callers poll IsComplete, then read Guides,
    /// IsError or WasCancelled.
    /// </summary>
    class LoadGuideSelection
    {
        readonly FileCacheManager _cacheManager;    // The cache manager
        readonly BackgroundWorker _worker;          // The backround worker responsible for getting file details

        bool _useCache = false;             // Should the guides be loaded from the cache
        bool _forceRefresh = true;			// Should the guides in the cache get refreshed from the service or not.

		public LoadGuideSelection()
        {
			// In a constructor _worker is always null at this point, so this early return never
			// happens.
			if (_worker != null && _worker.IsBusy)
			{
				return;
			}

            _cacheManager = Managers.Get<FileCacheManager>();			
            
			_worker = new BackgroundWorker();
			_worker.DoWork += (s, e) => { GetGuides(); };
			_worker.WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// Is the update complete?
        /// </summary>
        public bool IsComplete { get; private set; } = false;

        /// <summary>
        /// Did an error occur doing the update
        /// </summary>
        public bool IsError { get; private set; } = false;

        /// <summary>
        /// Was the operation cancelled
        /// </summary>
        public bool WasCancelled { get; private set; } = false;

        /// <summary>
        /// The details of the error that occurred
        /// </summary>
        public string Error { get; private set; } = null;

        /// <summary>
        /// How far through is the download
        /// </summary>
        public float Progress => _cacheManager.Progress;

        /// <summary>
        /// Is the update actually processing files
        /// </summary>
        public bool IsProcessing { get; private set; } = false;

		/// <summary>
		/// Returns the result of the request
		/// </summary>
		public Guide[] Guides { get; private set; }

		/// <summary>
		/// Request the guides list in background
		/// </summary>
		public void LoadInBackground(bool forceRefresh)
        {
            _useCache = false;
            _forceRefresh = forceRefresh;

			_worker.RunWorkerAsync();
        }

        /// <summary>
        /// Request the guides list in background and load from the downloaded cace if availale
        /// </summary>
        public void LoadFromCacheInBackground(bool forceRefresh)
        {
            // Reads the cache only when guides are already cached; GetGuides then overrides this
            // from the offline state.
            _useCache = _cacheManager.HasCachedGuides;
            _forceRefresh = forceRefresh;
			
			_worker.RunWorkerAsync();
        }

		/// <summary>
		/// Cancels the load.
		/// </summary>
		public void CancelLoad()
        {
            _worker.CancelAsync();
			WasCancelled = true;
			IsComplete = true;
		}
		
		#region Get methods
		
		/// <summary>
		/// Online, the cache choice is always replaced by a fresh download; offline, the cache is
		/// always used.
		/// </summary>
		private void GetGuides()
        {
            if (!BaseLicensingManager.Instance.IsWorkingOffline)
            {
                _useCache = false;

                if (BaseLicensingManager.Instance.UserBasedLicensing)
                {
                    if (!BaseLicensingManager.Instance.IsGuidesAuthorAvailable && !BaseLicensingManager.Instance.IsGuidesOperatorAvailable)
                    {
                        // With guides unlicensed or unsupported, this returns before the try
                        // block, so IsComplete is never set and a poller waits forever.
                        return;
                    }
                }
                else if (!PreferenceManager.Instance.GuidesSupport)
                {
                    return;
                }
            }
            else
            {
                _useCache = true;
            }

			try
			{
                // Download the the list of guides if OK to do so
                if (!_useCache)
                {
                    // The download completes before RequestGuides below reads the result.
                    _cacheManager.DownloadGuides(_forceRefresh);
                }

                // Flag as processing
                IsProcessing = true;

                // Get the file list
                Guides = _cacheManager.RequestGuides();

				if (Guides == null)
				{
				    // A null result from the cache is reported as cancelled rather than as an
				    // error, because no download was attempted.
				    if (_useCache)
				    {
				        WasCancelled = true;
                    }
                    else
                    {
						IsError = true;
						Error = "The guide selection is not available at this time.\n\nPlease try again later.";
					}
				}
			}
			catch (Exception e)
			{
				IsError = true;
				Error = "The guide selection is not available at this time.\n\n" + e.Message;
			}
			finally
			{
				// Flag as complete
				IsComplete = true;
			}
        }
        #endregion
    }
}
