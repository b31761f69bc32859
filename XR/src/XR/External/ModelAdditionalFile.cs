using System;
using System.ComponentModel;
using System.Xml.Serialization;
using UnityEngine;
using XR.General;
using XR.ManageCache;
using XR.ModelSelect;

namespace XR.External
{
    /// <summary>
    /// A file that belongs to a CAD model: an experience or an output. Read from XML attributes.
    /// It can be downloaded into the file cache and removed from it.
    /// </summary>
    public abstract class ModelAdditionalFile : ModelListingSelectable, ICacheableData
    {
        [XmlAttribute] public Guid Id;

        [XmlAttribute] public string Name;

        [XmlAttribute] public long FileSize;

        [XmlAttribute] public DateTime ModifiedDate;

        /// <summary>
        /// The model this file belongs to, when known.
        /// </summary>
        [XmlIgnore] public CADFile AssociatedCADFile;

        /// <summary>
        /// -1 means not cached or unknown, and 1 means fully cached.
        /// </summary>
        private float _downloadToCacheProgress = -1f;

        /// <summary>
        /// Whether the user is shown this file in listings.
        /// </summary>
        public virtual bool IsUserSelectable => true;

        /// <summary>
        /// The id of the model this file belongs to, or Guid.Empty when unknown.
        /// </summary>
        public virtual Guid GetLinkedModelGUID()
        {
            return AssociatedCADFile != null ? AssociatedCADFile.Id : Guid.Empty;
        }

        public float DownloadToCacheProgress => _downloadToCacheProgress;

        /// <summary>
        /// Starts a background download of this file into the cache: an output through its own
        /// CAD file entry, an experience under its model.
        /// </summary>
        public BackgroundWorker DownloadToCache(Action<float> progressCallback = null)
        {
            var cacheManager = Managers.Get<FileCacheManager>();
            _downloadToCacheProgress = 0.0f;
            progressCallback += progress => { _downloadToCacheProgress = progress; };

            var worker = new BackgroundWorker { WorkerSupportsCancellation = true };
            worker.DoWork += (s, e) =>
            {
                if (this is Output)
                {
                    cacheManager.RequestOutput(AssociatedCADFile, ModifiedDate, false, progressCallback);
                }
                else
                {
                    cacheManager.RequestExperience(GetLinkedModelGUID(), (this as Experience)?.File, Id, ModifiedDate, false, progressCallback);
                }
            };
            try
            {
                worker.RunWorkerAsync();
            }
            catch (InvalidOperationException ex)
            {
                Debug.LogError(ex);
                _downloadToCacheProgress = -1.0f;
            }
            return worker;
        }

        /// <summary>
        /// Deletes the cached file by Id and marks progress as not cached.
        /// </summary>
        public void RemoveFromCache()
        {
            var type = this is Output ? CachedFile.CachedFileType.Output : CachedFile.CachedFileType.Experience;
            Managers.Get<FileCacheManager>().DeleteCachedFileByID(type, Id.ToString());
            _downloadToCacheProgress = -1.0f;
        }
    }
}
