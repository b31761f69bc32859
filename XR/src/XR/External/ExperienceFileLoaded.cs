/*
 * Loads experience zip files on a background thread. ExperienceData holds the selected experience
 * and model id as static state that the single-file path reads, so it must be set before loading
 * starts. Each constructor wires a BackgroundWorker to one of two work methods, and
 * LoadInBackground starts it. The work method gets file paths from FileCacheManager and hands them
 * to the IExperienceFileLoader. The caller polls IsComplete, IsError and Error, which the worker
 * thread sets.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace XR.External
{
    /// <summary>
    /// Process-wide selection, read by LoadExperienceFile and by BaseSaveExperienceManager when it
    /// overwrites a save.
    /// </summary>
    public static class ExperienceData
    {
        public static Experience Experience { get; set; }

        public static Guid ModelId { get; set; }

        public static bool HonourHeightOffset { get; set; }
    }

    public class ExperienceFileLoaded
    {
        readonly FileCacheManager _cacheManager;

        readonly System.ComponentModel.BackgroundWorker _worker;
        
        readonly IExperienceFileLoader _loader;

        /// <summary>
        /// If the experience is already downloaded we can directly pull the file path name 
        /// </summary>
        /// <param name="tallafenPath">If we already have the local model downloaded and know the file path/name of the file, just pass it to the loader</param>
        public ExperienceFileLoaded(IExperienceFileLoader loader, bool forceDownload = false, string tallafenPath = "")
        {
            _loader = loader;
            _cacheManager = XR.General.Managers.Get<FileCacheManager>();

            _worker = new System.ComponentModel.BackgroundWorker();
            _worker.DoWork += (s, e) => LoadExperienceFile(forceDownload, tallafenPath);
            _worker.WorkerSupportsCancellation = true;
        }
        
        /// <summary>
        /// Loads several experiences of one model together; modelId is passed in rather than read
        /// from ExperienceData.
        /// </summary>
        public ExperienceFileLoaded(IExperienceFileLoader loader, Guid modelId, System.Collections.Generic.List<Experience> experienceFiles,
            DateTime modifiedDate, bool forceDownload = false)
        {
            _loader = loader;
            _cacheManager = XR.General.Managers.Get<FileCacheManager>();

            _worker = new System.ComponentModel.BackgroundWorker();
            _worker.DoWork += (s, e) => LoadExperienceFiles(modelId, experienceFiles, modifiedDate, forceDownload);
            _worker.WorkerSupportsCancellation = true;
        }

        public bool IsComplete { get; private set; }
        public bool IsError { get; private set; }
        public bool WasCancelled { get; private set; }
        public string Error { get; private set; }
        /// <summary>
        /// Reports the shared cache manager's progress, whatever download it is running.
        /// </summary>
        public float Progress => _cacheManager.Progress;
        public bool IsProcessing { get; private set; }
        public string ZipFileName { get; private set; }
        public System.Collections.Generic.List<string> ZipFileNames { get; private set; }

        /// <summary>
        /// BackgroundWorker throws InvalidOperationException on a second RunWorkerAsync while it is
        /// still busy, so each instance runs one load at a time.
        /// </summary>
        public void LoadInBackground()
        {
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Marks the load complete and cancelled at once so a polling caller can stop waiting;
        /// CancelAsync only requests cancellation, and the work methods here do not poll for it.
        /// </summary>
        public void CancelLoad()
        {
            _worker.CancelAsync();
            WasCancelled = true;
            IsComplete = true;
        }

        /// <summary>
        /// Picks the source in this order: an explicit tallafenPath is used directly. Otherwise an
        /// experience with an empty name is fetched by model, id and file only, while a named one
        /// also passes its modified date and forceDownload.
        /// </summary>
        void LoadExperienceFile(bool forceDownload, string tallafenPath = "")
        {
            try
            {
                IsProcessing = true;
                //Get experience file
                if (String.IsNullOrEmpty(tallafenPath))
                {
                    if (String.IsNullOrEmpty(ExperienceData.Experience.Name))
                    {
                        ZipFileName = _cacheManager.RequestExperience(ExperienceData.ModelId,
                            ExperienceData.Experience.Id, ExperienceData.Experience.File);
                    }
                    else
                    {

                        ZipFileName = _cacheManager.RequestExperience(ExperienceData.ModelId, ExperienceData.Experience.File,
                            ExperienceData.Experience.Id, ExperienceData.Experience.ModifiedDate, forceDownload);
                    }

                }
                else
                {
                    ZipFileName = tallafenPath;
                }
                // A null path from the cache manager means the file could not be obtained, and the
                // loader is not called.
                if (ZipFileName == null)
                {
                    IsError = true;
                    Error = "The experience file is not available at this time.\n\nPlease try again later.";
                }
                else
                {
                    if (_loader.LoadFromZip(ZipFileName, out var error) == false)
                    {
                        IsError = true;
                        // The loader's own message is preferred; the generic text is used only
                        // when the loader gives none.
                        Error = String.IsNullOrEmpty(error) ? "The experience file could not be loaded." : error;
                    }
                }
            }
            catch (Exception ex)
            {
                IsError = true;
                Error = "The experience file is not available at this time.\n\n" + ex.Message;
            }
            finally
            {
                // Set in finally so that a caller polling IsComplete is released after success,
                // failure or exception alike.
                IsComplete = true;
            }
        }

        void LoadExperienceFiles(Guid modelId,
            System.Collections.Generic.List<Experience> experienceFiles,
            DateTime modifiedDate,
            bool forceDownload,
            string tallafenPath = "")
        {
            try
            {
                IsProcessing = true;

                //Get experience file
                ZipFileNames = new System.Collections.Generic.List<string>();
                // Files that cannot be fetched are skipped rather than failing the batch: if three
                // experiences are requested and one returns null, the other two go to
                // LoadFromZips.
                for (int i = 0; i < experienceFiles.Count; i++)
                {
                    string file = _cacheManager.RequestExperience(modelId, experienceFiles[i].Id, experienceFiles[i].File);
                    if (!String.IsNullOrEmpty(file))
                    {
                        ZipFileNames.Add(file);
                    }
                }

                // An error is raised only when not a single file was obtained.
                if (ZipFileNames.Count == 0)
                {
                    IsError = true;
                    Error = "The experience file is not available at this time.\n\nPlease try again later.";
                }
                else
                {
                    if (_loader.LoadFromZips(ZipFileNames, out var error) == false)
                    {
                        IsError = true;
                        Error = String.IsNullOrEmpty(error) ? "The experience file could not be loaded." : error;
                    }
                }
            }
            catch (Exception ex)
            {
                IsError = true;
                Error = "The experience file is not available at this time.\n\n" + ex.Message;
            }
            finally
            {
                IsComplete = true;
            }
        }
    }
}
