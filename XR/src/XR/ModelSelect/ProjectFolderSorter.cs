/*
 * Orders ProjectFolder objects by name or by selectable count, in either direction, for the
 * non-generic IComparer. Descending orders swap the operands, and any other sort type treats all
 * folders as equal. Each argument must be a ProjectFolder, or the cast throws.
 */
using System;
using System.Collections;
using XR.External;

namespace XR.ModelSelect
{
    public class ProjectFolderSorter : IComparer
    {
        private SortType _sortType;

        public ProjectFolderSorter(SortType sortType)
        {
            _sortType = sortType;
        }

        public virtual int Compare(Object x, Object y)
        {
            switch (_sortType)
            {
                case SortType.NameAsc:
                    return ((ProjectFolder)x).Name.CompareTo(((ProjectFolder)y).Name);
                case SortType.NameDes:
                    return ((ProjectFolder)y).Name.CompareTo(((ProjectFolder)x).Name);
                case SortType.SizeAsc:
                    return ((ProjectFolder)x).SelectableCount.CompareTo(((ProjectFolder)y).SelectableCount);
                case SortType.SizeDes:
                    return ((ProjectFolder)y).SelectableCount.CompareTo(((ProjectFolder)x).SelectableCount);
                default:
                    // Sort types it does not handle compare as equal, so their order is left to
                    // the sort.
                    return 0;
            }
        }

    }
}
