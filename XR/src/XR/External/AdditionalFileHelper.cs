using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using XR.General;

namespace XR.External
{
	public class AdditionalFileHelper : MonoBehaviour
	{
        /// <summary>
        /// Set in Awake, so it stays null until this component's Awake runs, and the last instance
        /// to wake replaces any earlier one.
        /// </summary>
        public static AdditionalFileHelper Instance { get; private set; }

	    public Sprite DefaultIcon => _defaultIcon;
	    public Sprite FactoryLayoutIcon => _factoryLayoutIcon;
	    public Sprite AlternateBinaryIcon => _alternateBinaryIcon;

        // Standard Experience Types
        public const string TallafenNameFactoryLayout = "FactoryLayout";
        public const string TallafenNameDesignReview = "DesignReview";
        public const string TallafenNameProductionLayoutLEGACY = "ProductionLayout";
        public const string TallafenNameAnimation = "Animation";
        public const string TallafenNameMaterialConfig = "MaterialConfiguration";
        public const string TallafenNameSnapshots = "Snapshots";
        public const string TallafenNameSnapshotsLEGACY = "Snapshot";
        public const string TallafenNameScanData = "ScanData";
        public const string TallafenNameWaypoints = "Waypoints";
        public const string TallafenNamePanoramicImageGroup = "PanoramicImages";
        public const string TallafenNameGuides = "Guide";
        public const string TallafenNameUngroup = "ungroup";
        public const string TallafenNameSwapConfiguration = "SwapConfiguration";
        public const string TallafenNamePMI = "PMI";
        public const string TallafenNameManikin = "Manikin";

        // Standard Output Types
        public const string OutputNameAlternateBinary = "Alt_Bin";

		[SerializeField] private Sprite _defaultIcon;			// Icon to be used when no specific icon matches

		[Header("Experience Icons")]
		[SerializeField] private Sprite _factoryLayoutIcon;			// Icon for 'FactoryLayout'
		[SerializeField] private Sprite _designReviewIcon;           // Icon for 'DesignReview'
		[SerializeField] private Sprite _snapshotsIcon;				// Icon for 'Snapshots'
		[SerializeField] private Sprite _panoramasIcon;				// Icon for 'PanoramicImages'
		[SerializeField] private Sprite _guidesIcon;				// Icon for 'Guides'
		[SerializeField] private Sprite _waypointsIcon;				// Icon for 'Waypoints'
		[SerializeField] private Sprite _animationsIcon;				// Icon for 'Animations'

		[Header("Output Icons")]
		[SerializeField] private Sprite _alternateBinaryIcon;		// Icon for 'Alt_Bin'

		public static bool IsLayoutTypeExperience(string tallafenName)
		{
			// The name must be non-null here; unlike ExperienceShouldBeShownToUser there is no
			// null check.
			tallafenName = tallafenName.ToLower();

			return tallafenName == TallafenNameFactoryLayout.ToLower()
				|| tallafenName == TallafenNameDesignReview.ToLower()
				|| tallafenName == TallafenNameProductionLayoutLEGACY.ToLower();
		}

		/// <summary>
		/// Returns a reversed bool on ExperienceShouldBeShownToUser.
		/// </summary>
		/// <returns><c>true</c>, if experience should be hidden from user, <c>false</c> otherwise.</returns>
		/// <param name="tallafenName">Experience name</param>
		public static bool ExperienceShouldBeHiddenFromUser(string tallafenName)
		{
			return !ExperienceShouldBeShownToUser(tallafenName);
		}

		/// <summary>
		/// Returns if user should see that experience.
		/// </summary>
		/// <returns><c>true</c>, if experience should be shown to user, <c>false</c> otherwise.</returns>
		/// <param name="tallafenName">Experience name</param>
		public static bool ExperienceShouldBeShownToUser(string tallafenName)
		{
            // An experience without a name is never shown
            if (string.IsNullOrEmpty(tallafenName)) return false;

            tallafenName = tallafenName.ToLower();

			// Only layout and snapshot experiences are shown; every other experience type here is
			// hidden.
			return tallafenName == TallafenNameFactoryLayout.ToLower()
				|| tallafenName == TallafenNameDesignReview.ToLower()
			    || tallafenName == TallafenNameProductionLayoutLEGACY.ToLower()
				|| tallafenName == TallafenNameSnapshots.ToLower()
				|| tallafenName == TallafenNameSnapshotsLEGACY.ToLower();
		}

		/// <summary>
		/// Returns if the output should be hidden from the user.
		/// </summary>
		/// <returns><c>true</c>, if output should be hidden from user, <c>false</c> otherwise.</returns>
		/// <param name="outputType">Output type.</param>
		public static bool OutputShouldBeHiddenFromUser(string outputType)
		{
			outputType = outputType.ToLower();

			// All outputs are hidden except the alternate binary, compared ignoring case.
			return !(outputType == OutputNameAlternateBinary.ToLower());
		}

