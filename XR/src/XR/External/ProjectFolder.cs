using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;

namespace XR.External
{
    /// <summary>
    /// A user-visible folder of the listing. The server gives each folder's id and parent id; the
    /// listing managers link folders into a tree and fill them with the entries that name them.
    /// </summary>
    public class ProjectFolder : ModelListingSelectable
    {
        public Guid Id;
        public string Name;
        public string Type;
        public string Description;
        public Guid ParentId;

        private readonly List<ProjectFolder> _subFolders = new List<ProjectFolder>();
        private readonly List<ModelListingSelectable> _selectables = new List<ModelListingSelectable>();

        public override EModelListingSelectableType SelectableType => EModelListingSelectableType.ProjectFolder;

        [XmlIgnore] public ProjectFolder ParentFolder { get; private set; }

        /// <summary>
        /// The entries of this folder and its sub-folders, as of the last RefreshChildCounts.
        /// </summary>
        [XmlIgnore] public int SelectableCount { get; private set; }

        /// <summary>
        /// The number of direct sub-folders, as of the last RefreshChildCounts.
        /// </summary>
        [XmlIgnore] public int FoldersCount { get; private set; }

        [XmlIgnore] public bool IsCommonFolder { get; private set; }

        /// <summary>
        /// A copy of the folder's data and entries, without its links to parent and sub-folders.
        /// </summary>
        public ProjectFolder Clone()
        {
            var clone = new ProjectFolder
            {
                Id = Id,
                Name = Name,
                Type = Type,
                Description = Description,
                ParentId = ParentId,
                IsCommonFolder = IsCommonFolder
            };
            clone._selectables.AddRange(_selectables);
            clone.RefreshChildCounts();
            return clone;
        }

        public void SetParentFolder(ProjectFolder parentFolder)
        {
            ParentFolder = parentFolder;
        }

        public void AddSubFolder(ProjectFolder subFolder)
        {
            if (!_subFolders.Contains(subFolder))
            {
                _subFolders.Add(subFolder);
            }
            FoldersCount = _subFolders.Count;
        }

        public ProjectFolder[] GetSubFolders()
        {
            return _subFolders.ToArray();
        }

        public ModelListingSelectable[] GetProjectSelectables()
        {
            return _selectables.ToArray();
        }

        public void AddProjectSelectable(ModelListingSelectable selectable)
        {
            _selectables.Add(selectable);
            SelectableCount++;
        }

        public void AddProjectSelectables(IEnumerable<ModelListingSelectable> selectables)
        {
            foreach (var selectable in selectables)
            {
                AddProjectSelectable(selectable);
            }
        }

        public void SetProjectSelectables(IEnumerable<ModelListingSelectable> selectables)
        {
            _selectables.Clear();
            _selectables.AddRange(selectables);
            RefreshChildCounts();
        }

        /// <summary>
        /// Replaces an entry with its updated copy, in place.
        /// </summary>
        public void UpdateProjectSelectable(ModelListingSelectable oldSelectable, ModelListingSelectable newSelectable)
        {
            int index = _selectables.IndexOf(oldSelectable);
            if (index >= 0)
            {
                _selectables[index] = newSelectable;
            }
        }

        /// <summary>
        /// Keeps only the entries of the given type, here and in every sub-folder, and drops the
        /// sub-folders left empty. Returns true when this folder is left empty and should be
        /// removed; with paged logic the entries come from the server page, so no folder is removed.
        /// </summary>
        public bool SanitizeProjectFolder(EModelListingSelectableType type, bool usePagedLogic)
        {
            _selectables.RemoveAll(selectable => selectable.SelectableType != type);
            for (int i = _subFolders.Count - 1; i >= 0; i--)
            {
                if (_subFolders[i].SanitizeProjectFolder(type, usePagedLogic))
                {
                    _subFolders.RemoveAt(i);
                }
            }
            RefreshChildCounts();
            return !usePagedLogic && SelectableCount == 0;
        }

        /// <summary>
        /// Recounts the entries and sub-folders of this folder and everything under it.
        /// </summary>
        public void RefreshChildCounts()
        {
            int count = _selectables.Count;
            foreach (var subFolder in _subFolders)
            {
                subFolder.RefreshChildCounts();
                count += subFolder.SelectableCount;
            }
            SelectableCount = count;
            FoldersCount = _subFolders.Count;
        }

        public void SetIsCommonFolder(bool isCommonFolder)
        {
            IsCommonFolder = isCommonFolder;
            foreach (var subFolder in _subFolders)
            {
                subFolder.SetIsCommonFolder(isCommonFolder);
            }
        }

        /// <summary>
        /// Appends the folder's path from its root, e.g. "Projects/Line 1", and gives its depth
        /// (1 for a root folder).
        /// </summary>
        public void GetProjectFolderPath(StringBuilder path, out int depth)
        {
            depth = 1;
            if (ParentFolder != null)
            {
                ParentFolder.GetProjectFolderPath(path, out int parentDepth);
                depth += parentDepth;
                path.Append('/');
            }
            path.Append(Name);
        }
    }

    /// <summary>
    /// The folder listing of the server, read from the project data file.
    /// </summary>
    [XmlRoot("ArrayOfFolder")]
    public class ProjectFolderList
    {
        [XmlElement("Folder")] public ProjectFolder[] ProjectFolders;
    }

    /// <summary>
    /// The folder listing as older servers wrote it.
    /// </summary>
    [XmlRoot("ArrayOfProjectFolder")]
    public class ProjectFolderListLegacy
    {
        [XmlElement("ProjectFolder")] public ProjectFolder[] ProjectFolders;
    }
}
