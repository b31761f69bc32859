using System;
using System.Collections.Generic;
using System.Linq;
using XR.ModelSelect;

namespace XR.External
{
    /// <summary>
    /// One page request of a paged listing. Folders come from the local folder tree and fill the
    /// start of the listing; the server is asked only for the files that follow them on the page.
    /// </summary>
    public abstract class BaseListingPageQuery
    {
        public EDataViewMode Mode { get; }
        public int PageOffset { get; }
        public int PageSize { get; }
        public SortType Sort { get; }
        public bool HideCommon { get; }
        public string SearchTerm { get; }
        public Guid? FolderGuid { get; }
        public BaseSelectModelViewModel Requester { get; }

        /// <summary>
        /// The folders shown on this page, ahead of the server's files.
        /// </summary>
        public ModelListingSelectable[] SelectablesAlreadyOnPage { get; private set; }

        /// <summary>
        /// The number of folders directly in the folder being listed.
        /// </summary>
        public int ImmediateFolderCount { get; private set; }

        /// <summary>
        /// True when folders remain to be shown on later pages.
        /// </summary>
        public bool MoreFoldersToDisplayAfterThisPage { get; private set; }

        protected BaseListingPageQuery(EDataViewMode mode, int pageOffset, int pageSize, SortType sort, bool hideCommon,
            string searchTerm, Guid? folderGuid, BaseSelectModelViewModel requester)
        {
            Mode = mode;
            PageOffset = pageOffset;
            PageSize = pageSize;
            Sort = sort;
            HideCommon = hideCommon;
            SearchTerm = searchTerm ?? string.Empty;
            FolderGuid = folderGuid;
            Requester = requester;
        }

        /// <summary>
        /// Places the folders of the listed folder: those that fall on this page are shown first,
        /// and the server's offset and count are reduced by the folders before and on this page.
        /// </summary>
        public void UpdateQueryWithFoldersAlreadyOnPage(List<ProjectFolder> folders)
        {
            folders = folders ?? new List<ProjectFolder>();
            ImmediateFolderCount = folders.Count;
            SelectablesAlreadyOnPage = folders.Skip(PageOffset).Take(PageSize).Cast<ModelListingSelectable>().ToArray();
            MoreFoldersToDisplayAfterThisPage = PageOffset + PageSize < ImmediateFolderCount;
        }

        /// <summary>
        /// The type the server's page XML is read as.
        /// </summary>
        public virtual Type GetPageType()
        {
            return typeof(ListingPageCADFiles);
        }

        /// <summary>
        /// The server address of this page, relative to the service, e.g.
        /// "Listing/CADFiles?Offset=0&amp;Count=20&amp;Sort=NameAsc&amp;HideCommon=False".
        /// </summary>
        public virtual string GetPaginatedQueryURL()
        {
            int foldersOnPage = SelectablesAlreadyOnPage?.Length ?? 0;
            int offset = Math.Max(0, PageOffset - ImmediateFolderCount);
            int count = PageSize - foldersOnPage;
            var url = $"Listing/{Mode}?Offset={offset}&Count={count}&Sort={Sort}&HideCommon={HideCommon}";
            if (!string.IsNullOrEmpty(SearchTerm))
            {
                url += $"&Search={Uri.EscapeDataString(SearchTerm)}";
            }
            if (FolderGuid.HasValue)
            {
                url += $"&FolderId={FolderGuid.Value}";
            }
            return url;
        }

        /// <summary>
        /// Queries are equal when they ask the same page of the same listing for the same requester.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is BaseListingPageQuery other && other.GetType() == GetType()
                && Mode == other.Mode && PageOffset == other.PageOffset && PageSize == other.PageSize
                && Sort == other.Sort && HideCommon == other.HideCommon && SearchTerm == other.SearchTerm
                && FolderGuid == other.FolderGuid && ReferenceEquals(Requester, other.Requester)
                && GetPaginatedQueryURL() == other.GetPaginatedQueryURL();
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Mode, PageOffset, PageSize, Sort, HideCommon, SearchTerm, FolderGuid);
        }
    }

    /// <summary>
    /// A page of the components of one library; the library is named as the query's category.
    /// </summary>
    public class ListingPageQueryLibraryComponents : BaseListingPageQuery
    {
        public string LibraryName { get; }

        public ListingPageQueryLibraryComponents(EDataViewMode mode, int pageOffset, int pageSize, SortType sort, bool hideCommon,
            string searchTerm, Guid? folderGuid, BaseSelectModelViewModel requester, string libraryName)
            : base(mode, pageOffset, pageSize, sort, hideCommon, searchTerm, folderGuid, requester)
        {
            LibraryName = libraryName;
        }

        public override string GetPaginatedQueryURL()
        {
            return base.GetPaginatedQueryURL() + $"&Category={Uri.EscapeDataString(LibraryName ?? string.Empty)}";
        }
    }
}