		/// <summary>
		/// Returns only experiences that user should see.
		/// </summary>
		/// <returns>The user selectable experiences.</returns>
		/// <param name="allExperiences">All experiences.</param>
		public static Experience[] GetUserSelectableExperiences(Experience[] allExperiences)
		{
			List<Experience> user = new List<Experience>();

			if (allExperiences == null)
			{
				return user.ToArray();
			}
			
			foreach (var tallafen in allExperiences)
			{
				// The filter uses each file's own IsUserSelectable, not the name checks in this
				// class.
				if (tallafen.IsUserSelectable)
				{
					user.Add(tallafen);
				}
			}

			return user.ToArray();
		}

		/// <summary>
		/// Returns only outputs that user should see.
		/// </summary>
		/// <returns>The user selectable outputs.</returns>
		/// <param name="allOutputs">All outputs.</param>
		public static Output[] GetUserSelectableOutputs(Output[] allOutputs)
		{
			List<Output> user = new List<Output>();

			if (allOutputs == null)
			{
				return user.ToArray();
			}

			foreach (var outp in allOutputs)
			{
				if (outp.IsUserSelectable)
				{
					user.Add(outp);
				}
			}

			return user.ToArray();
		}

		/// <summary>
		/// Gets the base model GUID if the supplied output contains a model there in.
		/// </summary>
		/// <returns>The base model GUID is found; otherwise an Empty GUID</returns>
		/// <param name="outputGUID">The GUID of the output to find a parent model for.</param>
		public static Guid GetOutputFileBaseModelGuid(Guid outputGUID)
		{
			CADFile[] cadFilesCache = Managers.Get<FileCacheManager>().RequestModels();
			List<CADFile> cadFiles = new List<CADFile>();

			if (cadFilesCache != null)
			{
			    cadFiles = cadFilesCache.ToList();
			}

			foreach (var file in cadFiles)
			{
				if (file.Outputs != null)
				{
					foreach (var output in file.Outputs)
					{
						// The Ids are compared by their string form; for Guid values this gives
						// the same result as comparing them directly.
						if (output.Id.ToString() == outputGUID.ToString())
						{
							return file.Id;
						}
					}
				}
			}

			return Guid.Empty;
		}

	    
        private void Awake()
	    {
	        Instance = this;
	    }

	    #region Get icons and name based on experience and file type

	    public Sprite GetSpriteForAdditionalFile(ModelAdditionalFile additionalFile)
	    {
	        // Anything that is not an Experience is treated as an Output; other subclasses arrive
	        // there as null.
	        if (additionalFile is Experience)
	        {
	            return GetSpriteForExperience(additionalFile as Experience);
	        }
	        else
	        {
	            return GetSpriteForOutput(additionalFile as Output);
	        }
	    }

        public Sprite GetSpriteForExperience(Experience experience)
        {
            string experienceType = experience.Type;

            // Fallback to the name if the type is not set
            if (string.IsNullOrEmpty(experienceType))
            {
                experienceType = experience.Name;
            }

			// Unlike the visibility checks, this switch is case-sensitive, so a differently cased
			// type gets the default icon.
			switch (experienceType)
            {
                case TallafenNameFactoryLayout:
                    return _factoryLayoutIcon;

			    case TallafenNameDesignReview:
			        return _designReviewIcon;

                // The legacy production layout reuses the factory layout icon.
                case TallafenNameProductionLayoutLEGACY:
                    return _factoryLayoutIcon;

                case TallafenNameWaypoints:
                    return _waypointsIcon;

                case TallafenNameAnimation:
                    return _animationsIcon;

                case TallafenNameSnapshots:
                case TallafenNameSnapshotsLEGACY:
                    return _snapshotsIcon;

                case TallafenNamePanoramicImageGroup:
                    return _panoramasIcon;

                case TallafenNameGuides:
                    return _guidesIcon;

                default:
                    return _defaultIcon;
			}
        }

        public Sprite GetSpriteForOutput(Output output)
        {
            string outputType = output.Type;

            // Fallback to the name if the type is not set
            if (string.IsNullOrEmpty(outputType))
            {
                outputType = output.Name;
            }

            // Only the alternate binary has its own icon, anything else uses the default
            if (outputType == OutputNameAlternateBinary)
                return _alternateBinaryIcon;
            
            return _defaultIcon;
        }

        public string GetDisplayNameForExperience(Experience experience)
        {
            string experienceType = experience.Type;

            if (string.IsNullOrEmpty(experienceType))
            {
                experienceType = experience.Name;
            }

            // Matching is case-sensitive, as with the icons; names that don't match exactly show
            // as "Experience".
            switch (experienceType)
            {
                case TallafenNameFactoryLayout:
			        return "Factory Layout";

                case TallafenNameDesignReview:
			        return "Design Review";

                case TallafenNameProductionLayoutLEGACY:
                    return "Production Layout";

                case TallafenNameWaypoints:
                    return TallafenNameWaypoints;

                case TallafenNameAnimation:
                    return TallafenNameAnimation;

                case TallafenNameSnapshots:
                case TallafenNameSnapshotsLEGACY:
                    return TallafenNameSnapshots;

                case TallafenNamePanoramicImageGroup:
                    return "360 Viewer";

                case TallafenNameGuides:
                    return TallafenNameGuides;

                default:
                    return "Experience";
            }
        }
        #endregion
    }	
}
