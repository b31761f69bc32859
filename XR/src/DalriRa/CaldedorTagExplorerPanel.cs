/*
 * A panel that lists the tag groups fetched from CaldedorManager. RefreshTagsListing starts a
 * coroutine on the manager that asks for the tags and receives them in UpdateTagListing. That
 * callback clears the previous groups and rows, builds one row per group, and ends the progress
 * display. ResetPanel clears the same state and stops a pending refresh. A non-null
 * _refreshTagsCoroutine marks a refresh that is still in flight.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DalriRa
{
    public class CaldedorTagExplorerPanel : BasePanelBehaviour
    {
        [Header("Caldedor Manager")]
        [SerializeField] private CaldedorManager _caldedorManager;

        [Header("Tags")]
        [SerializeField] private Transform _tagsContent;
        [SerializeField] private TagContentViewRow _tagPrefab;
        private List<TagContentViewRow> _caldedorTagRowEntries = new List<TagContentViewRow>();
        private List<CaldedorTagPropertyRow> _tagProperties = new List<CaldedorTagPropertyRow>();

        [Header("Progress Panel")]
        [SerializeField] private XR.General.ProgressPanelViewModel _progressPanelVM;

        private List<CaldedorTagGroup> _caldedorTagGroups;

        private Coroutine _refreshTagsCoroutine;

        private bool _hasInitialised;

        #region public methods

        public void RefreshTagsListing()
        {
            if (_refreshTagsCoroutine != null)
            {
                StopCoroutine(_refreshTagsCoroutine);
            }
            if (_refreshTagsCoroutine == null)
            {
                // Started on the manager, so it keeps running while this panel's GameObject is
                // inactive.
                _refreshTagsCoroutine = _caldedorManager.StartCoroutine(MonitorTagsRefresh());
            }
            Initialise();
        }

        public void Initialise()
        {
            // The first call sets up the panel hidden; later calls only mark it available again.
            if (!_hasInitialised)
            {
                InitialisePanel();
                SetPanelIsShowing(false);
                _hasInitialised = true;
            }
            else
            {
                SetPanelIsAvailable(true);
            }
        }

        public void ResetPanel()
        {
            if(_caldedorTagGroups != null)
            {
                foreach (var tagGroup in _caldedorTagGroups)
                {
                    // Clearing a group also clears its tags and their indicators before the rows
                    // are destroyed.
                    tagGroup.Clear();
                }
                _caldedorTagGroups.Clear();
                _caldedorTagGroups = null;

                foreach (var contentViewRow in _caldedorTagRowEntries)
                {
                    contentViewRow.DestroyRow();
                }
                _caldedorTagRowEntries.Clear();
            }

            if(_refreshTagsCoroutine != null)
            {
                // The refresh was started on the manager, so it is stopped there.
                _caldedorManager.StopCoroutine( _refreshTagsCoroutine );
                _refreshTagsCoroutine = null;
            }
            _progressPanelVM.SetProgress(1, false);
        }

        #endregion
        private IEnumerator MonitorTagsRefresh()
        {
            _progressPanelVM.SetMessage("Refreshing Tags Listing");
            _progressPanelVM.SetProgress(0, false);
            // Yields the manager's enumerator; the fetched groups arrive through the
            // UpdateTagListing callback.
            yield return _caldedorManager.GetCaldedorTags(UpdateTagListing);
        }

        private void UpdateTagListing(List<CaldedorTagGroup> caldedorTagGroups)
        {
            // Old groups and rows are removed before the new listing is built, so a second refresh
            // does not duplicate rows.
            if(_caldedorTagGroups != null)
            {
                foreach(var tagGroup in _caldedorTagGroups)
                {
                    tagGroup.Clear();
                }
                _caldedorTagGroups.Clear();

                foreach(var contentViewRow in _caldedorTagRowEntries)
                {
                    contentViewRow.DestroyRow();
                }
                _caldedorTagRowEntries.Clear();
            }

            // Null and empty results end the same way: progress finished, no rows, and no stored
            // groups.
            if(caldedorTagGroups == null || caldedorTagGroups.Count == 0)
            {
                _progressPanelVM.SetProgress(1, false);
                // Clearing the reference marks the refresh as done, so OnEnable no longer restarts
                // the progress display.
                _refreshTagsCoroutine = null;
                _caldedorTagGroups = null;
                return;
            }

            for(int i = 0; i < caldedorTagGroups.Count; i++)
            {
                TagContentViewRow tagContentViewRow = Instantiate(_tagPrefab, _tagsContent);
                _caldedorTagRowEntries.Add(tagContentViewRow);
                // The list element is copied into a local first because a List indexer cannot be
                // passed by ref.
                var tagGroup = caldedorTagGroups[i];
                tagContentViewRow.InitialiseAsTagGroup(ref tagGroup, ref _tagsContent, ref _tagPrefab, ref _caldedorTagRowEntries);
            }

            // Stored only after the rows exist, so the next reset or update clears both together.
            _caldedorTagGroups = caldedorTagGroups;

            _progressPanelVM.SetProgress(1, false);
            _refreshTagsCoroutine = null;
        }

        #region unity event funcs

        private void OnEnable()
        {
            // A refresh still running while the panel was hidden shows its progress again when the
            // panel returns.
            if(_refreshTagsCoroutine != null)
            {
                _progressPanelVM.SetProgress(0, true);
            }
        }

        #endregion
    }
}
