/*
 * Holds the XML-serialized metadata of a CAD model listing and derives lazy runtime views from it.
 * The XML serializer fills the public fields and named arrays. XmlIgnore members carry
 * runtime-only state such as the posed-model link and scale values. The image bytes become a
 * sprite, and the "Axis Rotation" renderer recommendation becomes a quaternion; each is built on
 * first read and kept in a private field. Experience lookups scan the array in order and return
 * the first match.
 */
using System;
using System.Xml.Serialization;
using UnityEngine;
using XR.Utility;
using Object = UnityEngine.Object;

namespace XR.External
{
    /// <summary>
    /// Equality is defined against CADFile: two posed models match by Name, while any other pairing
    /// matches by Id.
    /// </summary>
    public abstract class BaseCADFile : ModelListingSelectable, IEquatable<CADFile>
    {
        private const string PROPERTY_ROTATION = "Axis Rotation";

        /// <summary>
        /// Being XmlIgnore, these keep their initializer defaults after deserialization through the
        /// parameterless constructor.
        /// </summary>
        [XmlIgnore] public float UnitScale { get; set; } = 0.001f;
        [XmlIgnore] public float Diameter { get; set; } = 1.0f;

        public Guid Id;
        public string Name;
        public byte[] Image;
        private bool _hasAxisRotation;
        private Quaternion _axisRotation = Quaternion.identity;
        public long FileSize;
        public Guid GuideId;
        public string CaldedorId;

        [XmlElement(DataType = "dateTime")] public DateTime ModifiedDate;

        [XmlArray("ArrayOfExperience")]
        [XmlArrayItem("Experience")]
        public Experience[] Experiences;

        [XmlArray("ArrayOfRendererRecommendation")]
        [XmlArrayItem("RendererRecommendation")]
        public RendererRecommendation[] RendererRecommendations;

        [XmlArray("ArrayOfOutput")]
        [XmlArrayItem("Outputs")]
        public Output[] Outputs;

        public string Folder;
        public Guid FolderId;

        [XmlIgnore] public bool IsPosedModel;
        [XmlIgnore] public GameObject PosedModelObject;
        [XmlIgnore] public CADFile BaseModelCADFile;

        /// <summary>
        /// Starts at -1; OverrideDownloadToCacheProgress sets it to 1 or back to -1.
        /// </summary>
        protected float _downloadToCacheProgress = -1f;

        public BaseCADFile(Guid id, string name, DateTime modifiedDate, long size, RendererRecommendation[] rendererRecommendations, CADFile baseModelCADFile = null)
        {
            Id = id;
            Name = name;
            ModifiedDate = modifiedDate;
            FileSize = size;
            BaseModelCADFile = baseModelCADFile;
            RendererRecommendations = rendererRecommendations;
        }

        public BaseCADFile() { }

        public bool HasImage
        {
            get { return Image != null && Image.Length > 0; }
        }

        public bool HasAnimationExperience
        {
            get
            {
                // The match on "Animation" is case-sensitive, unlike the ungroup lookup further
                // down.
                if (Experiences != null && Experiences.Length > 0)
                {
                    foreach (Experience experience in Experiences)
                    {
                        if (experience.Name == "Animation")
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }
        
        private Sprite _sprite;

        [XmlIgnore]
        public Sprite ImageSprite
        {
            get
            {
                // With no image this returns null and repeats the check on every read; the setter
                // replaces whatever sprite is cached.
                if (_sprite == null && HasImage)
                {
                    // The 2x2 size is only a starting size, because LoadImage resizes the texture
                    // to the decoded image. The zero pivot anchors the sprite at its bottom-left
                    // corner.
                    Texture2D tex = new Texture2D(2, 2);
                    tex.filterMode = FilterMode.Bilinear;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.LoadImage(Image);
                    _sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.zero);
                }
                return _sprite;
            }
            set
            {
                _sprite = value;
            }
        }

        /// <summary>
        /// Returns the Value of the first recommendation whose Name matches exactly, or null when
        /// the array is null or nothing matches.
        /// </summary>
        public string GetProperty(string rendererRecommendationKey)
        {
            if (RendererRecommendations != null)
                for (int i = 0; i < RendererRecommendations.Length; i++)
                    if (RendererRecommendations[i].Name == rendererRecommendationKey)
                        return RendererRecommendations[i].Value;
            return null;
        }

        [XmlIgnore]
        public Quaternion AxisRotation
        {
            get
            {
                // The flag is set before the lookup, so a missing or empty property is looked up
                // only once and the rotation stays identity.
                if (!_hasAxisRotation)
                {
                    _hasAxisRotation = true;
                    string rot = GetProperty(PROPERTY_ROTATION);
                    if (!string.IsNullOrEmpty(rot))
                        _axisRotation = Quaternion.Euler(rot.ToVector3());
                }
                return _axisRotation;
            }
        }

        public override EModelListingSelectableType SelectableType =>
            EModelListingSelectableType.CADFile;

        public bool Equals(CADFile other)
        {
            if (other == null)
            {
                return false;
            }

            // Name comparison applies only when both sides are posed; a posed and an unposed file
            // compare by Id.
            if (this.IsPosedModel && other.IsPosedModel)
            {
                return this.Name.Equals(other.Name);
            }
            return this.Id.Equals(other.Id);
        }

        public float DownloadToCacheProgress
        {
            get { return _downloadToCacheProgress; }
        }

        public void SetExperienceReferences()
        {
            if (Experiences != null)
            {
                // Links each experience back to this file; rerun it whenever Experiences is
                // replaced, for example after deserialization.
                foreach (Experience experience in Experiences)
                    experience.AssociatedCADFile = (CADFile)this;
            }
        }

        /// <summary>
        /// Returns the index of the first experience named "ungroup" in any letter case, or -1 when
        /// there is none or the array is null.
        /// </summary>
        public int GetUngroupIndexForCADFile()
        {
            if (Experiences != null)
            {
                for (int i = 0; i < Experiences.Length; i++)
                {
                    if (Experiences[i].Name.ToLower() == "ungroup")
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        public Experience GetExperienceByName(string name)
        {
            if (Experiences == null)
                return null;
            foreach (Experience experience in Experiences)
            {
                if (experience.Name == name)
                    return experience;
            }
            return null;
        }
        
        /// <summary>
        /// Returns the first experience with an equal Guid, or null.
        /// </summary>
        public Experience GetExperienceByID(Guid id)
        {
            if (Experiences == null)
                return null;
            foreach (Experience experience in Experiences)
            {
                if (experience.Id == id)
                    return experience;
            }
            return null;
        }


        /// <summary>
        /// Passing false restores the initial -1 rather than 0.
        /// </summary>
        public void OverrideDownloadToCacheProgress(bool cached)
        {
            if (cached)
            {
                this._downloadToCacheProgress = 1f;
            }
            else
            {
                 this._downloadToCacheProgress = -1f;
            }
        }

    }
}
