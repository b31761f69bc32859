using System;
using System.ComponentModel;
using UnityEngine;
using XR;
using XR.General;

namespace XR.External
{
	/// <summary>
	/// Loads one experience zip on a BackgroundWorker; callers poll IsComplete and then read
	/// IsError and Error, since no completion event is raised.
	/// </summary>
	public class GuideFileLoader
	{
		readonly FileCacheManager _cacheManager;    // The cache manager
		readonly BackgroundWorker _worker;          // The backround worker responsible for getting file details

		private readonly IExperienceFileLoader		_loader;

		public GuideFileLoader(IExperienceFileLoader loader, string zipFileName)
        {
			_loader = loader;
			ZipFileName = zipFileName;

            _cacheManager = Managers.Get<FileCacheManager>();
            
			_worker = new BackgroundWorker();
			// The work runs off the main thread, so the status properties are written from the
			// worker thread and read by the poller.
			_worker.DoWork += (s, e) => { LoadExperienceFile(); };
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
		/// The file to get files from
		/// </summary>
		public string ZipFileName { get; private set; }

        /// <summary>
        /// Request the cad file list in background
        /// </summary>
        public void LoadInBackground()
        {
            // RunWorkerAsync throws if the worker is still busy, so this must not be called again
            // before the previous load finishes.
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Cancels the load.
        /// </summary>
        public void CancelLoad()
        {
            // This only requests cancellation; LoadExperienceFile never checks for it, so the load
            // may keep running after IsComplete is already true.
            _worker.CancelAsync();
			WasCancelled = true;
			IsComplete = true;
		}
        
        #region Get methods

        private void LoadExperienceFile()
		{
			try
			{
				// Flag as processing
				IsProcessing = true;

				if (ZipFileName == null)
				{
					IsError = true;
					Error = "The experience file is not available at this time.\n\nPlease try again later.";
				}
				else
				{
					if (!_loader.LoadFromZip(ZipFileName, out string error))
					{
						IsError = true;
						// When the loader reports no message, a generic one is used so Error is
						// never empty on failure.
						Error = string.IsNullOrEmpty(error) ? "The experience file could not be loaded." : error;
					}
				}
			}
			catch (Exception e)
			{
				IsError = true;
				Error = "The experience file is not available at this time.\n\n" + e.Message;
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
