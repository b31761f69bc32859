/*
 * Describes one saved experience on the server. XmlSerializer writes its metadata as attributes
 * plus a renderer recommendation array. The class also decides whether the user may pick the
 * experience and which model it belongs to, searching the models held by FileCacheManager when no
 * CAD file is attached.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace XR.External
{
    public class Experience : ModelAdditionalFile
    {
        [XmlAttribute] public string Description;

        [XmlAttribute] public string Type;

        [XmlAttribute] public string File;
            
        [XmlAttribute] public Guid FolderId;

        /// <summary>
        /// Written as an ArrayOfRendererRecommendation element holding one RendererRecommendation
        /// element per entry.
        /// </summary>
        [XmlArray("ArrayOfRendererRecommendation")]
        [XmlArrayItem("RendererRecommendation")]
        public RendererRecommendation[] RendererRecommendations;

        /// <summary>
        /// The renderer recommendation array is shared with the source, not duplicated, so changing
        /// its elements affects both objects.
        /// </summary>
        public Experience(Experience experienceToClone)
        {
            Id = experienceToClone.Id;
            Name = experienceToClone.Name;
            FileSize = experienceToClone.FileSize;
            ModifiedDate = experienceToClone.ModifiedDate;
            AssociatedCADFile = experienceToClone.AssociatedCADFile;
            Description = experienceToClone.Description;
            Type = experienceToClone.Type;
            File = experienceToClone.File;
            RendererRecommendations = experienceToClone.RendererRecommendations;
            FolderId = experienceToClone.FolderId;
        }
        
        public Experience(Guid id, string name, string type, DateTime modifiedDate, string file)
        {
            Id = id;
            Name = name;
            Type = type;
            ModifiedDate = modifiedDate;
            File = file;
        }
        
        public Experience(string name)
        {
            Name = name;
        }

        /// <summary>
        /// XmlSerializer needs this, since it creates instances through a public parameterless
        /// constructor.
        /// </summary>
        public Experience()
        {

        }

        public override EModelListingSelectableType SelectableType => EModelListingSelectableType.Experience;
        
        public override string ToString()
        {
            return $"TALLAFEN (Id={Id}, Name={Name}, Description={Description}, Type={Type}, File={File})";
        }

        public override bool IsUserSelectable
        {
            get
            {
                if (AdditionalFileHelper.ExperienceShouldBeHiddenFromUser(Type))
                    return false;
                // Names are compared case-insensitively, so "waypoints" or "MANIKIN" are hidden
                // too.
                if (Name != null)
                {
                    if (Name.ToLower() == "Waypoints".ToLower())
                        return false;
                    if (Name.ToLower() == "Manikin".ToLower())
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Returns the attached CAD file's id when there is one. Otherwise it returns the first
        /// cached model whose experience list contains this Id, or Guid.Empty if none does.
        /// </summary>
        public override Guid GetLinkedModelGUID()
        {
            if (AssociatedCADFile != null)
            {
                return AssociatedCADFile.Id;
            } else {
                foreach (var model in XR.General.Managers.Get<FileCacheManager>().RequestModels())
                {
                    if (model.Experiences != null)
                    {
                        foreach (var e in model.Experiences)
                        {
                            if (e.Id == this.Id)
                            {
                                return model.Id;
                            }
                        }
                    }
                }
            }
            return Guid.Empty;
        }
    }
}
