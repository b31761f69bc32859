/*
 * Holds one snapshot of listing options: sort, cached-only, project view, common-file switches and
 * name filter. Only the setters change it, and the copy constructor duplicates all seven values.
 * Equals compares every value, so callers can tell whether the options changed.
 */
using XR.External;
using UnityEngine;

namespace XR.ModelSelect
{
    public class SelectableListingFilterOptions : System.IEquatable<SelectableListingFilterOptions>
    {
        public SortType SortType { get; private set; }

        public bool CachedOnly { get; private set; }

        public bool ProjectsListing { get; private set; }

        public bool ShowCommonFiles { get; private set; }

        public bool ShowOnlyCommonFiles { get; private set; }

        public string FilterString { get; private set; }

        public bool FilterStringEnabled { get; private set; }

        public SelectableListingFilterOptions() { }

        /// <summary>
        /// Copies every property. The copy then changes independently of the source's later setter
        /// calls.
        /// </summary>
        public SelectableListingFilterOptions(SelectableListingFilterOptions selectableListingFilterOptions)
        {
            SortType = selectableListingFilterOptions.SortType;
            CachedOnly = selectableListingFilterOptions.CachedOnly;
            ProjectsListing = selectableListingFilterOptions.ProjectsListing;
            ShowCommonFiles = selectableListingFilterOptions.ShowCommonFiles;
            ShowOnlyCommonFiles = selectableListingFilterOptions.ShowOnlyCommonFiles;
            FilterString = selectableListingFilterOptions.FilterString;
            FilterStringEnabled = selectableListingFilterOptions.FilterStringEnabled;
        }

        public bool Equals(SelectableListingFilterOptions other)
        {
            // A null argument is logged as an error and compares as unequal.
            if (other == null)
            {
                Debug.LogError("In SelectableListingFilterOptions equality operator, other SelectableListingFilterOptions is null");
                return false;
            }

            bool isEqual = false;

            if (this.SortType == other.SortType &&
                this.CachedOnly == other.CachedOnly &&
                this.ProjectsListing == other.ProjectsListing &&
                this.ShowCommonFiles == other.ShowCommonFiles &&
                this.ShowOnlyCommonFiles == other.ShowOnlyCommonFiles &&
                this.FilterString == other.FilterString &&
                this.FilterStringEnabled == other.FilterStringEnabled)
            {
                isEqual = true;
            }

            return isEqual;
        }

        public void SetSortType(SortType sortType)
        {
            SortType = sortType;
        }

        public void SetCachedOnly(bool cachedOnly)
        {
            CachedOnly = cachedOnly;
        }

        public void SetProjectsListing(bool projectsListing)
        {
            ProjectsListing = projectsListing;
        }

        public void SetShowCommonFiles(bool showCommonFiles)
        {
            ShowCommonFiles = showCommonFiles;
        }

        public void SetShowOnlyCommonFiles(bool showOnlyCommonFiles)
        {
            ShowOnlyCommonFiles = showOnlyCommonFiles;
        }

        public void SetFilterString(string filterString)
        {
            FilterString = filterString;
        }

        public void SetFilterStringEnabled(bool filterStringEnabled)
        {
            FilterStringEnabled = filterStringEnabled;
        }
    }
}
