using System;
using System.Threading.Tasks;

namespace XR.MetaData
{
    /// <summary>
    /// A logic class used to access and set up the loading of Meta Data via RCS
    /// </summary>
    public class LoadMetadata
    {
        private readonly Func<Task<ItemData>> _requestData;

        public LoadMetadata(Func<Task<ItemData>> requestData)
        {
            _requestData = requestData;
        }

        /// <summary>
        /// Public variable to check if data loading is completed or not
        /// </summary>
        public bool IsComplete { get; private set; }

        /// <summary>
        /// Public variable to check if there has been a data loading error or not
        /// </summary>
        public bool IsError { get; private set; }

        /// <summary>
        /// Public variable to check if the loading callback should do nothing 
        /// </summary>
        public bool WasCancelled { get; private set; }

        /// <summary>
        /// Public variable to check what the loading error message that has occurred, if there has been any
        /// </summary>
        public string Error { get; private set; }

        /// <summary>
        /// Public variable to pass on retrieved meta data
        /// </summary>
        public ItemData Metadata { get; private set; }

        /// <summary>
        /// Public method for attempting to load meta data of the RCS production layout
        /// </summary>
        public async Task LoadInBackgroundAsync()
        {
            // The flag is reset on each load, so a previous cancel does not suppress this load.
            WasCancelled = false;
            IsComplete = false;
            IsError = false;
            Error = null;
            await GetDataAsync();
        }

        /// <summary>
        /// Public method for setting the current meta data loading callback to do nothing
        /// </summary>
        public void CancelLoad()
        {
            WasCancelled = true;
        }

        private async Task GetDataAsync()
        {
            try
            {
                Metadata = await _requestData();
                // A cancelled load still keeps Metadata and sets IsComplete, but records no error.
                if (WasCancelled) { return; }

                // A null result counts as an error rather than as empty data.
                if (Metadata == null)
                {
                    IsError = true;
                    Error = "Failed to obtain data.";
                }
            }
            catch (Exception e)
            {
                IsError = true;
                Error = "The metadata is not available at this time.\n" + e.Message;
            }
            finally
            {
                // IsComplete is set whatever the outcome, so pollers must check IsError as well.
                IsComplete = true;
            }
        }
    }
}
