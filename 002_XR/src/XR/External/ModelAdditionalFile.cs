using System;
using System.Xml.Serialization;

namespace XR.External
{
    /// <summary>
    /// A file that belongs to a CAD model: an experience or an output. Read from XML attributes.
    /// </summary>
    public abstract class ModelAdditionalFile : ModelListingSelectable
    {
        [XmlAttribute] public Guid Id;

        [XmlAttribute] public string Name;

        [XmlAttribute] public long FileSize;

        [XmlAttribute] public DateTime ModifiedDate;

        /// <summary>
        /// The model this file belongs to, when known.
        /// </summary>
        [XmlIgnore] public CADFile AssociatedCADFile;

        /// <summary>
        /// Whether the user is shown this file in listings.
        /// </summary>
        public virtual bool IsUserSelectable => true;

        /// <summary>
        /// The id of the model this file belongs to, or Guid.Empty when unknown.
        /// </summary>
        public virtual Guid GetLinkedModelGUID()
        {
            return AssociatedCADFile != null ? AssociatedCADFile.Id : Guid.Empty;
        }
    }
}
