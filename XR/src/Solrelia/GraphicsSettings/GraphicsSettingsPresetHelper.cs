/*
 * Maps option types to preset fields and to display text for graphics presets. Copy and Equals
 * move or compare the nine setting values. GetValue and the three SetValue overloads read or write
 * one value chosen by option type, and GetPresetDifferences builds the before/after list shown as
 * pending changes. Label and value text come from two registries; when an option has no entry,
 * built-in labels and plain value strings are used. Each registry keeps the first entry registered
 * per option.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace Solrelia.GraphicsSettings
{
    public class GraphicsSettingsPresetHelper
    {
        /// <summary>
        /// Custom labels per option, read by OptionTypeNameFromOptionType.
        /// </summary>
        private Dictionary<GraphicsSettingsInterfaceOptionTypeEnum, string> _displayedSettingsOptionTypeNameOverrides = new Dictionary<GraphicsSettingsInterfaceOptionTypeEnum, string>();
        /// <summary>
        /// Display strings per option, indexed by the preset index, the option's integer value, or
        /// 0/1 for booleans; read by GetValueText.
        /// </summary>
        private Dictionary<GraphicsSettingsInterfaceOptionTypeEnum, string[]> _displayedSettingsValues = new Dictionary<GraphicsSettingsInterfaceOptionTypeEnum, string[]>();

        public void AddDisplayedSettingsOptionTypeNameOverride(GraphicsSettingsInterfaceOptionTypeEnum optionType, string value)
        {
            // A second registration for the same option is ignored, so the first label stays.
            if(_displayedSettingsOptionTypeNameOverrides.ContainsKey(optionType))
            {
                return;
            }

            _displayedSettingsOptionTypeNameOverrides.Add(optionType, value);
        }

        public void AddDisplayedSettingsValues(GraphicsSettingsInterfaceOptionTypeEnum optionType, string[] values)
        {
            // As with labels, only the first array per option is kept.
            if (_displayedSettingsValues.ContainsKey(optionType))
            {
                return;
            }

            _displayedSettingsValues.Add(optionType, values);
        }

        /// <summary>
        /// Duplicates a preset's fields into another existing instance. The manager uses it to keep
        /// its working and custom copies separate from the preset assets.
        /// </summary>
        public void Copy(ref GraphicsSettingsPreset presetToCopyFrom, ref GraphicsSettingsPreset presetToCopyTo, bool setCustomPresetFlags = false)
        {
            // Both arguments must be existing instances, and the target's fields are overwritten
            // in place. Copy never reassigns either reference, so ref only passes the same objects
            // through.
            presetToCopyTo.Name = presetToCopyFrom.Name;
            presetToCopyTo.Index = presetToCopyFrom.Index;
            presetToCopyTo.AntiAliasing = presetToCopyFrom.AntiAliasing;
            presetToCopyTo.SmallMeshScreenPercentage = presetToCopyFrom.SmallMeshScreenPercentage;
            presetToCopyTo.CastShadows = presetToCopyFrom.CastShadows;
            presetToCopyTo.ShadowCastDistance = presetToCopyFrom.ShadowCastDistance;
            presetToCopyTo.UseSoftShadows = presetToCopyFrom.UseSoftShadows;
            presetToCopyTo.ShadowQuality = presetToCopyFrom.ShadowQuality;
            presetToCopyTo.Vsync = presetToCopyFrom.Vsync;
            presetToCopyTo.FrameRateLimit = presetToCopyFrom.FrameRateLimit;
            presetToCopyTo.EyeTextureResolutionScale = presetToCopyFrom.EyeTextureResolutionScale;

            // With the flag set, the copy is relabelled Custom with Index 3 after the values are
            // copied. Index 3 is the same value as the manager's custom preset index.
            if (setCustomPresetFlags)
            {
                presetToCopyTo.Name = "Custom";
                presetToCopyTo.Index = 3;
            }
        }

        public bool Equals(ref GraphicsSettingsPreset presetToCompareFrom, ref GraphicsSettingsPreset presetToCompareTo)
        {
            // Name and Index are left out, so an unedited custom copy of High equals High. Floats
            // are compared with exact ==.
            return presetToCompareFrom.AntiAliasing == presetToCompareTo.AntiAliasing &&
                presetToCompareFrom.SmallMeshScreenPercentage == presetToCompareTo.SmallMeshScreenPercentage &&
                presetToCompareFrom.CastShadows == presetToCompareTo.CastShadows &&
                presetToCompareFrom.ShadowCastDistance == presetToCompareTo.ShadowCastDistance &&
                presetToCompareFrom.UseSoftShadows == presetToCompareTo.UseSoftShadows &&
                presetToCompareFrom.ShadowQuality == presetToCompareTo.ShadowQuality &&
                presetToCompareFrom.Vsync == presetToCompareTo.Vsync &&
                presetToCompareFrom.FrameRateLimit == presetToCompareTo.FrameRateLimit &&
                presetToCompareFrom.EyeTextureResolutionScale == presetToCompareTo.EyeTextureResolutionScale;
        }

        /// <summary>
        /// Returns the value boxed, so callers cast it back to bool, int or float according to the
        /// option.
        /// </summary>
        public object GetValue(ref GraphicsSettingsPreset preset, GraphicsSettingsInterfaceOptionTypeEnum optionType)
        {
            // The Preset option has no field here, because the manager's GetValueFromPreset
            // answers it before calling. Any option without a case logs an error and returns null.
            switch (optionType)
            {
                case GraphicsSettingsInterfaceOptionTypeEnum.AntiAliasing: return preset.AntiAliasing;
                case GraphicsSettingsInterfaceOptionTypeEnum.SmallMeshScreenPercentage: return preset.SmallMeshScreenPercentage;
                case GraphicsSettingsInterfaceOptionTypeEnum.UseShadows: return preset.CastShadows;
                case GraphicsSettingsInterfaceOptionTypeEnum.ShadowDistance: return preset.ShadowCastDistance;
                case GraphicsSettingsInterfaceOptionTypeEnum.UseSoftShadows: return preset.UseSoftShadows;
                case GraphicsSettingsInterfaceOptionTypeEnum.SoftShadowsQuality: return preset.ShadowQuality;
                case GraphicsSettingsInterfaceOptionTypeEnum.UseVsync: return preset.Vsync;
                case GraphicsSettingsInterfaceOptionTypeEnum.MaxFrameRate: return preset.FrameRateLimit;
                case GraphicsSettingsInterfaceOptionTypeEnum.EyeTextureResolutionScale: return preset.EyeTextureResolutionScale;
            }

            Debug.LogError("Option Type missing from value retrieval within GetValue(): " + optionType.ToString());
            return null;
        }

        /// <summary>
        /// Overloads are chosen by the value's C# type, so a bool, an int and a float each reach a
        /// different switch.
        /// </summary>
        public void SetValue(ref GraphicsSettingsPreset preset, GraphicsSettingsInterfaceOptionTypeEnum optionType, bool value)
        {
            // Only the three boolean options accept a bool; any other option logs a warning and
            // leaves the preset unchanged.
            switch (optionType)
            {
                case GraphicsSettingsInterfaceOptionTypeEnum.UseShadows: preset.CastShadows = value; break;
                case GraphicsSettingsInterfaceOptionTypeEnum.UseSoftShadows: preset.UseSoftShadows = value; break;
                case GraphicsSettingsInterfaceOptionTypeEnum.UseVsync: preset.Vsync = value; break;
                default: Debug.LogWarning("Unknown type attempting to be set without matching case: " + optionType.ToString()); break;
            }
        }

        public void SetValue(ref GraphicsSettingsPreset preset, GraphicsSettingsInterfaceOptionTypeEnum optionType, int value)
        {
            // The only integer options are anti-aliasing and shadow quality. A float option passed
            // here, such as ShadowDistance, is not written.
            switch (optionType)
            {
                case GraphicsSettingsInterfaceOptionTypeEnum.AntiAliasing: preset.AntiAliasing = value; break;
                case GraphicsSettingsInterfaceOptionTypeEnum.SoftShadowsQuality: preset.ShadowQuality = value; break;
                default: Debug.LogWarning("Unknown type attempting to be set without matching case: " + optionType.ToString()); break;
            }
        }

        public void SetValue(ref GraphicsSettingsPreset preset, GraphicsSettingsInterfaceOptionTypeEnum optionType, float value)
        {
            // Float options cover the four slider values; an integer option passed as a float is
            // rejected with a warning.
            switch (optionType)
            {
                case GraphicsSettingsInterfaceOptionTypeEnum.SmallMeshScreenPercentage: preset.SmallMeshScreenPercentage = value; break;
                case GraphicsSettingsInterfaceOptionTypeEnum.ShadowDistance: preset.ShadowCastDistance = value; break;
                case GraphicsSettingsInterfaceOptionTypeEnum.MaxFrameRate: preset.FrameRateLimit = value; break;
                case GraphicsSettingsInterfaceOptionTypeEnum.EyeTextureResolutionScale: preset.EyeTextureResolutionScale = value; break;
                default: Debug.LogWarning("Unknown type attempting to be set without matching case: " + optionType.ToString()); break;
            }
        }

        public List<PendingChangeEntry> GetPresetDifferences(ref GraphicsSettingsPreset presetToCompareFrom, ref GraphicsSettingsPreset presetToCompareTo)
        {
            // Entries follow a fixed order: the preset name first, then each value in the order of
            // the checks below, with one entry per differing field. Equal presets give an empty
            // list.
            List<PendingChangeEntry> returnEntries = new List<PendingChangeEntry>();
            GraphicsSettingsInterfaceOptionTypeEnum typeOption = GraphicsSettingsInterfaceOptionTypeEnum.Unknown;

            // Comparing Name catches a switch between presets, including a fixed preset turned
            // Custom by an edit. For example, with High applied and Vsync edited, the list holds a
            // Preset entry from High's text to Custom's text, then a Vsync entry.
            if(presetToCompareFrom.Name != presetToCompareTo.Name)
            {
                typeOption = GraphicsSettingsInterfaceOptionTypeEnum.Preset;
                // Each entry holds the option label, the applied preset's text and the working
                // copy's text.
                returnEntries.Add(new PendingChangeEntry(OptionTypeNameFromOptionType(typeOption), GetValueText(ref presetToCompareFrom, typeOption), GetValueText(ref presetToCompareTo, typeOption)));
            }
            if (presetToCompareFrom.AntiAliasing != presetToCompareTo.AntiAliasing)
            {
                typeOption = GraphicsSettingsInterfaceOptionTypeEnum.AntiAliasing;
                returnEntries.Add(new PendingChangeEntry(OptionTypeNameFromOptionType(typeOption), GetValueText(ref presetToCompareFrom, typeOption), GetValueText(ref presetToCompareTo, typeOption)));
            }
            if (presetToCompareFrom.SmallMeshScreenPercentage != presetToCompareTo.SmallMeshScreenPercentage)
            {
                typeOption = GraphicsSettingsInterfaceOptionTypeEnum.SmallMeshScreenPercentage;
                returnEntries.Add(new PendingChangeEntry(OptionTypeNameFromOptionType(typeOption), GetValueText(ref presetToCompareFrom, typeOption), GetValueText(ref presetToCompareTo, typeOption)));
            }
            if (presetToCompareFrom.CastShadows != presetToCompareTo.CastShadows)
            {
                typeOption = GraphicsSettingsInterfaceOptionTypeEnum.UseShadows;
                returnEntries.Add(new PendingChangeEntry(OptionTypeNameFromOptionType(typeOption), GetValueText(ref presetToCompareFrom, typeOption), GetValueText(ref presetToCompareTo, typeOption)));
            }
            if (presetToCompareFrom.ShadowCastDistance != presetToCompareTo.ShadowCastDistance)
            {
                typeOption = GraphicsSettingsInterfaceOptionTypeEnum.ShadowDistance;
                returnEntries.Add(new PendingChangeEntry(OptionTypeNameFromOptionType(typeOption), GetValueText(ref presetToCompareFrom, typeOption), GetValueText(ref presetToCompareTo, typeOption)));
            }
            if (presetToCompareFrom.UseSoftShadows != presetToCompareTo.UseSoftShadows)
            {
                typeOption = GraphicsSettingsInterfaceOptionTypeEnum.UseSoftShadows;
                returnEntries.Add(new PendingChangeEntry(OptionTypeNameFromOptionType(typeOption), GetValueText(ref presetToCompareFrom, typeOption), GetValueText(ref presetToCompareTo, typeOption)));
            }
            if (presetToCompareFrom.ShadowQuality != presetToCompareTo.ShadowQuality)
            {
                typeOption = GraphicsSettingsInterfaceOptionTypeEnum.SoftShadowsQuality;
                returnEntries.Add(new PendingChangeEntry(OptionTypeNameFromOptionType(typeOption), GetValueText(ref presetToCompareFrom, typeOption), GetValueText(ref presetToCompareTo, typeOption)));
            }
            if (presetToCompareFrom.Vsync != presetToCompareTo.Vsync)
            {
                typeOption = GraphicsSettingsInterfaceOptionTypeEnum.UseVsync;
                returnEntries.Add(new PendingChangeEntry(OptionTypeNameFromOptionType(typeOption), GetValueText(ref presetToCompareFrom, typeOption), GetValueText(ref presetToCompareTo, typeOption)));
            }
            if (presetToCompareFrom.FrameRateLimit != presetToCompareTo.FrameRateLimit)
            {
                typeOption = GraphicsSettingsInterfaceOptionTypeEnum.MaxFrameRate;
                returnEntries.Add(new PendingChangeEntry(OptionTypeNameFromOptionType(typeOption), GetValueText(ref presetToCompareFrom, typeOption), GetValueText(ref presetToCompareTo, typeOption)));
            }
            if (presetToCompareFrom.EyeTextureResolutionScale != presetToCompareTo.EyeTextureResolutionScale)
            {
                typeOption = GraphicsSettingsInterfaceOptionTypeEnum.EyeTextureResolutionScale;
                returnEntries.Add(new PendingChangeEntry(OptionTypeNameFromOptionType(typeOption), GetValueText(ref presetToCompareFrom, typeOption), GetValueText(ref presetToCompareTo, typeOption)));
            }

            return returnEntries;
        }

        /// <summary>
        /// Gives the label shown for an option, both on controls and in pending-change entries.
        /// </summary>
        public string OptionTypeNameFromOptionType(GraphicsSettingsInterfaceOptionTypeEnum optionType)
        {
            // Each case returns the registered override when present, or else its built-in label.
            switch (optionType)
            {
                case GraphicsSettingsInterfaceOptionTypeEnum.Preset: return _displayedSettingsOptionTypeNameOverrides.ContainsKey(optionType) ? _displayedSettingsOptionTypeNameOverrides[optionType] : "Preset";
                case GraphicsSettingsInterfaceOptionTypeEnum.AntiAliasing: return _displayedSettingsOptionTypeNameOverrides.ContainsKey(optionType) ? _displayedSettingsOptionTypeNameOverrides[optionType] : "Anti-Aliasing";
                case GraphicsSettingsInterfaceOptionTypeEnum.SmallMeshScreenPercentage: return _displayedSettingsOptionTypeNameOverrides.ContainsKey(optionType) ? _displayedSettingsOptionTypeNameOverrides[optionType] : "Screen Percentage";
                case GraphicsSettingsInterfaceOptionTypeEnum.UseShadows: return _displayedSettingsOptionTypeNameOverrides.ContainsKey(optionType) ? _displayedSettingsOptionTypeNameOverrides[optionType] : "Shadows";
                case GraphicsSettingsInterfaceOptionTypeEnum.ShadowDistance: return _displayedSettingsOptionTypeNameOverrides.ContainsKey(optionType) ? _displayedSettingsOptionTypeNameOverrides[optionType] : "Shadows Distance";
                case GraphicsSettingsInterfaceOptionTypeEnum.UseSoftShadows: return _displayedSettingsOptionTypeNameOverrides.ContainsKey(optionType) ? _displayedSettingsOptionTypeNameOverrides[optionType] : "Soft Shadows";
                case GraphicsSettingsInterfaceOptionTypeEnum.SoftShadowsQuality: return _displayedSettingsOptionTypeNameOverrides.ContainsKey(optionType) ? _displayedSettingsOptionTypeNameOverrides[optionType] : "Shadows Quality";
                case GraphicsSettingsInterfaceOptionTypeEnum.UseVsync: return _displayedSettingsOptionTypeNameOverrides.ContainsKey(optionType) ? _displayedSettingsOptionTypeNameOverrides[optionType] : "Vsync";
                case GraphicsSettingsInterfaceOptionTypeEnum.MaxFrameRate: return _displayedSettingsOptionTypeNameOverrides.ContainsKey(optionType) ? _displayedSettingsOptionTypeNameOverrides[optionType] : "Max Frame Rate";
                case GraphicsSettingsInterfaceOptionTypeEnum.EyeTextureResolutionScale: return _displayedSettingsOptionTypeNameOverrides.ContainsKey(optionType) ? _displayedSettingsOptionTypeNameOverrides[optionType] : "Eye Resolution Scale";
            }

            // Options without a case get a label naming the enum value instead of an exception.
            return "Unknown Type: " + optionType.ToString();
        }

        /// <summary>
        /// Gives the text shown for one option's value in a preset, used for slider text and
        /// pending-change entries.
        /// </summary>
        public string GetValueText(ref GraphicsSettingsPreset preset, GraphicsSettingsInterfaceOptionTypeEnum optionType)
        {
            string returnValue = string.Empty;
            switch (optionType)
            {
                // Registered preset texts are indexed by preset.Index, so the array needs an entry
                // for every index in use, 0 to 3 including custom.
                case GraphicsSettingsInterfaceOptionTypeEnum.Preset: return _displayedSettingsValues.ContainsKey(optionType) ? _displayedSettingsValues[optionType][preset.Index] : preset.Name;
                // Anti-aliasing and shadow quality use their integer value as the array index; for
                // example, AntiAliasing 2 picks the third string.
                case GraphicsSettingsInterfaceOptionTypeEnum.AntiAliasing: return _displayedSettingsValues.ContainsKey(optionType) ? _displayedSettingsValues[optionType][preset.AntiAliasing] : ConvertValueToString(preset.AntiAliasing);
                // Slider-style options always use their own format and ignore registered value
                // arrays.
                case GraphicsSettingsInterfaceOptionTypeEnum.SmallMeshScreenPercentage: return GetSmallMeshScreenPercentageText(ref preset);
                // Boolean options map false to index 0 and true to index 1. With Vsync on and
                // values ["Off","On"] the text is "On"; without registered values it is "True".
                case GraphicsSettingsInterfaceOptionTypeEnum.UseShadows: return _displayedSettingsValues.ContainsKey(optionType) ? _displayedSettingsValues[optionType][ConvertBoolToInt(preset.CastShadows)] : ConvertValueToString(preset.CastShadows);
                case GraphicsSettingsInterfaceOptionTypeEnum.ShadowDistance: return GetShadowDistanceText(ref preset);
                case GraphicsSettingsInterfaceOptionTypeEnum.UseSoftShadows: return _displayedSettingsValues.ContainsKey(optionType) ? _displayedSettingsValues[optionType][ConvertBoolToInt(preset.UseSoftShadows)] : ConvertValueToString(preset.UseSoftShadows);
                case GraphicsSettingsInterfaceOptionTypeEnum.SoftShadowsQuality: return _displayedSettingsValues.ContainsKey(optionType) ? _displayedSettingsValues[optionType][preset.ShadowQuality] : ConvertValueToString(preset.ShadowQuality);
                case GraphicsSettingsInterfaceOptionTypeEnum.UseVsync: return _displayedSettingsValues.ContainsKey(optionType) ? _displayedSettingsValues[optionType][ConvertBoolToInt(preset.Vsync)] : ConvertValueToString(preset.Vsync);
                // Frame rate has no lookup or unit and prints its float value as is; for example,
                // 72 gives "72".
                case GraphicsSettingsInterfaceOptionTypeEnum.MaxFrameRate: return ConvertValueToString(preset.FrameRateLimit);
                case GraphicsSettingsInterfaceOptionTypeEnum.EyeTextureResolutionScale: return GetEyeTextureResolutionScaleText(ref preset);
            }

            // Reached by options with no case, such as Unknown; the error is logged and an empty
            // string is returned.
            Debug.LogError("Option Type missing from value retrieval within GetValueText(): " + optionType.ToString());
            return returnValue;
        }

        private string GetSmallMeshScreenPercentageText(ref GraphicsSettingsPreset preset)
        {
            // One decimal place, rounded, then a percent sign, so 12.34 gives "12.3%". The decimal
            // separator follows the current culture, since no format provider is passed.
            return string.Format("{0:0.0}", preset.SmallMeshScreenPercentage) + "%";
        }

        private string GetShadowDistanceText(ref GraphicsSettingsPreset preset)
        {
            // The distance prints with a metre suffix, so 50 gives "50m".
            return string.Format("{0}m", preset.ShadowCastDistance);
        }

        private string GetEyeTextureResolutionScaleText(ref GraphicsSettingsPreset preset)
        {
            // The scale prints with an x suffix, so 1.5 gives "1.5x".
            return string.Format("{0}x", preset.EyeTextureResolutionScale);
        }

        private string ConvertValueToString(int value)
        {
            // Plain ToString under the current culture, used by the integer fallbacks.
            return value.ToString();
        }

        private string ConvertValueToString(float value)
        {
            // Used for MaxFrameRate, so fractional limits print with their decimals.
            return value.ToString();
        }

        private string ConvertValueToString(bool value)
        {
            // Booleans print as "True" or "False".
            return value.ToString();
        }

        private int ConvertBoolToInt(bool value)
        {
            // Turns a boolean into the index used for two-entry value arrays.
            return value ? 1 : 0;
        }
    }
}
