/*
 * Keeps at most one in-flight listing-page load for each requester view model, plus a growing
 * cache of CADFiles seen in paged mode. A new page request cancels and replaces any earlier one
 * for the same requester, and its completion removes the entry. Single-file lookups check the
 * cache by Id first, fetch from WebClientManager on a miss or when forced, and add any file they
 * get to the cache, dropping duplicates through CADFileGuidComparer. One shared instance is
 * reached through Instance.
 */
using XR.External;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using Tallafen.ProductionLayout;
using System.Linq;
using Solrelia.PointClouds;

namespace XR.ModelSelect
{
    public class PagedListingManager
    {
        /// <summary>
        /// Holds one pending load per requester; the entry is removed on completion or
        /// cancellation.
        /// </summary>
        private Dictionary<BaseSelectModelViewModel, LoadListingPage> _currentPageRequests = new Dictionary<BaseSelectModelViewModel, LoadListingPage>();

        /// <summary>
        /// Files are added but never removed, so repeated lookups by Id are answered without a web
        /// call.
        /// </summary>
        private List<CADFile> _pagedModeCADFileCache = new List<CADFile>();

        public static PagedListingManager Instance => _instance;

        private static PagedListingManager _instance = new PagedListingManager();

        public void AcquireListingPageAsync(BaseListingPageQuery query, Action<ListingPageResult> onCompleteCallback)
        {
            // Cancels first, so the Add below never meets an existing key.
            CancelRequestForRequester(query.Requester);

            if (onCompleteCallback != null)
            {
                // Multicast order runs the caller's callback before the entry is removed. With no
                // callback, nothing removes the entry when the load completes, and it stays until
                // the next request or cancellation for that requester.
                onCompleteCallback += PageLoadCompleteCallback;
            }

            LoadListingPage loadListingPage = new LoadListingPage(query, onCompleteCallback);
            loadListingPage.LoadInBackground();

            _currentPageRequests.Add(query.Requester, loadListingPage);
        }

        private void PageLoadCompleteCallback(ListingPageResult result)
        {
            UnityEngine.Debug.LogWarning($"In PagedListingManager, can see Page Load Complete. Result has {result.Selectables.Length} models");

            if (_currentPageRequests.ContainsKey(result.Query.Requester))
            {
                _currentPageRequests.Remove(result.Query.Requester);
            }
        }

        public bool IsQueryCurrentlyBeingProcessed(BaseListingPageQuery queryToEvaluate)
        {
            // True only when the requester has an entry and that stored load reports itself equal
            // to the given query.
            return _currentPageRequests.ContainsKey(queryToEvaluate.Requester) && _currentPageRequests[queryToEvaluate.Requester].Equals(queryToEvaluate);
        }

        public bool HasActiveQueryForRequester(BaseSelectModelViewModel requester)
        {
            return _currentPageRequests.ContainsKey(requester);
        }

        public void CancelRequestForRequester(BaseSelectModelViewModel requester)
        {
            if (HasActiveQueryForRequester(requester))
            {
                UnityEngine.Debug.LogWarning("Cancelling Paged Listing request for " + requester.name);

                // The load is stopped before its entry is dropped, so a later completion does not
                // meet a new request's entry.
                _currentPageRequests[requester].CancelLoad();

                _currentPageRequests.Remove(requester);
            }
        }

        public async Task<AcquireCADFileResult> AcquireIndividualCADFileAsync(Guid id, bool includeThumbnail, bool forceAcquisition = false)
        {
            if (!forceAcquisition)
            {
                CADFile cachedFile = GetCADFileFromPagedCache(id);
                if (cachedFile != null)
                {
                    return new AcquireCADFileResult(cachedFile, null);
                }

                UnityEngine.Debug.LogWarning($"In Paged Mode, CADFile missing: {id}, attempting to obtain from Web...");
            }
            else
            {
                UnityEngine.Debug.LogWarning($"In Paged Mode, forceAcquisition True, CADFile: {id}, attempting to obtain from Web...");
            }

            (CADFile file, string error) = await WebClientManager.Instance.GetCADFileAsync(id, includeThumbnail);

            AcquireCADFileResult result = new AcquireCADFileResult(file, error);

            if (result == null)
            {
                UnityEngine.Debug.LogError("AcquireCADFileResult was null");
            }

            if (result != null && result.CADFile != null)
            {
                EnsureCADFileCapturedInPagedCache(result.CADFile);
            }

            return result;
        }

        public AcquireCADFileResult AcquireIndividualCADFile(Guid id, bool includeThumbnail, bool forceAcquisition = false)
        {
            if (!forceAcquisition)
            {
                CADFile cachedFile = GetCADFileFromPagedCache(id);
                if (cachedFile != null)
                {
                    return new AcquireCADFileResult(cachedFile, null);
                }

                UnityEngine.Debug.LogWarning($"In Paged Mode, CADFile missing: {id}, attempting to obtain from Web...");
            }
            else
            {
                UnityEngine.Debug.LogWarning($"In Paged Mode, forceAcquisition True, CADFile: {id}, attempting to obtain from Web...");
            }

            (CADFile file, string error) = Task.Run(() => { return WebClientManager.Instance.GetCADFileAsync(id, includeThumbnail); }).Result;

            CADFile cadFile = file;

            if (cadFile != null)
            {
                EnsureCADFileCapturedInPagedCache(cadFile);
            }

            return new AcquireCADFileResult(cadFile, error);
        }

        private CADFile GetCADFileFromPagedCache(Guid id)
        {
            // Linear search by Id; returns null when the Id is not cached.
            foreach (CADFile file in _pagedModeCADFileCache)
            {
                if (file.Id == id)
                {
                    return file;
                }
            }

            return null;
        }

        public void OnAcquireCADFileAsyncComplete(AcquireCADFileResult result, Action<AcquireCADFileResult> externalCallback)
        {
            CADFile file = result.CADFile;

            // Shows an error when one is reported, but still adds any returned file to the cache
            // and still invokes the callback.
            if (!string.IsNullOrEmpty(result.Error))
            {
                ApplicationManager.Instance.ErrorDisplay.ShowError("Error obtaining File", result.Error, true);
            }

            if (file != null)
            {
                EnsureCADFileCapturedInPagedCache(file);
            }

            if (externalCallback != null)
            {
                externalCallback(result);
            }
        }

        public void EnsureCADFileCapturedInPagedCache(CADFile file)
        {
            if (file == null)
            {
                UnityEngine.Debug.LogError("In EnsureCADFileCapturedInPagedCache, CADFile was null");
                return;
            }


            // Files already in the cache under the comparer are not added a second time.
            if (!_pagedModeCADFileCache.Contains(file, new CADFileGuidComparer()))
            {
                _pagedModeCADFileCache.Add(file);
            }
        }
    }
}
