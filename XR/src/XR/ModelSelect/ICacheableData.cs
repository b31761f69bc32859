using System;
using System.ComponentModel;

using UnityEngine;
namespace XR.ModelSelect
{
    /// <summary>
    /// A data model that can be stored locally, i.e. has the need to be locally cached
    /// </summary>
    public interface ICacheableData
    {
        /// <summary>
        /// The downlaod status, a value bewteen 0 and 1
        /// </summary>
        float DownloadToCacheProgress { get; }

        /// <summary>
        /// Start Download to cache
        /// </summary>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        BackgroundWorker DownloadToCache(Action<float> progressCallback = null);

        /// <summary>
        /// Deletes the data from the cache
        /// </summary>
        void RemoveFromCache();
    }
}
