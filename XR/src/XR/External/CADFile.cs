/*
 * Represents a downloadable CAD model entry that can be built from another entry, from a guide, or
 * from explicit values. It downloads itself into the local file cache, or removes itself from it,
 * through FileCacheManager. DownloadToCache runs the cache request on a BackgroundWorker and
 * records progress in the base progress field, which is set to -1 after removal or a failed start.
 * Entries can be linked as alternatives of one another; the links are kept in a plain array that
 * is grown and shrunk by copying and matched by Id. ARRUploadType is read once from the base
 * property store and then kept in fields.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using XR.ManageCache;
using XR.ModelSelect;
using XR.UI;
using UnityEngine;
using XR.General;

namespace XR.External
{
    public class CADFile : BaseCADFile, ICacheableData
    {
        private const string ARR_UPLOAD_TYPE = "ARR_Upload_Type";
        private string _arrUploadType = "";
        /// <summary>
        /// Set on the first read of ARRUploadType, before the lookup, so the property lookup runs
        /// at most once even when it finds nothing.
        /// </summary>
        private bool _hasARRUploadType;
        private BackgroundWorker _worker;
        private FileCacheManager _cacheManager;
        /// <summary>
        /// Set only by the guide constructor. When it is non-null,
        /// FileCacheManager.GetFileCachedStatus checks the guide's cache record instead of the
        /// model's.
        /// </summary>
        [XmlIgnore] public Guide Guide { get; private set; }
        /// <summary>
        /// When true and Guide is null, cached status is looked up by Name rather than by Id.
        /// </summary>
        [XmlIgnore] public bool IsPanoramic;
        /// <summary>
        /// Other entries linked as alternatives. Null until the first AddAlternateCADFile call, and
        /// an empty array after the last one is removed.
        /// </summary>
        [XmlIgnore] public CADFile[] AlternativeCADFiles;

        public string ARRUploadType
        {
            get
            {
                if (!_hasARRUploadType)
                {
                    _hasARRUploadType = true;
                    string uploadTypeProperty = GetProperty(ARR_UPLOAD_TYPE);
                    // A null or empty property leaves the empty-string default, so callers never
                    // get null.
                    if (!string.IsNullOrEmpty(uploadTypeProperty))
                    {
                        _arrUploadType = uploadTypeProperty;
                    }
                }

                return _arrUploadType;
            }
        }

        /// <summary>
        /// Copies the listing fields only. Guide, GuideId, FolderId, IsPanoramic and
        /// AlternativeCADFiles stay at their defaults, so the copy is checked for cache status as a
        /// plain model. The Experiences array is shared with the source, not cloned.
        /// </summary>
        public CADFile(CADFile cadFile)
        {
            Id = cadFile.Id;
            Name = cadFile.Name;
            Image = cadFile.Image;
            FileSize = cadFile.FileSize;
            ModifiedDate = cadFile.ModifiedDate;
            Experiences = cadFile.Experiences;
            RendererRecommendations = cadFile.RendererRecommendations;
            Folder = cadFile.Folder;
        }

        public CADFile(Guide guide)
        {
            // The entry's Id is the guide's production layout model, while the guide's own Id goes
            // to GuideId, so the GetModel(Id) lookup below finds the layout's model file.
            Id = guide.ProductionLayoutModelId;
            GuideId = guide.Id;
            Name = guide.Name;
            FileSize = guide.FileSize;
            ModifiedDate = guide.ModifiedDate;
            // Two experiences are built: the production layout, named with a .tallafen suffix, and
            // then the guide itself. GetFirstLayout finds the first one by its type string.
            Experiences = new Experience[]
            {
                new Experience(guide.ProductionLayoutId, guide.ProductionLayoutName + ".tallafen", EProductType.ProductionLayout.ToString(), guide.ModifiedDate, guide.ProductionLayoutName + ".tallafen"),
                new Experience(guide.Id, guide.Name, EProductType.Guide.ToString(), guide.ModifiedDate, guide.Name)
            };
            Folder = guide.Folder;
            FolderId = guide.FolderId;
            Guide = guide;
            // Renderer recommendations come from the cached model entry with the same Id. When
            // none is cached they are left unset and only an error is logged.
            var baseModelFile = Managers.Get<FileCacheManager>().GetModel(Id);
            if (baseModelFile != null)
            {
                RendererRecommendations = baseModelFile.RendererRecommendations;
            }
            else
            {
                Debug.LogError($"Unable to locate match Model File with ID = {Id}");
            }
        }

        public CADFile(Guid id, string name, DateTime modifiedDate,
            long size, RendererRecommendation[] rendererRecommendations, CADFile baseModelCADFile = null)
            : base(id, name, modifiedDate, size, rendererRecommendations, baseModelCADFile)
        {
        }

        public CADFile()

        {
        }

        /// <summary>
        /// Starts a background cache request for this model and returns the running worker. Each
        /// call replaces the stored worker and resets progress to 0.
        /// </summary>
        public BackgroundWorker DownloadToCache(Action<float> progressCallback = null)
        {
            if (_cacheManager == null) _cacheManager = Managers.Get<FileCacheManager>();

            _downloadToCacheProgress = 0.0f;
            _worker = new BackgroundWorker();

            // Attach Download progress updater - store the ".cached" in the
            // model for display in the progress UI.
            if (progressCallback == null)
            {
                // Without a caller callback, only the internal updater runs.
                progressCallback = (float progress) => { _downloadToCacheProgress = progress; };
            }
            else
            {
                // Delegate combination yields a new multicast delegate that calls the caller's
                // callback first and then stores the value locally.
                progressCallback += (float progress) => { _downloadToCacheProgress = progress; };
            }

            _worker.DoWork += (s, e) =>
            {
                // Runs on the worker thread. An empty or missing returned path leaves ModifiedDate
                // unchanged.
                var downloadedPath = _cacheManager.RequestCADModel(Id, ModifiedDate, progressCallback);
                if (!string.IsNullOrEmpty(downloadedPath) && File.Exists(downloadedPath))
                {
                    // Update the CADFile's date to reflect this CADModel's file state, to avoid redundant downloads in future
                    ModifiedDate = new FileInfo(downloadedPath).LastWriteTimeUtc;
                }
            };
            _worker.WorkerSupportsCancellation = true;

            try
            {
                // RunWorkerAsync throws InvalidOperationException when the worker is busy. Here
                // that error is logged, progress is set to -1, and the worker is still returned.
                _worker.RunWorkerAsync();
            }
            catch (InvalidOperationException e)
            {
                Debug.LogError(e);
                _downloadToCacheProgress = -1.0f;
            }

            return _worker;
        }


        public void RemoveFromCache()
        {
            if (_cacheManager == null) _cacheManager = Managers.Get<FileCacheManager>();

            // The cache record is keyed by the Id string. Progress goes back to -1, the same value
            // used after a failed start.
            _cacheManager.DeleteCachedFileByID(CachedFile.CachedFileType.Model, Id.ToString());
            _downloadToCacheProgress = -1.0f;
        }

        
        /// <summary>
        /// Returns the first experience whose Type string equals the ProductionLayout enum name.
        /// Logs an error and returns null when Experiences is null or has no such entry.
        /// </summary>
        public Experience GetFirstLayout()
        {
            if (Experiences != null) {
                var layout = Array.Find<Experience>(Experiences, element => element.Type == EProductType.ProductionLayout.ToString());
                if (layout != null)
                {
                    return layout;
                }
            }

            Debug.LogError("No layout associated with model: " + Name);

            return null;
        }
        
        /// <summary>
        /// Appends cadFile unless an entry with the same Id is already present. With
        /// asOriginalCADFile true it also adds this entry to cadFile, passing false so the
        /// reciprocal call stops after one step: A.AddAlternateCADFile(B, true) leaves A with [B]
        /// and B with [A]. If A already holds B, the method returns before the reciprocal step,
        /// even when B lacks A.
        /// </summary>
        public void AddAlternateCADFile(CADFile cadFile, bool asOriginalCADFile)
        {
            // Ensure we don't already contain this CADFile
            if (GetAlternativeCADFileIndex(cadFile) != -1)
            {
                return;
            }

            // The array grows by exactly one: an existing [X, Y] is copied into a new array of
            // length 3 and cadFile goes in the last slot. A null array becomes a one-element
            // array.
            int arrayLength = 1;
            CADFile[] newArray = null;

            if(AlternativeCADFiles != null)
            {
                arrayLength = AlternativeCADFiles.Length + 1;
                newArray = new CADFile[arrayLength];
                Array.Copy(AlternativeCADFiles, newArray, AlternativeCADFiles.Length);
            }
            else
            {
                newArray = new CADFile[arrayLength];
            }

            newArray[arrayLength - 1] = cadFile;
            AlternativeCADFiles = newArray;

            // Add the original CADFile as an alternative of the supplied
            // alternative, if requested
            if(asOriginalCADFile)
            {
                cadFile.AddAlternateCADFile(this, asOriginalCADFile: false);
            }
        }

        /// <summary>
        /// Removes the entry with cadFile's Id. With asOriginalCADFile true it also removes this
        /// entry from cadFile, passing false to stop the recursion. Nothing happens when no match
        /// is found.
        /// </summary>
        public void RemoveAlternateCADFile(CADFile cadFile, bool asOriginalCADFile)
        {
            int index = GetAlternativeCADFileIndex(cadFile);

            if(index == -1)
            {
                return;
            }

            // The copy skips the matched index: removing Y from [X, Y, Z] (index 1) gives [X, Z].
            // Removing the only entry leaves an empty array rather than null.
            CADFile[] newArray = new CADFile[AlternativeCADFiles.Length - 1];

            int arrayIndex = 0;

            for(int cadFileIndex = 0; cadFileIndex < AlternativeCADFiles.Length; cadFileIndex++)
            {
                if(cadFileIndex != index)
                {
                    newArray[arrayIndex++] = AlternativeCADFiles[cadFileIndex];
                }
            }

            AlternativeCADFiles = newArray;

            // Remove the original CADFile as an alternative of the supplied
            // alternative, if requested
            if(asOriginalCADFile)
            {
                cadFile.RemoveAlternateCADFile(this, asOriginalCADFile: false);
            }
        }

        public bool AlternateCADFile(CADFile cadFile)
        {
            // True when an entry with the same Id is linked as an alternative.
            return GetAlternativeCADFileIndex(cadFile) != -1;
        }

        /// <summary>
        /// Linear search by Id that returns the first matching index, or -1 when the array is null
        /// or holds no match.
        /// </summary>
        private int GetAlternativeCADFileIndex(CADFile cadFile)
        {
            int index = -1;

            if(AlternativeCADFiles == null)
            {
                return index;
            }

            for(int cadFileIndex = 0; cadFileIndex < AlternativeCADFiles.Length; cadFileIndex++)
            {
                if(AlternativeCADFiles[cadFileIndex].Id == cadFile.Id)
                {
                    index = cadFileIndex;
                    break;
                }
            }

            return index;
        }
    }
}
