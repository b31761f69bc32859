/*
 * Typed read-only views over named preference keys held by the base preference manager, shared
 * through one static instance. Each property access calls the base reader again.
 * CaldedorLoadAllWorkzonesEnabled and Show360ViewerListingByDefault pass true as the default
 * argument, while the others use the base default.
 */
namespace XR.External
{
    public class PreferenceManager : BasePreferenceManager
    {
        /// <summary>
        /// Created once by the static initializer, and every caller shares it.
        /// </summary>
        public static readonly PreferenceManager Instance = new PreferenceManager();

        private const string CALDEDOR_SUPPORT = "CaldedorSupport";
        private const string CALDEDOR_URL = "CaldedorURL";
        private const string CALDEDOR_LAYOUT_OFFSET = "CaldedorLayoutOffset";
        private const string CALDEDOR_LOAD_ALL_WORKZONES = "CaldedorLoadAllWorkzones";
        private const string GUIDES_LABELS = "EnableGuideLabels";
        private const string ENABLE_SWAP_COMPONENT = "EnableSwapComponent";
        private const string ENABLE_DYNAMIC_WALLS = "EnableDynamicWalls";
        private const string SHOW_360_VIEWER_LISTING_BY_DEFAULT = "Show360ViewerListingByDefault";
        private const string CUSTOM_MAX_BOUNDS = "CustomMaxBounds";

        public bool GuidesLabelsEnabled => BoolValue(GUIDES_LABELS);

        public bool CaldedorSupportEnabled => BoolValue(CALDEDOR_SUPPORT);

        public string CaldedorURL => StringValue(CALDEDOR_URL);

        public bool CaldedorLayoutOffsetEnabled => BoolValue(CALDEDOR_LAYOUT_OFFSET);

        public bool CaldedorLoadAllWorkzonesEnabled => BoolValue(CALDEDOR_LOAD_ALL_WORKZONES, true);
        
        public bool EnableSwapComponent => BoolValue(ENABLE_SWAP_COMPONENT);
        
        public bool EnableDynamicWalls => BoolValue(ENABLE_DYNAMIC_WALLS);
        
        public bool Show360ViewerListingByDefault  => BoolValue(SHOW_360_VIEWER_LISTING_BY_DEFAULT, true);

        /// <summary>
        /// Read through FloatValue with no explicit default.
        /// </summary>
        public float CustomMaxBoundsValue => FloatValue(CUSTOM_MAX_BOUNDS);
    }
}
