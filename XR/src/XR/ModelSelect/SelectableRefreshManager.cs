/*
 * Runs one data refresh at a time as a Unity coroutine and hands the results to the
 * ListingManager. Each public Refresh* call sets _isRefreshing, clears the previous error and
 * starts a Monitor* coroutine. Most of those coroutines download the project folders first, then
 * models, guides or panoramas, and the Caldedor path goes through DalriRa.CaldedorManager instead.
 * Each load object is polled once per frame until IsComplete, with a "Processing" label shown once
 * per phase. A failing phase fills the shared error fields, which are then passed to
 * OnRefreshErrorAction; otherwise OnRefreshCompleteAction runs. Start must run first, because the
 * coroutines use the manager references that Start assigns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XR.External;
using XR.General;

namespace XR.ModelSelect
{
    /// <summary>
    /// Runs one refresh at a time. Each Refresh* call is ignored while _isRefreshing is set, and
    /// error state is cleared before the new coroutine starts.
    /// </summary>
    public class SelectableRefreshManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned only by the first Start to run and null before that, so callers must wait until
        /// this component has started.
        /// </summary>
        public static SelectableRefreshManager Instance;
        public bool IsRefreshing { get { return _isRefreshing; } }

        private ApplicationManager _applicationManager;
        private ListingManager _listingManager;

        /// <summary>
        /// Guards every public Refresh* method. It stays true from the call until its coroutine
        /// clears it, and the early exits in the Caldedor path clear it too.
        /// </summary>
        private bool _isRefreshing;
        /// <summary>
        /// Shared by all download phases. Each phase resets it before and after polling, so the
        /// "Processing" label appears once for each phase.
        /// </summary>
        private bool _isProcessing;
        /// <summary>
        /// While set, the model and guide phases hold at their WaitUntil, so they only run after
        /// the project folders are applied.
        /// </summary>
        private bool _gettingProjects;
        private bool _gettingModels;
        private bool _gettingGuides;
        private bool _gettingPanoramics;
        /// <summary>
        /// The error flag, title, message and close-action flag are filled by a failing phase, read
        /// by RefreshError and reset by ClearErrorState.
        /// </summary>
        private bool _error;
        private bool _setErrorCloseAction;

        private string _errorTitle = string.Empty;
        private string _errorMessage = string.Empty;

        /// <summary>
        /// These prefixes are stripped by CorrectLegacyFolderNames. They are 7 and 10 characters
        /// long, and those lengths are the Substring offsets used there.
        /// </summary>
        private const string LegacyUserProjectStartName = "(User) ";
        private const string LegacyProjectStartName = "(Project) ";

        /// <summary>
        /// Invoked with no arguments after a refresh that ends without an error. When it is null,
        /// nobody is notified.
        /// </summary>
        public Action OnRefreshCompleteAction;
        /// <summary>
        /// Receives the error title, the error message and whether the handler should set its close
        /// action.
        /// </summary>
        public Action<string, string, bool> OnRefreshErrorAction;

        /// <summary>
        /// A call made while another refresh is running returns at once and is not queued.
        /// forceRefresh is passed through to each background load.
        /// </summary>
        public void RefreshModels(bool forceRefresh)
        {
            if (_isRefreshing)
            { return; }

            _isRefreshing = true;
            ClearErrorState();
            StartCoroutine(MonitorModelsRefresh(forceRefresh));
        }

        public void RefreshGuides(bool forceRefresh)
        {
            if (_isRefreshing)
            { return; }

            _isRefreshing = true;
            ClearErrorState();
            StartCoroutine(MonitorGuidesRefresh(forceRefresh));
        }

        public void RefreshPanoramics(bool forceRefresh)
        {
            if (_isRefreshing)
            { return; }

            _isRefreshing = true;
            ClearErrorState();
            StartCoroutine(MonitorPanoramicsRefresh(forceRefresh));
        }

        /// <summary>
        /// Unlike the other entry points, this sequence does not download the project list through
        /// LoadProjectSelection.
        /// </summary>
        public void RefreshCaldedor(bool forceRefresh)
        {
            if (_isRefreshing)
            { return; }

            _isRefreshing = true;
            ClearErrorState();
            StartCoroutine(MonitorCaldedorRefresh(forceRefresh));
        }
              
        /// <summary>
        /// Runs only the project phase. Because that phase never sets _error, this ends in
        /// RefreshComplete even when the load failed.
        /// </summary>
        public void RefreshProjectsOnly(bool forceRefresh)
        {
            if (_isRefreshing)
            { return; }

            _isRefreshing = true;
            ClearErrorState();
            StartCoroutine(MonitorProjectsOnlyRefresh(forceRefresh));
        }

        private IEnumerator MonitorModelsRefresh(bool forceRefresh)
        {
            // The inner phases replace this label with their own download and processing labels.
            _applicationManager.ProgressIndicator.ShowProgress("Refreshing Model Data...", null, true);

            // Yielding the nested enumerator makes Unity run it as a coroutine and resume here
            // only when it has finished.
            yield return MonitorAcquireProjectList(forceRefresh);

            if (!_error)
            {
                yield return MonitorAcquireModelList(forceRefresh);
            }

            // _isRefreshing is cleared before the callbacks, so a completion or error handler can
            // start another refresh straight away.
            _isRefreshing = false;

            if (_error)
            {
                RefreshError();
            }
            else
            {
                RefreshComplete();
            }

            // The indicator is set to full after the completion or error callback has run,
            // whichever one was invoked.
            _applicationManager.ProgressIndicator.SetProgress(1, true);
        }        

        private IEnumerator MonitorGuidesRefresh(bool forceRefresh)
        {
            _applicationManager.ProgressIndicator.ShowProgress("Refreshing Guides Data...", null, true);

            yield return MonitorAcquireProjectList(forceRefresh);

            if (!_error)
            {
                yield return MonitorAcquireGuideList(forceRefresh);
            }

            _isRefreshing = false;

            if (_error)
            {
                RefreshError();
            }
            else
            {
                RefreshComplete();
            }

            _applicationManager.ProgressIndicator.SetProgress(1, true);
        }

        private IEnumerator MonitorPanoramicsRefresh(bool forceRefresh)
        {
            _applicationManager.ProgressIndicator.ShowProgress("Refreshing Panoramic Data...", null, true);

            yield return MonitorAcquireProjectList(forceRefresh);

            if (!_error)
            {
                yield return MonitorAcquirePanoramicList(forceRefresh);
            }

            _isRefreshing = false;

            if (_error)
            {
                RefreshError();
            }
            else
            {
                RefreshComplete();
            }

            _applicationManager.ProgressIndicator.SetProgress(1, true);
        }

        private IEnumerator MonitorCaldedorRefresh(bool forceRefresh)
        {           
            _applicationManager.ProgressIndicator.ShowProgress("Locating Caldedor Projects", null, true);
                        
            // When the service manager or its licence is absent, the refresh exits with no
            // completion or error callback, and progress is closed on a different indicator.
            DalriRa.CaldedorManager caldedorManager = DalriRa.CaldedorManager.Instance;

            if(caldedorManager == null)
            {
                _isRefreshing = false;
                InteractionMenuLayoutManager.Instance.ProgressVM.SetProgress(1, true);
                yield break;
            }

            // The licence check runs as its own coroutine and is waited on. The licence flag is
            // then read from BaseLicensingManager, not from the coroutine.
            yield return StartCoroutine(caldedorManager.GetCaldedorLicense());

            if (!BaseLicensingManager.Instance.IsCaldedorLicense)
            {
                _isRefreshing = false;
                InteractionMenuLayoutManager.Instance.ProgressVM.SetProgress(1, true);
                yield break;
            }

            // The result of RefreshProjects is not inspected here. The outcome reported below
            // depends only on this manager's _error flag.
            yield return StartCoroutine(caldedorManager.RefreshProjects());

            _isRefreshing = false;

            if (_error)
            {
                RefreshError();
            }
            else
            {
                RefreshComplete();
            }

            _applicationManager.ProgressIndicator.SetProgress(1, true);
        }

        private IEnumerator MonitorProjectsOnlyRefresh(bool forceRefresh)
        {
            _applicationManager.ProgressIndicator.ShowProgress("Refreshing Projects Data...", null, true);

            yield return MonitorAcquireProjectList(forceRefresh);

            _isRefreshing = false;

            if (_error)
            {
                RefreshError();
            }
            else
            {
                RefreshComplete();
            }

            _applicationManager.ProgressIndicator.SetProgress(1, true);
        }

        private IEnumerator MonitorAcquireProjectList(bool forceRefresh)
        {
            // Holds off any model or guide phase waiting on WaitUntil until the project load is
            // applied or cleared.
            _gettingProjects = true;

            _applicationManager.ProgressIndicator.ShowProgress("Downloading Project Data...", null, true);

            LoadProjectSelection projectSelection = new LoadProjectSelection();
            // LoadInBackground only starts the load. The loop below polls IsComplete once per
            // frame, and no frame is yielded if the load is already complete.
            projectSelection.LoadInBackground(forceRefresh);

            // Reset per phase so the "Processing" label is shown once for each download and not
            // skipped because of an earlier phase.
            _isProcessing = false;

            while (!projectSelection.IsComplete)
            {
                yield return null;

                // The label switches only on the first frame that IsProcessing is seen, not on
                // every frame after that.
                if (!_isProcessing && projectSelection.IsProcessing)
                {
                    _isProcessing = true;
                    _applicationManager.ProgressIndicator.ShowProgress("Processing Project Data...", null, true);
                }
            }

            // A cancelled load leaves the existing listing as it is. A failed or empty load clears
            // the projects but does not set _error, so the model, guide or panorama step still
            // runs.
            if (!projectSelection.WasCancelled)
            {
                if (projectSelection.IsError)
                {
                    _listingManager.ClearProjects();
                }
                else
                {
                    ProjectFolder[] returnedProjects = projectSelection.Projects;

                    if (returnedProjects == null || returnedProjects.Length == 0)
                    {
                        _listingManager.ClearProjects();
                    }
                    else
                    {
                        //Hold on to this to protect against legacy formatting
                        if (string.IsNullOrEmpty(returnedProjects[0].Type))
                        {
                            // Only the first folder's Type is checked. When it is empty, every
                            // folder in the array goes through prefix stripping.
                            returnedProjects = CorrectLegacyFolderNames(returnedProjects);
                        }

                        _listingManager.SetProjects(returnedProjects);
                    }
                }
            }

            // Clearing both flags releases the WaitUntil in the phase that follows.
            _isProcessing = false;
            _gettingProjects = false;
        }

        private IEnumerator MonitorAcquireModelList(bool forceRefresh)
        {
            // Waits until any project or model load has finished, so models are applied after the
            // folders they belong to.
            yield return new WaitUntil(() => (!_gettingModels && !_gettingProjects));

            // Set only after the wait, so the WaitUntil does not wait on this call's own flag.
            _gettingModels = true;

            _applicationManager.ProgressIndicator.ShowProgress("Downloading Model Data...", null, true);

            LoadModelSelection modelSelection = new LoadModelSelection();
            modelSelection.LoadInBackground(forceRefresh);

            _isProcessing = false;

            while (!modelSelection.IsComplete)
            {
                yield return null;

                if (!_isProcessing && modelSelection.IsProcessing)
                {
                    _isProcessing = true;
                    _applicationManager.ProgressIndicator.ShowProgress("Processing Model Data...", null, true);
                }

                // The numeric progress is pushed every frame, whereas the project phase only
                // changes labels.
                _applicationManager.ProgressIndicator.SetProgress(modelSelection.Progress, true);
            }

            if (!modelSelection.WasCancelled)
            {
                if (modelSelection.IsError)
                {
                    // Models are cleared on error only when working offline. Online, the previous
                    // model list stays visible behind the error.
                    if (BaseLicensingManager.Instance.IsWorkingOffline)
                    {
                        _listingManager.ClearModels();
                    }
                    _error = true;
                    _errorTitle = "Model Selection";
                    _errorMessage = modelSelection.Error;
                    // Only the model error asks the error handler to set its close action.
                    _setErrorCloseAction = true;
                }
                else
                {
                    CADFile[] models = modelSelection.Models;
                    // An empty model list counts as an error, unlike an empty project list, which
                    // only clears the projects.
                    if (models == null || models.Length == 0)
                    {
                        _listingManager.ClearModels();

                        _error = true;
                        _errorTitle = "Model Selection";
                        _errorMessage = "No models are available.\n\nPlease try again later.";
                    }
                    else
                    {
                        // Filtering works on a copied list, so the array held by modelSelection is
                        // not changed.
                        List<CADFile> cADFiles = new List<CADFile>(models);
                        // Removes entries whose upload type is "ARR_Only", walking backwards so
                        // RemoveAt is safe. ARRUploadType must not be null, or Equals throws.
                        for (int i = cADFiles.Count - 1; i >= 0; i--)
                        {
                            if (cADFiles[i].ARRUploadType.Equals("ARR_Only"))
                            {
                                cADFiles.RemoveAt(i);
                            }
                        }
                        // Only the filtered array reaches the listing manager, so "ARR_Only"
                        // entries never appear in it.
                        _listingManager.SetModelFiles(cADFiles.ToArray());
                    }
                }
            }

            _isProcessing = false;
            _gettingModels = false;
        }

        private IEnumerator MonitorAcquireGuideList(bool forceRefresh)
        {
            // This waits on model loading, not guide loading, so two guide refreshes are kept
            // apart only by _isRefreshing.
            yield return new WaitUntil(() => (!_gettingModels && !_gettingProjects));

            _gettingGuides = true;

            _applicationManager.ProgressIndicator.ShowProgress("Downloading Guide Data...", null, true);

            LoadGuideSelection guideSelection = new LoadGuideSelection();
            guideSelection.LoadInBackground(forceRefresh);

            _isProcessing = false;

            while (!guideSelection.IsComplete)
            {
                yield return null;

                if (!_isProcessing && guideSelection.IsProcessing)
                {
                    _isProcessing = true;
                    _applicationManager.ProgressIndicator.ShowProgress("Processing Guide Data...", null, true);
                }

                _applicationManager.ProgressIndicator.SetProgress(guideSelection.Progress, true);
            }

            if (!guideSelection.WasCancelled)
            {
                if (guideSelection.IsError)
                {
                    _error = true;
                    _errorTitle = "Guide Selection";
                    _errorMessage = guideSelection.Error;
                }
                else
                {
                    // There is no null or empty check here, unlike for models. Whatever Guides
                    // holds is passed on, and an empty result is not an error.
                    Guide[] guides = guideSelection.Guides;
                    _listingManager.SetGuideFiles(guides);
                }
            }

            _isProcessing = false;
            _gettingGuides = false;
        }

        private IEnumerator MonitorAcquirePanoramicList(bool forceRefresh)
        {
            // Unlike the model and guide phases, this one does not wait on the _getting flags. It
            // relies on its caller having already finished the project phase.
            _applicationManager.ProgressIndicator.ShowProgress("Downloading Panoramic Data...", null, true);

            _gettingPanoramics = true;

            LoadPanoramicSelection panoramicSelection = new LoadPanoramicSelection();
            panoramicSelection.LoadInBackground(forceRefresh);

            _isProcessing = false;

            while (!panoramicSelection.IsComplete)
            {
                yield return null;

                if (!_isProcessing && panoramicSelection.IsProcessing)
                {
                    _isProcessing = true;
                    _applicationManager.ProgressIndicator.ShowProgress("Processing Panoramic Data...", null, true);
                }

                _applicationManager.ProgressIndicator.SetProgress(panoramicSelection.Progress, true);
            }

            if (!panoramicSelection.WasCancelled)
            {
                if (panoramicSelection.IsError)
                {
                    _error = true;
                    _errorTitle = "Panoramic Selection";
                    _errorMessage = panoramicSelection.Error;
                }
                else
                {
                    PanoramicFile[] panoramicFiles = panoramicSelection.PanoramicFiles;
                    _listingManager.SetPanoramicFiles(panoramicFiles);
                }
            }

            _isProcessing = false;
            _gettingPanoramics = false;
        }


        /// <summary>
        /// Called at the start of every refresh so an earlier failure is not reported again.
        /// Resetting _setErrorCloseAction means only a model error in the current run can set it.
        /// </summary>
        private void ClearErrorState()
        {
            _error = false;
            _errorTitle = string.Empty;
            _errorMessage = string.Empty;
            _setErrorCloseAction = false;
        }

        /// <summary>
        /// With no subscriber, the error is dropped. The stored title and message stay until the
        /// next refresh clears them.
        /// </summary>
        private void RefreshError()
        {
            if (OnRefreshErrorAction != null)
            {
                OnRefreshErrorAction(_errorTitle, _errorMessage, _setErrorCloseAction);
            }
        }

        private void RefreshComplete()
        {
            if (OnRefreshCompleteAction != null)
            {
                OnRefreshCompleteAction();
            }
        }

        /// <summary>
        /// Strips one legacy prefix per name in place and returns the same array. For example,
        /// "(User) Site A" becomes "Site A" by removing 7 characters. A null Name would throw.
        /// </summary>
        private ProjectFolder[] CorrectLegacyFolderNames(ProjectFolder[] projectFolders)
        {
            // For example, "(Project) Plant" has a prefix length of 10, so Substring(10) leaves
            // "Plant".
            int userProjectStartLength = LegacyUserProjectStartName.Length;
            int legacyProjectStartLength = LegacyProjectStartName.Length;

            // Only a prefix at the very start of a name is removed, and names that match neither
            // prefix keep their value.
            for (int i = 0; i < projectFolders.Length; i++)
            {
                if (projectFolders[i].Name.StartsWith(LegacyUserProjectStartName))
                {
                    projectFolders[i].Name = projectFolders[i].Name.Substring(userProjectStartLength);
                }
                else if (projectFolders[i].Name.StartsWith(LegacyProjectStartName))
                {
                    projectFolders[i].Name = projectFolders[i].Name.Substring(legacyProjectStartLength);
                }
            }
            return projectFolders;
        }

        /// <summary>
        /// The first instance wins; later instances return early and are never registered with the
        /// ListingManager.
        /// </summary>
        private void Start()
        {
            if (Instance != null)
            { return; }

            Instance = this;

            _applicationManager = ApplicationManager.Instance;
            _listingManager = ListingManager.Instance;
            // Registers this manager with the ListingManager. Only the instance that wins the
            // Instance check reaches this call.
            _listingManager.SetRefreshManager(this);
        }
    }
}
