using System;
using System.Threading.Tasks;
using XR.General;

namespace XR.External
{
    /// <summary>
    /// Fetches one listing page off the main thread and hands the result to the callback on the
    /// main thread, unless the load was cancelled first.
    /// </summary>
    public class LoadListingPage
    {
        private readonly BaseListingPageQuery _query;
        private readonly Action<ListingPageResult> _onComplete;

        public LoadListingPage(BaseListingPageQuery query, Action<ListingPageResult> onComplete)
        {
            _query = query;
            _onComplete = onComplete;
        }

        public bool IsComplete { get; private set; }
        public bool WasCancelled { get; private set; }

        public void LoadInBackground()
        {
            Task.Run(async () =>
            {
                ListingPageResult result;
                try
                {
                    result = await WebClientManager.Instance.DownloadSelectableDataPageAsync(_query);
                }
                catch (Exception ex)
                {
                    result = new ListingPageResult("The listing is not available at this time.\n\n" + ex.Message);
                }
                IsComplete = true;
                if (!WasCancelled && _onComplete != null)
                {
                    MainThreadInvoker.Invoke(() =>
                    {
                        if (!WasCancelled)
                        {
                            _onComplete(result);
                        }
                    });
                }
            });
        }

        public void CancelLoad()
        {
            WasCancelled = true;
        }

        /// <summary>
        /// A page load equals the query it was made for, so a request can be matched to a query.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is BaseListingPageQuery query ? _query.Equals(query) : base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return _query.GetHashCode();
        }
    }
}
