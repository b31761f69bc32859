/*
 * Keeps a local file cache of CAD models, experiences, outputs, templates and the project and
 * model list XML files under a root folder, and hands per-server bookkeeping to a
 * ServerCacheManager. Most request methods build a path under CachePath, compare the file's UTC
 * last-write time with a supplied date, and block on a WebClientManager download task when the
 * file is stale or missing. After a download they stamp the date onto the file and register it
 * through a callback that builds a cached-file record. _isDownloading is raised around each
 * download, and _progressStream is set only while the list XML is being read, so IsDownloading and
 * Progress can be polled. The constructor creates the folders, builds the ServerCacheManager,
 * links itself to licensing and subscribes to connection changes, and the finalizer removes that
 * subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
using XR.General;
using XR.ManageCache;
using XR.MetaData;
using XR.Utility;

namespace XR.External
{
    /// <summary>
    /// Subclasses can override RequestCADModel, RequestModels and GetFileCachedStatus, and can read
    /// the protected fields below.
    /// </summary>
    public abstract class BaseFileCacheManager
    {
        /// <summary>
        /// Root "&lt;path&gt;/cache". Per-server cache folders are expected beneath it, and loose
        /// files directly inside it count as the old cache layout.
        /// </summary>
        private readonly string _cachePath;
        private readonly string _persistentDataPath;
        protected readonly string _altCachePath;
        private readonly string _customMaterialsFile;
        /// <summary>
        /// Plain bool, set true just before a download and reset in a finally block. It is not
        /// locked, so overlapping requests can clear it while another download is still running.
        /// </summary>
        protected bool _isDownloading;
        /// <summary>
        /// Non-null only while RequestProjectFolders or RequestModels is deserializing a list file.
        /// It is still null when passed to the ServerCacheManager constructor.
        /// </summary>
        protected ProgressStream _progressStream;
        protected ServerCacheManager _serverCacheManager;

        /// <summary>
        /// ClearAllServerCaches always raises this, and ClearServerCache raises it only when the
        /// cleared cache was the current one.
        /// </summary>
        public Action CacheCleared;
        public Action CacheChanged;

        public BaseFileCacheManager(string path)
        {
            _cachePath = Path.Combine(path, "cache");
            _persistentDataPath = Application.persistentDataPath;

            // Alternative path for various stored things that aren't working
            // really nicely in the new standard cache system.
            _altCachePath = Path.Combine(path, "libraries");
            _customMaterialsFile = Path.Combine(_altCachePath, "customMaterials.dat");

            if (!Directory.Exists(_cachePath))
            {
                Directory.CreateDirectory(_cachePath);
            }

            if (!Directory.Exists(_altCachePath))
            {
                Directory.CreateDirectory(_altCachePath);
            }

            // Runs after both folders exist, so the ServerCacheManager can rely on _cachePath
            // being present.
            _serverCacheManager = new ServerCacheManager(this, _cachePath, _persistentDataPath, _progressStream);
            BaseLicensingManager.Instance.SetCacheLinking(this);

            // Hooks server connection changes so the active server cache follows the web client's
            // current server.
            ApplicationManager.Instance.TVPConnectionChanged += TVPConnectionChanged;
        }

        ~BaseFileCacheManager()
        {
            ApplicationManager.Instance.TVPConnectionChanged -= TVPConnectionChanged;
        }

        /// <summary>
        /// Only files lying directly in _cachePath count. Subfolders such as server caches are
        /// ignored, so the property is true only while loose old-style files remain.
        /// </summary>
        public bool IsOldCacheSystemDetected
        {
            get
            {
                DirectoryInfo cacheDirectory = new DirectoryInfo(_cachePath);
                return cacheDirectory.GetFiles().Length > 0;
            }
        }

        public string LastChecksum
        {
            get { return _serverCacheManager.LastChecksum; }
        }

        public bool HasCachedModels
        {
            get { return _serverCacheManager.HasCachedModels; }
        }

        public bool HasCachedProjects
        {
            get { return _serverCacheManager.HasCachedProjects; }
        }

        public string CachePath
        {
            get { return _serverCacheManager.CachePath; }
        }

        public string CustomMaterialsFileFullPath
        {
            get { return _customMaterialsFile; }
        }

        public bool IsDownloading
        {
            get { return _isDownloading; }
        }

        /// <summary>
        /// Returns the read fraction only while a list file is mid-read. For example, 0.4 gives
        /// 0.4, while a finished read at 1.0 or no read at all gives 0.
        /// </summary>
        public float Progress
        {
            get
            {
                // The worker clears the field when its read ends, so it is read once.
                ProgressStream progressStream = _progressStream;
                if (progressStream != null && progressStream.Progress < 1f)
                {
                    return progressStream.Progress;
                }

                return 0f;
            }
        }

        public List<ServerCacheHandler> ServerCacheHandlers
        {
            get { return _serverCacheManager.ServerCacheHandlers; }
        }

        public ServerCacheHandler CurrentServerCache
        {
            get { return _serverCacheManager.CurrentServerCache; }
        }

        public List<ServerCacheHandler> AllCachesWithContent
        {
            get { return _serverCacheManager.GetAllCachesWithContent(); }
        }

        /// <summary>
        /// Switches caches only when the web client is enabled, the licence is valid and a host
        /// name is set. The host name is passed as the cache alias.
        /// </summary>
        public void TVPConnectionChanged()
        {
            WebClientManager webClient = WebClientManager.Instance;
            if (webClient.IsEnabled && BaseLicensingManager.Instance.IsValid &&
                !string.IsNullOrEmpty(webClient.HostName))
            {
                ChangeServerCache(webClient.ServerID, webClient.HostName);
            }
        }

        public void ChangeServerCache(Guid serverID, string serverAlias)
        {
            _serverCacheManager.UseServerCache(serverID, serverAlias);
        }

        public void ChangeServerCache(ServerCacheHandler serverCacheHandler)
        {
            _serverCacheManager.UseServerCache(serverCacheHandler);
        }

        public void ClearAllServerCaches()
        {
            _serverCacheManager.ClearAllServerCaches();

            if (CacheCleared != null) CacheCleared();
        }

        /// <summary>
        /// Compares ServerIDs before clearing, so CacheCleared fires only when the cleared cache
        /// was the active one.
        /// </summary>
        public void ClearServerCache(ServerCacheHandler serverCacheHandler)
        {
            bool isCurrentCache = false;
            if (_serverCacheManager.CurrentServerCache != null &&
                _serverCacheManager.CurrentServerCache.ServerID == serverCacheHandler.ServerID)
            {
                isCurrentCache = true;
            }

            _serverCacheManager.ClearServerCache(serverCacheHandler, true);

            if (isCurrentCache && CacheCleared != null) CacheCleared();
        }

        public List<CachedFile> GetListOfAllCachedFiles()
        {
            return _serverCacheManager.GetListOfAllCachedFiles();
        }

        public void GetTotals(out int fileCount, out int size)
        {
            _serverCacheManager.GetTotals(out fileCount, out size);
        }

        /// <summary>
        /// The cache file is named by the model GUID alone. It counts as cached only when its UTC
        /// last-write time equals the requested date converted to UTC. The method returns the path
        /// if the file exists afterwards and null otherwise, and it reports 1 or -1 to the
        /// callback. Unlike the other request methods it has no catch block, so a download failure
        /// surfaces to the caller after _isDownloading is reset.
        /// </summary>
        public virtual string RequestCADModel(Guid id, DateTime date, Action<float> progressCallback = null)
        {
            string fileName = Path.Combine(CachePath, id.ToString());
            bool file_cached = false;

            // Conversion is needed because LastWriteTimeUtc is compared against it. A local 10:00
            // at UTC+2 is compared as 08:00 UTC.
            date = date.ToUniversalTime();
            if (File.Exists(fileName))
            {
                DateTime fileDate = new FileInfo(fileName).LastWriteTimeUtc;
                // This is exact equality, so any difference, even in sub-second ticks, causes a
                // re-download.
                file_cached = (date == fileDate);
                if (file_cached)
                {
                    VerboseDebug.Log("File cached: " + fileName);
                }
                else
                {
                    VerboseDebug.Log($"File out of date: {fileName} ({fileDate} != {date}).");
                }
            }
            else
            {
                VerboseDebug.Log("File not in cache: " + fileName);
            }

            if (!file_cached)
            {
                try
                {
                    _isDownloading = true;
                    // Passed into the download so the file gets registered once written. It
                    // fetches the model, with thumbnail, from the server to build the record.
                    Action cacheDataCallback = delegate
                    {
                        CADFile cadModel = GetModel(id, true);
                        CacheModelFile(cadModel, fileName);
                    };

                    // Wraps the caller's callback so each progress value is forwarded through
                    // MainThreadInvoker, since the download runs on a pool thread.
                    Progress<float> progress = (progressCallback == null) ? null : new Progress<float>(p =>
                    {
                        MainThreadInvoker.Invoke(() => progressCallback(p));
                    });
                    // Task.Run plus Wait blocks the calling thread until the download ends.
                    // Download exceptions arrive here wrapped in an AggregateException.
                    Task.Run(() => WebClientManager.Instance.DownloadCADModelAsync(id, fileName, cacheDataCallback, progress)).Wait();

                    // Update the cached time [as well as we can],
                    // according to the published date of the model.
                    if (File.Exists(fileName))
                    {
                        try
                        {
                            // Stamping the requested date means the next call with the same date
                            // matches and skips the download.
                            new FileInfo(fileName).LastWriteTimeUtc = date;
                        }
                        catch (Exception e)
                        {
                            Debug.LogWarning("[Cache] Exception setting date on file " + fileName + ": " + e.Message);
                        }
                    }
                    else
                    {
                        Debug.LogWarning("[Cache] Failed to download file: " + fileName);
                    }
                }
                finally
                {
                    _isDownloading = false;
                }
            }

            // Even if the file download failed, so it may not exist, we still return
            // the path. It may exist afterwards, if the file gets downloaded later.
            if (File.Exists(fileName))
            {
                // These final values go straight to the callback on the calling thread, not
                // through MainThreadInvoker.
                if (progressCallback != null) progressCallback(1);
                return fileName;
            }
            else
            {
                if (progressCallback != null) progressCallback(-1);
                return null;
            }
        }

        /// <summary>
        /// The file name is the model GUID string followed by experienceName, concatenated with no
        /// separator. forceDownload skips the date check. Every exception in the download block is
        /// swallowed, so failure simply yields null.
        /// </summary>
        public string RequestExperience(Guid modelID, string experienceName, Guid experienceID, DateTime date, bool forceDownload = false, Action<float> progressCallback = null)
        {
            // Generate a filename and check if it exists in the cache currently.

            string fileName = Path.Combine(CachePath, modelID.ToString() + experienceName);

            // Clear the out of date flag.
            date = date.ToUniversalTime();
            bool outOfDateExperience = true;
            if (File.Exists(fileName))
            {
                if (new FileInfo(fileName).LastWriteTimeUtc == date)
                {
                    outOfDateExperience = false;
                }
            }

            // Download the experience if needed.
            if (outOfDateExperience || forceDownload)
            {
                try
                {
                    _isDownloading = true;
                    Action cacheDataCallback = delegate
                    {
                        CacheExperienceFile(modelID, experienceID, Path.GetFileNameWithoutExtension(experienceName), fileName);
                    };

                    Progress<float> progress = (progressCallback == null) ? null : new Progress<float>(p =>
                    {
                        MainThreadInvoker.Invoke(() => progressCallback(p));
                    });
                    // An empty experienceID selects the download that looks up the experience by
                    // model and name. Any other ID downloads by ID.
                    if (experienceID == Guid.Empty)
                    {
                        Task.Run(() => WebClientManager.Instance.DownloadExperienceAsync(modelID, experienceName, fileName, cacheDataCallback, progress)).Wait();
                    }
                    else
                    {
                        Task.Run(() => WebClientManager.Instance.DownloadExperienceAsync(experienceID, fileName, cacheDataCallback, progress)).Wait();
                    }
                    
                    // Update the cached time [as well as we can], according to the published date of the experience.
                    if (File.Exists(fileName))
                    {
                        // If setting the time throws, the outer catch swallows it, and the file is
                        // still returned below when it exists.
                        new FileInfo(fileName).LastWriteTimeUtc = date;
                    }
                    else
                    {
                        Debug.LogWarning("[Cache] Failed to download file: " + fileName);
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    _isDownloading = false;
                }
            }

            // Even if the file download failed, so it may not exist, we still return
            // the path. It may exist afterwards, if the file gets downloaded later.
            if (File.Exists(fileName))
            {
                return fileName;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Same date-check-then-download pattern as RequestExperience, with the file named by the
        /// output's Id. Failures are swallowed and give null.
        /// </summary>
        public string RequestOutput(CADFile outputCADFile, DateTime date, bool forceDownload = false, Action<float> progressCallback = null)
        {
            // Generate a filename and check if it exists in the cache currently.

            Guid outputID = outputCADFile.Id;
            string fileName = Path.Combine(CachePath, outputID.ToString());

            // Clear the out of date flag.

            date = date.ToUniversalTime();
            bool outOfDateOutput = true;
            if (File.Exists(fileName))
            {
                if (new FileInfo(fileName).LastWriteTimeUtc == date)
                {
                    outOfDateOutput = false;
                }
            }

            // Download the output if needed.

            if (outOfDateOutput || forceDownload)
            {
                try
                {
                    _isDownloading = true;
                    Action cacheDataCallback = delegate
                    {
                        CacheOutputFile(outputCADFile, fileName);
                    };

                    Progress<float> progress = (progressCallback == null) ? null : new Progress<float>(p =>
                    {
                        MainThreadInvoker.Invoke(() => progressCallback(p));
                    });
                    Task.Run(() => WebClientManager.Instance.DownloadOutputAsync(outputID, fileName, cacheDataCallback, progress)).Wait();

                    // Update the cached time [as well as we can], according to the published date of the output.
                    if (File.Exists(fileName))
                        new FileInfo(fileName).LastWriteTimeUtc = date;
                }
                catch (Exception)
                {
                }
                finally
                {
                    _isDownloading = false;
                }
            }

            // Even if the file download failed, so it may not exist, we still return
            // the path. It may exist afterwards, if the file gets downloaded later.

            if (File.Exists(fileName))
                return fileName;
            else
                return null;
        }

        /// <summary>
        /// This overload names the file as id followed by name. It takes no date and no progress
        /// callback.
        /// </summary>
        public string RequestExperience(Guid modelID, Guid id, string name)
        {
            // Generate a filename and check if it exists in the cache currently.

            string fileName = Path.Combine(CachePath, id + name);

            bool outOfDateExperience = true;
            if (BaseLicensingManager.Instance.IsWorkingOffline)
            {
                outOfDateExperience = File.Exists(fileName);
            }

            // Download the experience if needed.

            if (outOfDateExperience)
            {
                try
                {
                    _isDownloading = true;
                    Action cacheDataCallback = delegate
                    {
                        CacheExperienceFile(modelID, id, Path.GetFileNameWithoutExtension(name), fileName);
                    };
                    Task.Run(() => WebClientManager.Instance.DownloadExperienceAsync(id, fileName, cacheDataCallback)).Wait();

                    // Update the cached time to the time of download.

                    if (File.Exists(fileName))
                        new FileInfo(fileName).LastWriteTimeUtc = DateTime.UtcNow;
                }
                catch (Exception)
                {
                }
                finally
                {
                    _isDownloading = false;
                }
            }

            // Even if the file download failed, so it may not exist, we still return
            // the path. It may exist afterwards, if the file gets downloaded later.

            if (File.Exists(fileName))
                return fileName;
            else
                return null;
        }

        /// <summary>
        /// _isDownloading stays true across the await and is reset even if the request throws. The
        /// second tuple element is discarded.
        /// </summary>
        public async Task<ItemData> RequestItemDataAsync(Guid id, string itemName)
        {
            try
            {
                _isDownloading = true;
                (ItemData itemData, string _)  = await WebClientManager.Instance.RequestItemDataAsync(id, itemName);
                return itemData;
            }
            finally
            {
                _isDownloading = false;
            }
        }

        /// <summary>
        /// Downloads only when forced or when no projects file exists. The old file is deleted
        /// first, so its contents are gone even if the new download fails.
        /// </summary>
        public void DownloadProjects(bool forceRefresh)
        {
            string fileName = _serverCacheManager.ProjectsFile;
            try
            {
                bool downloadProjects = false;

                if (forceRefresh || !File.Exists(fileName))
                {
                    downloadProjects = true;
                }

                if (downloadProjects)
                {
                    _isDownloading = true;

                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }

                    Task.Run(() => WebClientManager.Instance.DownloadProjectDataAsync(fileName)).Wait();
                }
            }
            finally
            {
                _isDownloading = false;
            }
        }

        /// <summary>
        /// Decides whether to re-fetch the model list by comparing the stored checksum with the
        /// server's. For example, stored "A" and server "B" downloads, stored "A" and empty server
        /// value does not, and an empty stored value always downloads.
        /// </summary>
        public void DownloadModels(bool forceRefresh)
        {
            bool getNewChecksum = false;

            string fileName = _serverCacheManager.ModelsFile;
            string localChecksumValue = _serverCacheManager.LastChecksum;
            try
            {
                bool downloadModels = false;

                // Nothing cached or ordered to force refresh.
                if (forceRefresh || !File.Exists(fileName))
                {
                    downloadModels = true;
                    // Only in this path is the checksum still unknown, so a background fetch is
                    // started in the finally block below.
                    getNewChecksum = true;
                }
                else
                {
                    string error;
                    string checksum = GetModelDataChecksum(out error);

                    downloadModels = string.IsNullOrEmpty(localChecksumValue) ||
                        (!string.IsNullOrEmpty(checksum) && localChecksumValue != checksum);

                    // The server's checksum is stored before the download, unless it is empty.
                    // If the download then fails, the next call will not see a difference.
                    if (!string.IsNullOrEmpty(checksum))
                        _serverCacheManager.CurrentServerCache.UpdateChecksumValue(checksum);
                }

                if (downloadModels)
                {
                    _isDownloading = true;

                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }

                    // Blocks until the model list is written to fileName. RequestModels reads that
                    // file later.
                    Task.Run(() => WebClientManager.Instance.DownloadAllModelDataAsync(fileName)).Wait();
                }
            }
            finally
            {
                _isDownloading = false;
                if (getNewChecksum)
                {
                    // Runs from finally, so the background checksum fetch starts even if the
                    // download threw.
                    StartAsyncChecksumWorker(ChecksumObtainedCallback);
                }
            }
        }

        /// <summary>
        /// Reads the cached projects XML, trying the current ProjectFolderList format and falling
        /// back to the legacy one. Any exception is swallowed and null is returned.
        /// </summary>
        public ProjectFolder[] RequestProjectFolders()
        {
            ProjectFolder[] projectFolders = null;

            string fileName = _serverCacheManager.ProjectsFile;

            try
            {
                if (File.Exists(fileName))
                {
                    using (ProgressStream progressStream = new ProgressStream(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read), new FileInfo(fileName).Length))
                    {
                        if (progressStream != null)
                        {
                            // Published so Progress can report the read while deserialization
                            // runs.
                            _progressStream = progressStream;
                            XmlReader reader = new XmlTextReader(_progressStream) { XmlResolver = null };
                            try
                            {
                                var serializer = new XmlSerializer(typeof(ProjectFolderList));
                                // CanDeserialize advances the reader over the stream, so Position
                                // is reset to 0 before each Deserialize call.
                                if (serializer.CanDeserialize(reader))
                                {
                                    _progressStream.Position = 0;

                                    projectFolders = ((ProjectFolderList)serializer.Deserialize(_progressStream)).ProjectFolders;
                                }
                                else
                                {
                                    serializer = new XmlSerializer(typeof(ProjectFolderListLegacy));
                                    _progressStream.Position = 0;

                                    projectFolders = ((ProjectFolderListLegacy)serializer.Deserialize(_progressStream)).ProjectFolders;
                                }
                            }
                            finally
                            {
                                // Cleared in finally, so Progress drops back to 0 once the read
                                // ends or fails.
                                _progressStream = null;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return projectFolders;
        }

        /// <summary>
        /// Deserializes the cached models file as a CADFile array, reporting progress through
        /// _progressStream. Read errors are swallowed and give null.
        /// </summary>
        public virtual CADFile[] RequestModels()
        {
            CADFile[] cadFiles = null;

            string fileName = _serverCacheManager.ModelsFile;

            try
            {
                if (File.Exists(fileName))
                {
                    var serializer = new XmlSerializer(typeof(CADFile[]));
                    using (ProgressStream progressStream = new ProgressStream(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read), new FileInfo(fileName).Length))
                    {
                        try
                        {
                            _progressStream = progressStream;
                            cadFiles = (CADFile[])serializer.Deserialize(progressStream);
                        }
                        finally
                        {
                            _progressStream = null;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            if (cadFiles != null)
            {
                foreach (CADFile cadFile in cadFiles)
                {
                    // Runs only on a successful load, letting each model set up its experience
                    // references after deserialization.
                    cadFile.SetExperienceReferences();
                }
            }

            return cadFiles;
        }

        /// <summary>
        /// Blocks on the server call. An error is logged, but the model is still returned, which
        /// may be null.
        /// </summary>
        public CADFile GetModel(Guid modelGuid, bool includeThumbnail = false)
        {
            (CADFile model, string error) = Task.Run(() => WebClientManager.Instance.GetCADFileAsync(modelGuid, includeThumbnail)).Result;
            if (!string.IsNullOrEmpty(error))
            {
                Debug.LogError($"In GetModel, Error in acquiring model with GUID {modelGuid}, error = {error}");
            }

            return model;
        }

        /// <summary>
        /// Always downloads, without any cache check. isTemplateInstanceRequest chooses between the
        /// instance file and the original file. Failures are swallowed and give null.
        /// </summary>
        public string RequestTemplate(Guid id, string name, bool isTemplateInstanceRequest)
        {
            // Generate a filename and check if it exists in the cache currently.

            string fileName = Path.Combine(CachePath, id + name);

            // Download the template.

            try
            {
                _isDownloading = true;

                // Captured before the download starts, so the file is stamped with the request
                // time rather than the completion time.
                DateTime publishedDate = DateTime.UtcNow;
                if (isTemplateInstanceRequest)
                {
                    Task.Run(() => WebClientManager.Instance.DownloadTemplateInstanceFileAsync(id, fileName)).Wait();
                }
                else
                {
                    Task.Run(() => WebClientManager.Instance.DownloadTemplateOriginalFileAsync(id, fileName)).Wait();
                }

                if (File.Exists(fileName))
                {
                    new FileInfo(fileName).LastWriteTimeUtc = publishedDate;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _isDownloading = false;
            }

            // Even if the file download failed, so it may not exist, we still return
            // the path. It may exist afterwards, if the file gets downloaded later.

            if (File.Exists(fileName))
                return fileName;
            else
                return null;
        }

        public virtual bool GetFileCachedStatus(CADFile file)
        {
            // Only the first experience is checked. An empty Experiences array is treated as a
            // model. Scan data is looked up by file name, and everything else by id in the cache
            // record.
            if (file.Experiences != null && file.Experiences.Length > 0 && file.Experiences[0].Type == "ScanData")
            {
                return GetGenericIDCachedStatus(file.Name);
            }
            else
            {
                return GetCachedStatus(CachedFile.CachedFileType.Model, file.Id);
            }
        }
        /// <summary>
        /// Looks up the cache record by the experience Id only.
        /// </summary>
        public bool GetExperienceCachedStatus(Experience experience, CADFile linkedCADFile)
        {
            return GetCachedStatus(CachedFile.CachedFileType.Experience, experience.Id);
        }

        /// <summary>
        /// Checks only whether the file exists on disk, not the cache record, so an unrecorded file
        /// still counts as cached.
        /// </summary>
        public bool GetGenericIDCachedStatus(string fileName)
        {
            string fileNameToCheck = Path.Combine(CachePath, fileName);
            return File.Exists(fileNameToCheck);
        }

        public bool GetCachedStatus(CachedFile.CachedFileType cachedFileType, Guid id)
        {
            return _serverCacheManager.GetCachedStatus(cachedFileType, id.ToString());
        }

        /// <summary>
        /// Deletes the folder recursively. Errors are logged and not rethrown, and a missing folder
        /// is ignored.
        /// </summary>
        public void DeleteCachedDirectory(string filePath)
        {
            if(Directory.Exists(filePath))
            {
                try
                {
                    Directory.Delete(filePath, true);
                }
                catch(Exception e)
                {
                    Debug.LogError(e);
                }
            }
        }

        /// <summary>
        /// A missing record yields null, which DeleteCachedFile ignores.
        /// </summary>
        public void DeleteCachedFileByID(CachedFile.CachedFileType cachedFileType, string id)
        {
            CachedFile cachedFile = _serverCacheManager.GetCachedFileByID(cachedFileType, id);
            DeleteCachedFile(cachedFile);
        }

        public void DeleteCachedFile(CachedFile cachedFile)
        {
            if (cachedFile == null)
            {
                return;
            }

            // The record is removed before the file is deleted, so the record goes even if the
            // file deletion fails.
            _serverCacheManager.RemoveFromCachedUnderstanding(cachedFile);

            cachedFile.DeleteCachedFile();
        }

        /// <summary>
        /// Deletes every loose file in the cache root and every subfolder that is not a server
        /// cache, then removes old player prefs. Nothing is caught, so an IO error stops it
        /// partway.
        /// </summary>
        public void ClearOldCacheSystem()
        {
            DirectoryInfo cacheDirectory = new DirectoryInfo(_cachePath);
            foreach (FileInfo file in cacheDirectory.GetFiles())
            {
                file.Delete();
            }

            foreach (DirectoryInfo dir in cacheDirectory.GetDirectories())
            {
                if (!_serverCacheManager.IsDirectoryServerCache(dir))
                {
                    dir.Delete(true);
                }
            }

            BaseLicensingManager.Instance.RemoveOldPlayerPrefs();
        }

        /// <summary>
        /// Fetches the checksum on a BackgroundWorker thread. The callback therefore runs on that
        /// thread.
        /// </summary>
        private void StartAsyncChecksumWorker(Action<string> checksumObtainedCallback)
        {
            string error;
            BackgroundWorker worker = new BackgroundWorker();
            // The error from the background fetch is discarded. The callback keeps the stored
            // checksum when the fetched one is null or empty.
            worker.DoWork += (s, e) => GetModelDataChecksum(out error, checksumObtainedCallback);
            worker.WorkerSupportsCancellation = true;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Blocks on the server request and gives the result to the callback, if one is set, before
        /// returning it.
        /// </summary>
        private string GetModelDataChecksum(out string error, Action<string> checksumObtainedCallback = null)
        {
            (string resultString, string errorString) = Task.Run(() => WebClientManager.Instance.GetModelDataChecksumAsync(true)).Result;

            error = errorString;

            if (checksumObtainedCallback != null)
                checksumObtainedCallback(resultString);

            return resultString;
        }

        /// <summary>
        /// An empty or null checksum leaves the stored value unchanged.
        /// </summary>
        private void ChecksumObtainedCallback(string checksum)
        {
            if (!string.IsNullOrEmpty(checksum))
                _serverCacheManager.CurrentServerCache.UpdateChecksumValue(checksum);
        }

        /// <summary>
        /// Registers a downloaded model in the cache record. It does nothing if the file is absent,
        /// and the record takes the local-time LastWriteTime.
        /// </summary>
        private void CacheModelFile(CADFile cadFile, string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            FileInfo fileInfo = new FileInfo(filePath);
            ModelCachedFile modelCachedFile = new ModelCachedFile(fileInfo.Length, cadFile.Id.ToString(),
                fileInfo.LastWriteTime, cadFile, filePath);
            _serverCacheManager.AddToCachedUnderstanding(modelCachedFile);
        }

        /// <summary>
        /// Same as CacheModelFile for outputs, with the output's Name added to the record.
        /// </summary>
        private void CacheOutputFile(CADFile cadFile, string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            FileInfo fileInfo = new FileInfo(filePath);
            OutputCachedFile outputCachedFile = new OutputCachedFile(fileInfo.Length, cadFile.Id.ToString(),
                cadFile.Name, fileInfo.LastWriteTime, cadFile, filePath);
            _serverCacheManager.AddToCachedUnderstanding(outputCachedFile);
        }

        /// <summary>
        /// Builds the experience record, which needs its parent model. The model is taken from the
        /// cache record first and fetched from the server only if it is missing there.
        /// </summary>
        private void CacheExperienceFile(Guid modelID, Guid experienceID, string experienceName, string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            // Find the model in our cache understanding, or read it from the server.
            CADFile cadFile = _serverCacheManager.GetModelByID(modelID.ToString());
            FileInfo fileInfo = new FileInfo(filePath);

            if (cadFile == null)
            {
                cadFile = GetModel(modelID, true /* include thumbnail*/);
            }

            if (cadFile != null)
            {
                Experience experience = cadFile.GetExperienceByID(experienceID);

                ExperienceCachedFile experienceCachedFile = new ExperienceCachedFile(fileInfo.Length,
                    experienceID.ToString(), experienceName, fileInfo.LastWriteTime, experience, cadFile,
                    CachePath, filePath, null);
                _serverCacheManager.AddToCachedUnderstanding(experienceCachedFile);
            }
            else
            {
                // When neither the cache record nor the server gives the model, no record is
                // added, even though the file stays on disk.
                Debug.LogError("No CADFile Understanding");
            }
        }
    }
}
