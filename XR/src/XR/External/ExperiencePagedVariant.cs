/*
 * Holds one experience from a paged model listing as flat XML elements, with its model's id, name
 * and folder written inline, and converts it into an Experience whose associated CADFile is built
 * from those inlined model fields.
 */
using System;
using System.Xml.Serialization;

namespace XR.External
{
    /// <summary>
    /// Flat form of an experience as returned by the paged model listing, with the fields of its
    /// model inlined.
    /// </summary>
    public class ExperiencePagedVariant : ModelListingSelectable
    {
        [XmlElement]
        public Guid Id;

        [XmlElement]
        public string Name;

        [XmlElement]
        public int FileSize;

        /// <summary>
        /// Read and written as an XML Schema dateTime value.
        /// </summary>
        [XmlElement(DataType = "dateTime")]
        public DateTime ModifiedDate;

        [XmlElement]
        public string Description;

        [XmlElement]
        public string Type;

        [XmlElement]
        public string File;

        [XmlElement]
        public Guid ModelId;
        
        [XmlElement]
        public string ModelName;
        
        [XmlElement]
        public string ModelFolder;

        [XmlElement]
        public Guid ModelFolderId;

        [XmlArray("ArrayOfRendererRecommendation")]
        [XmlArrayItem("RendererRecommendation")]
        public RendererRecommendation[] RendererRecommendations;

        /// <summary>
        /// ModelFolderId becomes the experience's FolderId. The new CADFile is given the
        /// experience's own ModifiedDate, FileSize and RendererRecommendations, and the Experience
        /// holds the same array reference rather than a copy.
        /// </summary>
        public Experience ConvertToNormalExperience()
        {
            return new Experience()
            {
                Id = Id,
                Name = Name,
                FileSize = FileSize,
                ModifiedDate = ModifiedDate,
                Description = Description,
                Type = Type,
                File = File,
                FolderId = ModelFolderId,
                RendererRecommendations = RendererRecommendations,
                AssociatedCADFile = new CADFile(ModelId, ModelName, ModifiedDate, FileSize, RendererRecommendations)
            };
        }
    }
}
