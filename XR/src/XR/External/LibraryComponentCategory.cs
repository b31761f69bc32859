using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Tallafen.ProductionLayout;

namespace XR.External
{
    /// <summary>
    /// A category of the component library; each is shown as a library folder.
    /// </summary>
    public class LibraryComponentCategory
    {
        public Guid Id;
        public string Name;
        public Guid ParentId;

        public ProjectFolder ToProjectFolder()
        {
            return new ProjectFolder
            {
                Id = Id,
                Name = Name,
                Type = LibraryManager.FOLDER_LIBRARY_TYPE,
                Description = Name,
                ParentId = ParentId
            };
        }
    }

    /// <summary>
    /// The server's list of library categories.
    /// </summary>
    [XmlRoot("ArrayOfLibraryComponentCategory")]
    public class LibraryComponentCategoryPage
    {
        [XmlElement("LibraryComponentCategory")] public List<LibraryComponentCategory> LibraryComponentCategories;
    }
}
