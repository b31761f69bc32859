/*
 * Extends the base licensing checks with desktop feature keys. Each availability property is true
 * when the base reports the feature or when the matching desktop key is available. GetFeatures
 * maps a feature type to its desktop key, with the base key as an alternative.
 * GetStandardisedFeature maps a desktop key back to its base key. Types and keys that are not
 * handled fall through to the base.
 */
namespace XR.General
{
    public class LicensingManager : BaseLicensingManager
    {
        private const string Feature_Desktop_Visualization = "XR_Desktop_Viz";
        private const string Feature_Desktop_FactoryLayout = "XR_Desktop_FL";
        private const string Feature_Desktop_DesignReview = "XR_Desktop_DR";
        private const string Feature_Desktop_GuidesAuthor = "XR_Desktop_GA";
        private const string Feature_Desktop_GuidesOperator = "XR_Desktop_GO";
        private const string Feature_AzureRemoteRendering = "XR_ARR";

        /// <summary>
        /// The base check is evaluated first; the desktop key is queried only when the base check
        /// is false.
        /// </summary>
        public override bool IsVisualizationAvailable => base.IsVisualizationAvailable || AvailableFeatureBool(Feature_Desktop_Visualization, false);
        public override bool IsFactoryLayoutAvailable => base.IsFactoryLayoutAvailable || AvailableFeatureBool(Feature_Desktop_FactoryLayout, false);
        public override bool IsDesignReviewAvailable => base.IsDesignReviewAvailable || AvailableFeatureBool(Feature_Desktop_DesignReview, false);
        public override bool IsGuidesAuthorAvailable => base.IsGuidesAuthorAvailable || AvailableFeatureBool(Feature_Desktop_GuidesAuthor, false);
        public override bool IsGuidesOperatorAvailable => base.IsGuidesOperatorAvailable || AvailableFeatureBool(Feature_Desktop_GuidesOperator, false);

        /// <summary>
        /// The author and operator license strings report the desktop keys, not the base keys.
        /// </summary>
        public override string GuidesAuthorLicenseString => Feature_Desktop_GuidesAuthor;
        public override string GuidesOperatorLicenseString => Feature_Desktop_GuidesOperator;

        /// <summary>
        /// Reports false without any license lookup.
        /// </summary>
        public bool IsARRAvailable => false;

        protected override void GetFeatures(EFeatureType featureType, out string featureName, out string alternativeFeatureName)
        {
            // Both outputs start empty, so each case only sets what it maps.
            featureName = string.Empty;
            alternativeFeatureName = string.Empty;
            switch (featureType)
            {
                // A product build resolves to the same key pair as GuidesOperator.
                case EFeatureType.ProductBuild:
                    // NB: Currently using "devkit" or "Guides" operator during build time
                    featureName = Feature_Desktop_GuidesOperator;
                    alternativeFeatureName = Feature_GuidesOperator;
                    break;
                case EFeatureType.Visualization:
                    featureName = Feature_Desktop_Visualization;
                    alternativeFeatureName = Feature_Visualization;
                    break;
                // ProductionLayout and FactoryLayout share the factory layout keys.
                case EFeatureType.ProductionLayout:
                case EFeatureType.FactoryLayout:
                    featureName = Feature_Desktop_FactoryLayout;
                    alternativeFeatureName = Feature_FactoryLayout;
                    break;
                case EFeatureType.DesignReview:
                    featureName = Feature_Desktop_DesignReview;
                    alternativeFeatureName = Feature_DesignReview;
                    break;
                case EFeatureType.GuidesAuthor:
                    featureName = Feature_Desktop_GuidesAuthor;
                    alternativeFeatureName = Feature_GuidesAuthor;
                    break;
                case EFeatureType.GuidesOperator:
                    featureName = Feature_Desktop_GuidesOperator;
                    alternativeFeatureName = Feature_GuidesOperator;
                    break;
                // Any other feature type takes both names from the base mapping.
                default:
                    base.GetFeatures(featureType, out featureName, out alternativeFeatureName);
                    break;
            }
        }

        /// <summary>
        /// Reverses the desktop mapping in GetFeatures; for example, the desktop design review key
        /// becomes Feature_DesignReview, and any other string goes to the base.
        /// </summary>
        protected override string GetStandardisedFeature(string feature)
        {
            switch (feature)
            {
                case Feature_Desktop_Visualization:
                    return Feature_Visualization;
                case Feature_Desktop_FactoryLayout:
                    return Feature_FactoryLayout;
                case Feature_Desktop_DesignReview:
                    return Feature_DesignReview;
                case Feature_Desktop_GuidesAuthor:
                    return Feature_GuidesAuthor;
                case Feature_Desktop_GuidesOperator:
                    return Feature_GuidesOperator;
                default:
                    return base.GetStandardisedFeature(feature);
            }
        }


    }
}
