using System;
using System.ComponentModel;
using System.Xml.Serialization;
using UnityEngine;
using XR.External;
using XR.General;
using XR.ManageCache;

/// <summary>
/// Guide listing entry read from XML. It is selectable in the model listing and cached by its Id.
/// </summary>
[Serializable]
public class Guide : ModelListingSelectable, XR.ModelSelect.ICacheableData
{
    [XmlElement]
    public Guid Id;
    [XmlElement]
    public string Name;
    [XmlElement]
    public string Description;
    //For potentially displaying the guide size before the user clicks to download the guide.
    [XmlElement]
    public long FileSize;
    [XmlElement]
    public DateTime ModifiedDate;

    [XmlElement]
    public string Folder; //User visible folder name that this guide is nested in (ie. "My AR Files").
    [XmlElement]
    public Guid FolderId; //Unique folder Id.
    [XmlElement]
    public string Permission;

    //Associated Production Layout information.
    [XmlElement]
    public Guid ProductionLayoutModelId; //Id of the associated layout model.

    [XmlElement]
    public Guid ProductionLayoutId; //Id of the associated layout.
    [XmlElement]
    public string ProductionLayoutName;
    [XmlElement]
    public string ProductionLayoutDesc;

    //What percentage of this guide is currently downloaded, -1 if not downloading etc.
    private float _downloadToCacheProgress = -1;

    public override EModelListingSelectableType SelectableType { get { return EModelListingSelectableType.Guide; } }

    public float DownloadToCacheProgress { get { return _downloadToCacheProgress; } }

    //The background worker doing the caching.
    private BackgroundWorker _worker;

    private FileCacheManager _cacheManager;

    /// <summary>
    /// Request that the guide be downloaded to cache.
    /// </summary>
    /// <param name="progressCallback">The percent of the guide as a float 0-1.</param>
    /// <returns>Downloading cancel token</returns>
    public BackgroundWorker DownloadToCache(Action<float> progressCallback = null)
    {
        if(_cacheManager == null)
        {
            _cacheManager = Managers.Get<FileCacheManager>();
        }

        // reset progress
        _downloadToCacheProgress = 0f;

        // create an instance of the background worker - it doesn't need to be a class
        _worker = new BackgroundWorker();

        // set up the callback
        if (progressCallback == null)
        {
            progressCallback = (progress) =>
            {
                _downloadToCacheProgress = progress;
            };
        }
        else
        {
            progressCallback += (progress) =>
            {
                _downloadToCacheProgress = progress;
            };
        }

        // request download of the guide
        _worker.DoWork += (s, e) =>
        {
            // DoWork runs on a thread-pool thread, so the callbacks and the progress field are
            // updated off Unity's main thread.
            Managers.Get<FileCacheManager>().RequestGuide(this, progressCallback);
        };

        // Lets the caller request cancellation through the returned worker.
        _worker.WorkerSupportsCancellation = true;

        // start the operation asynchronously
        try
        {
            _worker.RunWorkerAsync();
        }
        catch (System.InvalidOperationException e)
        {
            Debug.LogError(e);
            _downloadToCacheProgress = -1f;
        }
        return _worker;
    }

    /// <summary>
    /// Requests that the guide be cleared from cache.
    /// </summary>
    public void RemoveFromCache()
    {
        if (_cacheManager == null)
        {
            _cacheManager = Managers.Get<FileCacheManager>();
        }
        // The cache entry is keyed by the Id string. Progress resets to -1 afterwards.
        _cacheManager.DeleteCachedFileByID( CachedFile.CachedFileType.Guide, Id.ToString() );
        _downloadToCacheProgress = -1;
    }
}
