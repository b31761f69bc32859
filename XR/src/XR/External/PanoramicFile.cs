/*
 * Describes one panoramic package from the listing XML and downloads itself into, or removes
 * itself from, the local cache through FileCacheManager. The progress field reads -1 before any
 * download and after removal, and 0 at the start of a download. PanoramicFileSorter orders these
 * entries by name, date or size.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Xml.Serialization;
using XR.ManageCache;
using XR.ModelSelect;
using XR.General;

namespace XR.External
{
    public class PanoramicFile : ModelListingSelectable, ICacheableData
    {
        [XmlElement] public Guid Id;
        [XmlElement] public string Name;
        [XmlElement] public long FileSize;
        [XmlElement] public string Folder;
        [XmlElement] public Guid FolderId;
        [XmlElement] public DateTime ModifiedDate;

        public override EModelListingSelectableType SelectableType => EModelListingSelectableType.Panoramic;

        /// <summary>
        /// Starts at -1, meaning no download has been started since creation or removal.
        /// </summary>
        private float _downloadToCacheProgress = -1.0f;
        public float DownloadToCacheProgress { get => _downloadToCacheProgress; }

        private BackgroundWorker _worker;
        private FileCacheManager _cacheManager;

        /// <summary>
        /// Runs RequestPanorama on a new BackgroundWorker without forceDownload, so a package whose
        /// write time already matches ModifiedDate is not fetched again. The caller's progress
        /// callback, if any, runs before the internal one that stores progress.
        /// </summary>
        public BackgroundWorker DownloadToCache(Action<float> progressCallback = null)
        {
            if (_cacheManager == null)
            {
                _cacheManager = Managers.Get<FileCacheManager>();
            }

            _downloadToCacheProgress = 0.0f;
            _worker = new BackgroundWorker();

            // Attach Download progress updater - store the ".cached" in the
            // model for display in the progress UI.
            if (progressCallback == null)
            {
                progressCallback = (float progress) => { _downloadToCacheProgress = progress; };
            }
            else
            {
                progressCallback += (float progress) => { _downloadToCacheProgress = progress; };
            }

            _worker.DoWork += (s, e) => { Managers.Get<FileCacheManager>().RequestPanorama(this, progressCallback: progressCallback); };

            _worker.WorkerSupportsCancellation = true;

            try
            {
                // When RunWorkerAsync throws InvalidOperationException, the error is logged,
                // progress returns to -1, and the worker is still returned.
                _worker.RunWorkerAsync();
            }
            catch (InvalidOperationException e)
            {
                UnityEngine.Debug.LogError(e);
                _downloadToCacheProgress = -1.0f;
            }

            return _worker;
        }


        /// <summary>
        /// Removes both the cache record keyed by Id and the unpacked directory named after Name
        /// without its extension; for a Name of Lobby.jpg that is the Lobby directory.
        /// </summary>
        public void RemoveFromCache()
        {
            if (_cacheManager == null)
            {
                _cacheManager = Managers.Get<FileCacheManager>();
            }

            _cacheManager.DeleteCachedFileByID(CachedFile.CachedFileType.Panoramic, Id.ToString());
            _cacheManager.DeleteCachedDirectory(_cacheManager.CachePath + "/" + System.IO.Path.GetFileNameWithoutExtension(Name));
            _downloadToCacheProgress = -1.0f;
        }

    }

    /// <summary>
    /// Orders PanoramicFile objects by the chosen SortType. Descending orders swap the arguments,
    /// and an unknown sort type reports every pair as equal. Both objects must be PanoramicFile or
    /// the cast throws.
    /// </summary>
    public class PanoramicFileSorter : IComparer
    {
        private SortType _sortType;

        public PanoramicFileSorter(SortType sortType)
        {
            _sortType = sortType;
        }
        virtual public int Compare(object x, object y)
        {
            switch (_sortType)
            {
                case SortType.NameAsc:
                    // String.CompareTo uses the current culture, so name order follows that
                    // culture's rules.
                    return ((PanoramicFile)x).Name.CompareTo(((PanoramicFile)y).Name);
                case SortType.NameDes:
                    return ((PanoramicFile)y).Name.CompareTo(((PanoramicFile)x).Name);
                case SortType.DateAsc:
                    return ((PanoramicFile)x).ModifiedDate.CompareTo(((PanoramicFile)y).ModifiedDate);
                case SortType.DateDes:
                    return ((PanoramicFile)y).ModifiedDate.CompareTo(((PanoramicFile)x).ModifiedDate);
                case SortType.SizeAsc:
                    return ((PanoramicFile)x).FileSize.CompareTo(((PanoramicFile)y).FileSize);
                case SortType.SizeDes:
                    return ((PanoramicFile)y).FileSize.CompareTo(((PanoramicFile)x).FileSize);
                default:
                    return 0;
            }
        }
    }
}
