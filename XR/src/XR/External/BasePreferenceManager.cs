/*
 * Holds client preferences fetched from the web client as raw name/value strings and exposes them
 * as typed settings. BeginRefresh starts RequestPreferencesAsync, which empties the shared
 * dictionary, refills it from WebClientManager and then raises OnPreferencesChanged, whether or
 * not the fetch worked. Every typed property reads the dictionary again on each access through
 * BoolValue, FloatValue or ColorValue. When a key is missing or its value does not parse, the
 * property falls back to a default, so values change as soon as a refresh lands. IsProcessing
 * stops a second fetch from starting while one is running.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using XR.Utility;

namespace XR.External
{
    public abstract class BasePreferenceManager
    {
        /// <summary>
        /// Keys looked up in the fetched preferences; the properties below map each key to a typed
        /// value.
        /// </summary>
        const string FRAME_RATE = "FrameRate";
        const string DISABLE_SINGLE_USER = "DisableSingleUser";
        const string DEBUG_MODE = "VerboseDebug";
        const string WORLD_AXIS = "WorldAxis";
        const string LASER_PREFERENCE = "ShowFullLaser";
        const string MENU_ROW_PERSISTENCE = "MenuRowPersistence";
        const string LOAD_LAYOUT_TALLAFEN_DEFAULT = "LoadLayoutTallafenByDefault";
        const string SET_LAYOUT_GLOBAL_POSITIONS = "SetLayoutGlobalPositions";
        const string ENABLE_UNGROUP_STRUCTURE = "EnableUngroupStructure";
        const string MAXIMISE_COLLABORATION_BOUNDS = "MaximiseCollaborationBounds";
        const string CLIENT_POINTER_DEFAULT = "ClientPointerDefault";
        const string TOOLS = "Tools";
        const string MANIPULATION_BOX = "ShowManipulationBox";
        const string ENABLE_CHECKLISTS = "EnableChecklists";
        const string GUIDES_SUPPORT = "GuidesSupport";
        /// <summary>
        /// Older spelling of the guides key, still honoured: GuidesSupport is true if either key
        /// parses as true.
        /// </summary>
        const string GUIDES_SUPPORT_OLD = "Guides_Support";
        const string PRESENTER_VIEW = "EnablePresenterViewLegacy";
        const string ENABLE_TEXT_DICTATION = "EnableTextDictation";
        const string ALLOW_WORLD_SCENES_IN_COLLABORATION = "AllowScenesInCollaboration";
        const string IGNORE_MATERIAL_SPECULAR = "AlternativeMaterialProcessing";
        const string INCLUDE_VIEW_MENU = "IncludeViewMenu";
        const string ENABLE_POSITION_DEBUG = "EnablePositionDebug";
        const string COMMENTS_SAVE_LAYOUT = "CommentsForceLayoutSaves";
        const string DETAILED_PRODUCT_STRUCTURE = "ShowDetailedProductStructure";
        const string MODEL_LISTING_CUSTOM_TIMEOUT_SECONDS = "ModelListingWebCallTimeoutSeconds";
        const string USE_LEGACY_ALIGNMENT_BEHAVIOUR = "UseLegacyAlignmentBehaviour";
        const string UNLOCK_COMPONENT_QUESTION_PROMPT = "UnlockComponentQuestionPrompt";
        const string UNCAP_SHAPED_LINES_LENGTH = "UncapShapedLinesLength";
        const string PANORAMIC_IMAGE_ENABLE = "EnablePanoramicImages";

        public const string USE_PAGED_MODEL_LISTING = "UsePagedModelListing";
        public const string DEFAULT_HIGHLIGHT_COLOUR = "DefaultHighlightColor";

        /// <summary>
        /// Raised at the end of every refresh, whether it succeeded, got a null result or threw, so
        /// listeners should reread values rather than assume new data arrived.
        /// </summary>
        public event Action OnPreferencesChanged;

        /// <summary>
        /// Raw server values keyed by preference name; cleared at the start of each refresh and
        /// refilled when the fetch returns.
        /// </summary>
        readonly Dictionary<string, string> _preferences = new Dictionary<string, string>();
        
        /// <summary>
        /// True from BeginRefresh until RequestPreferencesAsync finishes; during that time the
        /// dictionary is empty, so every property returns its default.
        /// </summary>
        public bool IsProcessing { get; private set; }
        /// <summary>
        /// Holds the web client's error string from the last fetch, or "Exception: " plus the
        /// message if the fetch threw; each refresh overwrites it.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// IsTrue gives the same result as BoolValue with a false default: missing or unparsable
        /// entries read as false.
        /// </summary>
        public bool IsSingleUserDisabled => IsTrue(DISABLE_SINGLE_USER);
        public bool IsVerboseDebug => IsTrue(DEBUG_MODE);

        /// <summary>
        /// Defaults differ per property: those passing true, such as HasWorldAxis, stay on unless
        /// the server sends a parsable false. Example: a value of "no" fails bool.TryParse, so
        /// HasWorldAxis still reads true.
        /// </summary>
        public bool IsFrameRateEnabled => BoolValue(FRAME_RATE);
        public bool HasWorldAxis => BoolValue(WORLD_AXIS, true);
        public bool ShowFullLaserPointer => BoolValue(LASER_PREFERENCE, true);
        public bool PersistentMenuRowsEnabled => BoolValue(MENU_ROW_PERSISTENCE);
        public bool SelectLayoutAsInitial => BoolValue(LOAD_LAYOUT_TALLAFEN_DEFAULT);
        public bool SetLayoutGlobalPositions => BoolValue(SET_LAYOUT_GLOBAL_POSITIONS);
        public bool IsHideSceneryBounds => BoolValue("HideSceneryBounds");
        public bool EnableUngroupStructure => BoolValue(ENABLE_UNGROUP_STRUCTURE);
        public bool MaximiseCollaborationBounds => BoolValue(MAXIMISE_COLLABORATION_BOUNDS);
        public bool ToolsEnabled => BoolValue(TOOLS);
        public bool GuidesSupport => BoolValue(GUIDES_SUPPORT) || BoolValue(GUIDES_SUPPORT_OLD);
        public bool ClientPointerEnabled => BoolValue(CLIENT_POINTER_DEFAULT, true);
        public bool ShowManipulationBox => BoolValue(MANIPULATION_BOX, true);
        public bool EnableChecklists => BoolValue(ENABLE_CHECKLISTS);
        public bool EnablePresenterView => BoolValue(PRESENTER_VIEW);
        public bool EnableTextDictation => BoolValue(ENABLE_TEXT_DICTATION);
        public bool AllowWorldScenesInCollaboration => BoolValue(ALLOW_WORLD_SCENES_IN_COLLABORATION);
        public bool IgnoreMaterialSpecular => BoolValue(IGNORE_MATERIAL_SPECULAR);
        public bool EnableViewsMenu => BoolValue(INCLUDE_VIEW_MENU, true);
        public bool EnablePositionDebug => BoolValue(ENABLE_POSITION_DEBUG);
        public bool CommentsSaveLayout => BoolValue(COMMENTS_SAVE_LAYOUT);
        public bool ShowDetailedProductStructure => BoolValue(DETAILED_PRODUCT_STRUCTURE);
        /// <summary>
        /// Parsed as a float and truncated toward zero: "12.7" gives 12, and a missing or
        /// unparsable entry gives 0.
        /// </summary>
        public int ModelListingTimeoutSeconds => (int)FloatValue(MODEL_LISTING_CUSTOM_TIMEOUT_SECONDS);
        public bool UseLegacyAlignmentBehaviour => BoolValue(USE_LEGACY_ALIGNMENT_BEHAVIOUR);
        /// <summary>
        /// Reads false whenever the web client is disabled, whatever the stored preference says.
        /// </summary>
        public bool UsePagedModelListing => WebClientManager.Instance.IsEnabled && BoolValue(USE_PAGED_MODEL_LISTING);
        public bool UnlockComponentQuestionPrompt => BoolValue(UNLOCK_COMPONENT_QUESTION_PROMPT);
        /// <summary>
        /// Null when the key is missing or the value is not a colour Unity can parse.
        /// </summary>
        public Color? DefaultHighlightColour => ColorValue(DEFAULT_HIGHLIGHT_COLOUR);
        public bool UncapShapedLinesLength => BoolValue(UNCAP_SHAPED_LINES_LENGTH);
        public bool PanoramicImagesEnabled => BoolValue(PANORAMIC_IMAGE_ENABLE);
        
        /// <summary>
        /// Calls made while a refresh is running are ignored, not queued. The task is not awaited;
        /// RequestPreferencesAsync catches its own exceptions and clears IsProcessing itself.
        /// </summary>
        public void BeginRefresh()
        {
            if(!IsProcessing)
            {
                IsProcessing = true;
                RequestPreferencesAsync();
            }
        }

        /// <summary>
        /// True even when the stored value is empty or unparsable; only the key's presence is
        /// checked.
        /// </summary>
        public bool HasEntry(string preferenceName) => _preferences.ContainsKey(preferenceName);

        public bool IsTrue(string preferenceName)
        {            
            bool result;
            // bool.TryParse ignores case and surrounding whitespace, so "TRUE" counts as true;
            // anything else, including "1", reads false.
            return _preferences.ContainsKey(preferenceName) && bool.TryParse(_preferences[preferenceName], out result) && result;
        }

        /// <summary>
        /// Returns the raw string without parsing, or null if the key is absent.
        /// </summary>
        public string EntryValue(string preferenceName)
        {
            if (!_preferences.ContainsKey(preferenceName))
            {
                return null;
            }

            return _preferences[preferenceName];
        }
        
        async Task RequestPreferencesAsync()
        {
            try
            {
                // Cleared before awaiting the fetch, so readers see defaults during the request
                // and no stale values survive a failed one.
                _preferences.Clear();

                (var preferences, var error) = await WebClientManager.Instance.GetPreferencesAsync();
                LastError = error;

                if (preferences != null)
                {
                    foreach(var pref in preferences)
                        _preferences.TryAdd(pref.Name, pref.Value);

                    // Runs only when preferences arrived: verbose logging then follows the new
                    // VerboseDebug entry, while a refresh that returns nothing leaves the mode as
                    // it was.
                    VerboseDebug.SetVerboseMode(IsVerboseDebug);
                    VerboseDebug.Log($"[Preferences] Obtained {_preferences.Count} Client Preferences", LogType.Warning);
                }
                else
                {
                    VerboseDebug.Log("[Preferences] No Client Preferences are available", LogType.Warning);
                }
            }
            catch (Exception exception)
            {
                LastError = $"Exception: {exception.Message}";
            }
            finally
            {
                // Cleared in finally so that a fetch that throws still allows the next
                // BeginRefresh.
                IsProcessing = false;
            }

            // Placed outside the try, so it fires after IsProcessing is already false and a
            // handler can start another refresh.
            OnPreferencesChanged?.Invoke();
        }

        protected bool BoolValue(string preferenceName, bool defaultValue = false)
        {
            // The default is used both when the key is missing and when the value fails to parse.
            return _preferences.ContainsKey(preferenceName) && bool.TryParse(_preferences[preferenceName], out var v) ? v : defaultValue;
        }

        protected float FloatValue(string preferenceName, float defaultValue = 0f)
        {
            // float.TryParse uses the current culture, so the decimal separator follows the
            // device's locale.
            return _preferences.ContainsKey(preferenceName) && float.TryParse(_preferences[preferenceName], out var v) ? v : defaultValue;
        }

        protected string StringValue(string preferenceName, string defaultValue = null)
        {
            // Unlike the other readers, returns the stored string as it is, even if empty.
            return _preferences.TryGetValue(preferenceName, out var v) ? v : defaultValue;
        }

        protected Color? ColorValue(string preferenceName, Color? defaultValue = null)
        {
            Color? result = defaultValue;

            if(_preferences.ContainsKey(preferenceName))
            {
                // must start with # for Unity parse
                string value = _preferences[preferenceName];
                // The prefix is added only when missing, so "FF0000" and "#FF0000" both parse to
                // red.
                if(!value.StartsWith("#"))
                    value = "#" + value;

                // On a failed parse the result keeps the caller's default.
                if(ColorUtility.TryParseHtmlString(value, out var colour))
                    result = colour;
            }

            return result;
        }
    }
}
