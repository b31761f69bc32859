/*
 * Manages the on-disk cache for guides, guide media, panoramic packages, the guide and panoramic
 * listing files, and saved scene colours. Downloads are blocking: each request starts the web call
 * with Task.Run and waits for it. Whether to fetch is decided by comparing the cached file's UTC
 * last-write time with the server's modified date, and afterwards the file is stamped with that
 * date so the next request can skip it. Completed guide, panoramic and scan files are recorded
 * through _serverCacheManager.AddToCachedUnderstanding. Listings and colours are read back with
 * XmlSerializer; these readers return null or an empty list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;
using XR.ManageCache;
using UnityEngine;
using XR.General;

namespace XR.External
{
    public class FileCacheManager : BaseFileCacheManager
    {
        /// <summary>
        /// Both flags are forwarded from the server cache manager.
        /// </summary>
        public bool HasCachedGuides => _serverCacheManager.HasCachedGuides;
        public bool HasCachedPanoramics => _serverCacheManager.HasCachedPanoramics;

        private readonly string _sceneColoursFile;


        public FileCacheManager(string path) : base(path)
        {
            // Scene colours are kept under the alternate cache path rather than CachePath.
            _sceneColoursFile = Path.Combine(_altCachePath, "sceneColours.dat");
        }


        /// <summary>
        /// Returns the cached guide path (CachePath joined with the guide Id), downloading it first
        /// when it is missing or stale, or returns null when no file exists afterwards. Blocks the
        /// calling thread for the whole download and holds _isDownloading true meanwhile.
        /// </summary>
        public string RequestGuide(Guide guide, Action<float> progressCallback = null)
        {
            var id = guide.Id;
            var fileName = Path.Combine(CachePath, id.ToString());

            // ToUniversalTime treats an Unspecified DateTime as local time, and the exact-equality
            // check below needs both sides in UTC. For example, a guide modified at 08:00 UTC is
            // skipped only if the file's LastWriteTimeUtc is exactly 08:00 UTC, as stamped after
            // the previous download.
            var modifiedDate = guide.ModifiedDate.ToUniversalTime();

            var isDownloadNeeded = true;

            // Check and update if this guide requires an update
            if (File.Exists(fileName))
            {
                if (new FileInfo(fileName).LastWriteTimeUtc == modifiedDate)
                {
                    isDownloadNeeded = false;
                }
            }

            if (isDownloadNeeded)
            {
                try
                {
                    _isDownloading = true;
                    // On app launch, the Main thread runs this function, and wait it it to complete.
                    // If the app is launched on a tenant which is syncing a large amount of guides,
                    // Task.Run() will be able to retrieve a single guide before the Main thread proceeds.
                    // This causes a race condition, where the Main thread proceeds and deletes the null guides,
                    // before this code can cache any guides!
                    // To fix this, we need to pass in a callback that will run on the main thread after each guide is cached,
                    // so that we cache the guides in-series, and not in parallel
                    void CacheDataCallback() => CacheGuideFile(guide, fileName);
                    // Progress reports are marshalled to the main thread through
                    // MainThreadInvoker, and CacheDataCallback, when invoked, records the guide in
                    // the cache index.
                    Task.Run(() => WebClientManager.Instance.DownloadGuideAsync(id, fileName, CacheDataCallback, progressCallback == null ? null : new Progress<float>(p =>
                    {
                        MainThreadInvoker.Invoke(() =>
                        {
                            progressCallback(p);
                        });
                    } ))).Wait();

                    // Update the mtime to reflect server's time
                    if (File.Exists(fileName))
                    {
                        // Without this stamp the file keeps its download time, the equality check
                        // above fails, and every later call downloads again.
                        new FileInfo(fileName).LastWriteTimeUtc = modifiedDate;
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

            // Reached after a success, a skip or a swallowed failure alike, so an earlier copy
            // still on disk after a failed download is returned.
            if (!File.Exists(fileName))
            {
                return null;
            }

            return fileName;
        }


        /// <summary>
        /// Follows the same check, download and stamp flow as RequestGuide for a guide's media
        /// file, but with no progress reporting and no cache record. The path joins the id text and
        /// name with no separator between them.
        /// </summary>
        public string RequestGuideMedia(Guid id, string name, DateTime date)
        {
            var fileName = Path.Combine(CachePath, id.ToString() + name);

            date = date.ToUniversalTime();
            var isDownloadNeeded = true;

            // Check and update if this media file requires an update
            if (File.Exists(fileName))
            {
                if (new FileInfo(fileName).LastWriteTimeUtc == date)
                {
                    isDownloadNeeded = false;
                }
            }

            if (isDownloadNeeded)
            {
                try
                {
                    _isDownloading = true;
                    Task.Run(() => WebClientManager.Instance.DownloadNonProcMediaAsync(id, fileName)).Wait();

                    // Update the mtime to reflect server's time
                    if (File.Exists(fileName))
                    {
                        new FileInfo(fileName).LastWriteTimeUtc = date;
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

            if (!File.Exists(fileName))
            {
                return null;
            }

            return fileName;
        }


        /// <summary>
        /// forceDownload downloads again even when the write time matches. The package is stored as
        /// Name.tallafen, and its unpacked directory is named after Name without its extension.
        /// </summary>
        public string RequestPanorama(PanoramicFile file, bool forceDownload = false, Action<float> progressCallback = null)
        {
            // For example, a Name of Lobby.jpg gives the package Lobby.jpg.tallafen and the
            // unpacked directory Lobby.
            var fileName = Path.Combine(CachePath, file.Name + ".tallafen");
            var unpackedPath = CachePath + "/" + Path.GetFileNameWithoutExtension(file.Name);

            var modifiedDate = file.ModifiedDate.ToUniversalTime();

            var isDownloadNeeded = true;

            // Check and update if this panoramic requires an update
            if (File.Exists(fileName))
            {
                if (new FileInfo(fileName).LastWriteTimeUtc == modifiedDate)
                {
                    isDownloadNeeded = false;
                }
            }

            if (isDownloadNeeded || forceDownload)
            {
                try
                {
                    _isDownloading = true;

                    Action completeCallback = () => {
                        CachePanoramicFile(file, fileName);
                    };

                    // PackagePath is state on the shared download manager, so it must be set
                    // before the download starts. completeCallback records the package in the
                    // cache index.
                    var downloadManager = PanoramicDownloadManager.Instance;
                    downloadManager.PackagePath = fileName;

                    downloadManager.DownloadPanoramaFileToCache(file, completeCallback, progressCallback);

                    // Update the mtime to reflect server's time
                    if (File.Exists(fileName))
                    {
                        new FileInfo(fileName).LastWriteTimeUtc = modifiedDate;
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
            else
            {
                // check if the upac is there, if not process it to ensure we cache all the data properly
                    if (!Directory.Exists(unpackedPath))
                {
                    // The package is current but its unpacked directory is gone, so it is unpacked
                    // again from the cached package without downloading.
                    PanoramicManager.Instance.ProcessPanoramicPackage(fileName, false);
                }
            }

            // Returns null only when no package file exists, regardless of whether the download or
            // unpack succeeded.
            if (!File.Exists(fileName))
            {
                return null;
            }

            return fileName;
        }


        /// <summary>
        /// Blocks while the guide listing is fetched into the server cache manager's guides file.
        /// Unlike the per-item requests, exceptions reach the caller.
        /// </summary>
        public void DownloadGuides(bool forceRefresh)
        {
            var destination = _serverCacheManager.GuidesFile;

            try
            {
                _isDownloading = true;
                Task.Run(() => WebClientManager.Instance.DownloadGuidesAsync(destination)).Wait();
            }
            finally
            {
                _isDownloading = false;
            }
        }


        /// <summary>
        /// Works like DownloadGuides for the panoramic listing. LoadPanoramicSelection relies on
        /// exceptions from here reaching its catch block.
        /// </summary>
        public void DownloadPanoramics(bool forceRefresh)
        {
            var destination = _serverCacheManager.PanoramasFile;

            try
            {
                _isDownloading = true;
                Task.Run(() => WebClientManager.Instance.DownloadPanoramicDataAsync(destination)).Wait();
            }
            finally
            {
                _isDownloading = false;
            }
        }

        /// <summary>
        /// A null or empty array deletes the saved file instead of writing one, so GetSceneColours
        /// then returns null. Otherwise FileMode.Create truncates the file and the array is written
        /// as XML; write errors propagate to the caller.
        /// </summary>
        public void SaveCustomSceneColours(SceneColoursDefinition[] sceneColours)
        {
            try
            {
                if(sceneColours is not {Length: >= 1}) {
                    if (File.Exists(_sceneColoursFile))
                    {
                        File.Delete(_sceneColoursFile);
                    }
                    return;
                }

                var serializerRestore = new XmlSerializer(typeof(SceneColoursDefinition[]));
                using var streamWriter = new FileStream(_sceneColoursFile, FileMode.Create);

                serializerRestore.Serialize(streamWriter, sceneColours);
            }
            finally
            {
                Debug.LogWarning("Saved Custom Scene Colours to file cache");
            }
        }

        /// <summary>
        /// Reads the cached guide listing. Returns null when the file is missing or cannot be
        /// parsed, so callers must treat null as no listing.
        /// </summary>
        public Guide[] RequestGuides()
        {
            Guide[] guides = null;
            var filenName = _serverCacheManager.GuidesFile;
            try
            {
                if (File.Exists(filenName))
                {
                    var serializerRestore = new XmlSerializer(typeof(Guide[]));
                    using var fileStream = new FileStream(filenName, FileMode.Open, FileAccess.Read, FileShare.Read);
                    using var progressStream = new ProgressStream(fileStream, new FileInfo(filenName).Length);
                    try
                    {
                        // _progressStream exposes read progress only while deserializing, and the
                        // finally block clears it even when parsing throws.
                        _progressStream = progressStream;
                        guides = (Guide[])serializerRestore.Deserialize(progressStream);
                    }
                    finally
                    {
                        _progressStream = null;
                    }
                }
            }
            catch (Exception)
            {
            }

            return guides;
        }


        /// <summary>
        /// Reads the cached panoramic listing and copies each NonProcFile entry into a new
        /// PanoramicFile. Returns null when the file is missing, unreadable or has no NonProcFile
        /// element, which LoadPanoramicSelection reports as an error.
        /// </summary>
        public PanoramicFile[] RequestPanoramics()
        {
            PanoramicFile[] panoramics = null;
            var filenName = _serverCacheManager.PanoramasFile;
            try
            {
                if (File.Exists(filenName))
                {
                    var serializerRestore = new XmlSerializer(typeof(PanoramicPackageXMLHandler));
                    using var fileStream = new FileStream(filenName, FileMode.Open, FileAccess.Read, FileShare.Read);
                    using var progressStream = new ProgressStream(fileStream, new FileInfo(filenName).Length);
                    try
                    {
                        _progressStream = progressStream;
                        var panoramicsXml = (PanoramicPackageXMLHandler)serializerRestore.Deserialize(progressStream);

                        if (panoramicsXml.NonProcFile != null)
                        {
                            panoramics = new PanoramicFile[panoramicsXml.NonProcFile.Length];
                            var panoramicIndex = 0;

                            foreach (var nonProcFile in panoramicsXml.NonProcFile)
                            {
                                panoramics[panoramicIndex++] = new PanoramicFile()
                                {
                                    Id = nonProcFile.Id,
                                    Name = nonProcFile.Name,
                                    FileSize = nonProcFile.FileSize,
                                    Folder = nonProcFile.Folder,
                                    FolderId = nonProcFile.FolderId,
                                    ModifiedDate = nonProcFile.ModifiedDate,
                                };
                            }
                        }
                    }
                    finally
                    {
                        _progressStream = null;
                    }
                }
            }
            catch (Exception)
            {
            }

            return panoramics;
        }

        // Returns list of CadFiles with the Panoramic files and explanation as the Experience
        public List<CADFile> RequestImages()
        {
            // Always returns a list, which is empty for a missing or unreadable file. Each name
            // gets a .tallafen suffix, so Lobby becomes Lobby.tallafen, matching the package that
            // GetPanoramaFileCachedStatus(CADFile) checks for. IsPanoramic is left false on these
            // entries.
            var panoramicImages = new List<CADFile>();
            
            var serializerRestore = new XmlSerializer(typeof(PanoramicPackageXMLHandler));

            var filenName = _serverCacheManager.PanoramasFile;
            try
            {
                if (File.Exists(filenName))
                {
                    // Unlike the other readers, this one parses without a ProgressStream, so
                    // _progressStream stays unset meanwhile.
                    using var fileStream = new FileStream(filenName, FileMode.Open);
                    var panoramicsMeta = (PanoramicPackageXMLHandler)serializerRestore.Deserialize(fileStream);

                    if (panoramicsMeta.NonProcFile != null) {
                        foreach (var nonProcFile in panoramicsMeta.NonProcFile) {
                            panoramicImages.Add(new CADFile()
                            {
                                FileSize = nonProcFile.FileSize,
                                Id = nonProcFile.Id,
                                Name = nonProcFile.Name + ".tallafen",
                                Folder = nonProcFile.Folder,
                                Experiences = new []{ new Experience() {Type = EProductType.PanoramicImages.ToString(), Name = nonProcFile.Name} },
                                ModifiedDate = nonProcFile.ModifiedDate,
                            });
                        }
                    }
                }
            }
            catch(Exception) {
            }

            return panoramicImages;
        }
        
        /// <summary>
        /// Returns the saved colours, or null when none were saved or the file cannot be read.
        /// </summary>
        public SceneColoursDefinition[] GetSceneColours()
        {
            SceneColoursDefinition[] sceneColours = null;

            try
            {
                var filenName = _sceneColoursFile;
                if (File.Exists(filenName))
                {
                    var serializerRestore = new XmlSerializer(typeof(SceneColoursDefinition[]));
                    using var fileStream = new FileStream(filenName, FileMode.Open, FileAccess.Read, FileShare.Read);
                    using var progressStream = new ProgressStream(fileStream, new FileInfo(filenName).Length);

                    try
                    {
                        _progressStream = progressStream;
                        sceneColours = (SceneColoursDefinition[])serializerRestore.Deserialize(progressStream);
                    }
                    finally
                    {
                        _progressStream = null;
                    }
                }
            }
            catch (Exception)
            {
            }

            return sceneColours;
        }

        /// <summary>
        /// Guide takes priority, then IsPanoramic, whose status is keyed by Name rather than Id.
        /// Other entries fall back to the base model check.
        /// </summary>
        public override bool GetFileCachedStatus(CADFile file)
        {
            if (file.Guide != null)
            {
                return GetGuideCachedStatus(file.Guide);
            }

            if (file.IsPanoramic)
            {
                return GetGenericIDCachedStatus(file.Name.ToString());
            }

            return base.GetFileCachedStatus(file);
        }

        public bool GetFileCachedStatus(Guide guide)
        {
            // A null guide reports not cached instead of throwing, and the panoramic overload
            // below behaves the same way.
            if (guide is null)
                return false;
            return GetGuideCachedStatus(guide);
        }
        
        public bool GetFileCachedStatus(PanoramicFile panoramic)
        {
            if (panoramic is null)
                return false;
            return GetPanoramaFileCachedStatus(panoramic);
        }

        /// <summary>
        /// Treats the panorama as cached when Name.tallafen exists, without checking the cache records.
        /// </summary>
        public bool GetPanoramaFileCachedStatus(CADFile file)
        {
            // For example, a Name of Lobby.tallafen reduces to Lobby, so the check is for
            // CachePath/Lobby.tallafen.
            return File.Exists(Path.Combine(CachePath, Path.GetFileNameWithoutExtension(file.Name)) + ".tallafen");
        }

        public bool GetPanoramaFileCachedStatus(PanoramicFile panoramic)
        {
            return GetCachedStatus(CachedFile.CachedFileType.Panoramic, panoramic.Id);
        }

        public bool GetGuideCachedStatus(Guide guide)
        {
            return GetCachedStatus(CachedFile.CachedFileType.Guide, guide.Id);
        }
        
        /// <summary>
        /// Records a scan file that is already on disk. Nothing is recorded if filePath does not
        /// exist.
        /// </summary>
        public void AddScanToCache(CADFile scanFile, string filePath)
        {
            CacheScanFile(scanFile, filePath);
        }

        private void CacheScanFile(CADFile scanFile, string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            var fileInfo = new FileInfo(filePath);
            var scanCachedFile = new ScanCachedFile(filePath, fileInfo.LastWriteTime, scanFile);

            _serverCacheManager.AddToCachedUnderstanding(scanCachedFile);
        }

        void CachePanoramicFile(PanoramicFile panoramicFile, string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            // The record reuses the first experience of the CADFile built from the panoramic, so
            // CADFileFromPanoramic must produce at least one experience.
            var cadFile = PanoramicDownloadManager.CADFileFromPanoramic(panoramicFile);
            var fileInfo = new FileInfo(filePath);
            var panoramicCachedFile = new PanoramicCachedFile(filePath, fileInfo.LastWriteTime, panoramicFile, cadFile.Experiences[0]);

            _serverCacheManager.AddToCachedUnderstanding(panoramicCachedFile);
        }
        
        void CacheGuideFile(Guide guide, string filePath)
        { 
            if (!File.Exists(filePath))
            {
                return;
            }

            var fileInfo = new FileInfo(filePath);

            // Same experience shape as the guide experience built by CADFile's guide constructor.
            var experience = new Experience(guide.Id, guide.Name, EProductType.Guide.ToString(), guide.ModifiedDate, guide.Name);
            var guideCachedFile = new GuideCachedFile(filePath, fileInfo.LastWriteTime, guide, experience);

            _serverCacheManager.AddToCachedUnderstanding(guideCachedFile);
        }
    }
}
