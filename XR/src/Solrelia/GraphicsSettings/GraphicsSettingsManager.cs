/*
 * Owns the graphics presets and the pending edits to them. Three fixed presets plus a custom one
 * are addressed by index 0 to 3. The On...ValueChanged methods change a working copy, and any edit
 * to a fixed preset first turns the working copy into the custom preset. ApplyCurrentConfiguration
 * commits the selection: it stores the index in PlayerPrefs, writes the custom preset to an XML
 * file when it changed, and pushes the result to the URP asset manager and to the lights given
 * through UpdateLightsCollection. Awake runs the one-time setup, which restores the last index and
 * the saved custom file.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using Solrelia.URPAssetManagement;
using UnityEngine;

namespace Solrelia.GraphicsSettings
{
    [RequireComponent(typeof(URPAssetManager))]
    public class GraphicsSettingsManager : MonoBehaviour
    {
        /// <summary>
        /// Set during Initialise, so it is only valid after this component's Awake has run.
        /// </summary>
        public static GraphicsSettingsManager Instance { get; private set; }

        public GraphicsSettingsPresetHelper PresetHelper { get { return _presetHelper; } }

        public URPAssetTypeEnum CurrentInUseURPAssetType { get { return _urpAssetManager.CurrentURPAssetType; } }

        public ModelMaterials ModelMaterials { get { return _modelMaterials; } }

        [Header("URP Asset Manager")]
        [SerializeField] private URPAssetManager _urpAssetManager;
        [Header("Graphics Settings Presets")]
        [SerializeField] private GraphicsSettingsPreset _lowPreset;
        [SerializeField] private GraphicsSettingsPreset _mediumPreset;
        [SerializeField] private GraphicsSettingsPreset _highPreset;
        [Header("Custom Graphics Settings")]
        [SerializeField] private GraphicsSettingsPreset _customPreset;
        [Header("Material Usage")]
        [SerializeField] private ModelMaterials _modelMaterials;

        /// <summary>
        /// Reference to the preset currently applied: one of the three assets or
        /// _customPresetConfig itself, not a copy.
        /// </summary>
        protected GraphicsSettingsPreset _currentInUsePreset;

        private const int CUSTOM_PRESET_INDEX = 3;
        private const string PREVIOUS_GRAPHICS_PRESET_INDEX = "PreviousGraphicsSettingsIndex";
        private const string CUSTOM_GRAPHICS_PRESET_FILE_NAME = "CustomGraphicsPreset.dat";

        private GraphicsSettingsPresetHelper _presetHelper = new GraphicsSettingsPresetHelper();
        /// <summary>
        /// Working copy that every edit writes to; ChangePreset overwrites it from the chosen
        /// preset, so unapplied edits are discarded.
        /// </summary>
        private GraphicsSettingsPreset _currentSelectedPreset;
        /// <summary>
        /// Runtime instance holding the custom values, so edits never touch the serialized
        /// _customPreset asset.
        /// </summary>
        private GraphicsSettingsPreset _customPresetConfig;
        private List<Light> _currentActiveLightsCollection = new List<Light>();
        private int _currentInUsePresetIndex;
        private int _currentSelectedPresetIndex;
        private bool _hasInitialised;

        private string _persistentDataPath = string.Empty;
        private string _customGraphicsPresetFilePath = string.Empty;

        public bool IsCurrentSelectedPresetCustom { get { return _currentSelectedPresetIndex == CUSTOM_PRESET_INDEX; } }
        /// <summary>
        /// Compares only the nine setting values, not Name or Index, so a working copy labelled
        /// Custom that still holds the saved values counts as unchanged.
        /// </summary>
        public bool CustomPresetIsUnchanged { get { return _presetHelper.Equals(ref _customPresetConfig, ref _currentSelectedPreset); } }

        public GraphicsSettingsPreset GetPresetFromIndex(int index)
        {
            // Indices outside 0 to 3 fall back to the medium preset, though ChangePreset still
            // stores the raw index.
            switch (index)
            {
                case 0: return _lowPreset;
                case 1: return _mediumPreset;
                case 2: return _highPreset;
                case CUSTOM_PRESET_INDEX: return _customPresetConfig;
                default: return _mediumPreset;
            }
        }

        public Action OnGraphicsPresetChanged;

        /// <summary>
        /// True when applying would change nothing. The indices must match, and for the custom
        /// preset the working copy must also equal the saved custom values. Fixed presets need no
        /// value check, because editing one moves the selection to custom.
        /// </summary>
        public bool CurrentSelectionMatchesInUse
        {
            get
            {
                if (_currentInUsePresetIndex != _currentSelectedPresetIndex)
                {
                    return false;
                }

                if (_currentInUsePresetIndex == CUSTOM_PRESET_INDEX)
                {
                    return CustomPresetIsUnchanged;
                }

                return true;
            }
        }

        public void ChangePreset(int newPresetIndex)
        {
            _currentSelectedPresetIndex = newPresetIndex;
            GraphicsSettingsPreset presetToBeCopied = GetPresetFromIndex(_currentSelectedPresetIndex);
            // Name and Index come from the source as well, since the custom flags are off.
            _presetHelper.Copy(ref presetToBeCopied, ref _currentSelectedPreset, false);
        }

        public object GetValueFromPreset(GraphicsSettingsInterfaceOptionTypeEnum optionType)
        {
            // The preset choice is not a field of the preset, so its index is returned directly.
            if (optionType == GraphicsSettingsInterfaceOptionTypeEnum.Preset)
            {
                return _currentSelectedPresetIndex;
            }

            return _presetHelper.GetValue(ref _currentSelectedPreset, optionType);
        }

        public string GetSliderText(GraphicsSettingsInterfaceOptionTypeEnum optionType, float value)
        {
            return _presetHelper.GetValueText(ref _currentSelectedPreset, optionType);
        }

        public bool OnToggleValueChanged(GraphicsSettingsInterfaceOptionTypeEnum optionType, bool value)
        {
            // The switch to custom happens before the write, so the new value lands on the working
            // copy relabelled Custom. The returned flag tells the caller that the preset display
            // must now show custom.
            bool presetIsCustomBeforeUpdate = ValueChangeForcesCustomPresetDisplay();
            _presetHelper.SetValue(ref _currentSelectedPreset, optionType, value);
            return presetIsCustomBeforeUpdate;
        }

        public bool OnSelectionValueChanged(GraphicsSettingsInterfaceOptionTypeEnum optionType, int value)
        {
            if (optionType == GraphicsSettingsInterfaceOptionTypeEnum.Preset)
            {
                // Picking a preset replaces the working copy and always reports that the display
                // changed.
                ChangePreset(value);
                return true;
            }
            else
            {
                bool presetIsCustomBeforeUpdate = ValueChangeForcesCustomPresetDisplay();
                _presetHelper.SetValue(ref _currentSelectedPreset, optionType, value);
                return presetIsCustomBeforeUpdate;
            }
        }

        public bool OnSliderValueChanged(GraphicsSettingsInterfaceOptionTypeEnum optionType, float value)
        {
            bool presetIsCustomBeforeUpdate = ValueChangeForcesCustomPresetDisplay();
            _presetHelper.SetValue(ref _currentSelectedPreset, optionType, value);
            return presetIsCustomBeforeUpdate;
        }

        public void ApplyCurrentConfiguration()
        {
            _currentInUsePresetIndex = _currentSelectedPresetIndex;
            // Persisting the index lets the next Initialise restore this selection.
            PlayerPrefs.SetInt(PREVIOUS_GRAPHICS_PRESET_INDEX, _currentInUsePresetIndex);
            // The custom values are copied and saved before GetPresetFromIndex is read, so index 3
            // applies the freshly updated _customPresetConfig.
            if (_currentInUsePresetIndex == CUSTOM_PRESET_INDEX && !CustomPresetIsUnchanged)
            {
                _presetHelper.Copy(ref _currentSelectedPreset, ref _customPresetConfig, false);
                SaveCustomGraphicsSettingsPreset();
            }

            ApplyGraphicsSettingsPreset(GetPresetFromIndex(_currentInUsePresetIndex));
        }

        public void ResetToInUseConfiguration()
        {
            // Recopies the applied preset over the working copy, dropping all unapplied edits; for
            // custom this restores the saved custom values.
            ChangePreset(_currentInUsePresetIndex);
        }

        public void UpdateLightsCollection(List<Light> lights)
        {
            // A null list is treated as no lights, which clears the collection.
            if (lights == null)
            {
                lights = new List<Light>();
            }

            _currentActiveLightsCollection = lights;
            ApplyShadowPropertiesToLights();
            // Listeners are raised after every light update, not only after preset changes.
            if (OnGraphicsPresetChanged != null)
            {
                OnGraphicsPresetChanged();
            }
        }

        public void CopyCurrentConfigToAlteredPreset()
        {
            // Already custom: the working copy may hold edits, so it is left alone.
            if (_currentSelectedPresetIndex == CUSTOM_PRESET_INDEX)
            {
                return;
            }

            GraphicsSettingsPreset presetToBeCopied = GetPresetFromIndex(_currentSelectedPresetIndex);
            // Recopying from the fixed preset with the custom flags keeps its values but relabels
            // the copy with Name "Custom" and Index 3. For example, editing Vsync while High is
            // selected starts from High's values.
            _presetHelper.Copy(ref presetToBeCopied, ref _currentSelectedPreset, true);
            _currentSelectedPresetIndex = CUSTOM_PRESET_INDEX;
        }

        public bool ValueChangeForcesCustomPresetDisplay()
        {
            // Returns true only on the first edit away from a fixed preset; later edits to the
            // custom preset return false.
            if(IsCurrentSelectedPresetCustom == false)
            {
                CopyCurrentConfigToAlteredPreset();
                return true;
            }

            return false;
        }

        public void ChangeInUseURPAsset(URPAssetTypeEnum urpType)
        {
            _urpAssetManager.UseURPAsset(urpType);
        }

        public List<PendingChangeEntry> GetPendingPresetChanges()
        {
            // Lists per-option differences from the applied preset to the working copy, using the
            // helper's display names and value texts.
            return _presetHelper.GetPresetDifferences(ref _currentInUsePreset, ref _currentSelectedPreset);
        }

        private void Initialise()
        {
            // Repeated calls after the first are ignored.
            if (_hasInitialised)
            {
                return;
            }
            Instance = this;
            // Without a saved index, setup starts on index 2, the high preset.
            _currentInUsePresetIndex = 2;
            if (PlayerPrefs.HasKey(PREVIOUS_GRAPHICS_PRESET_INDEX))
            {
                _currentInUsePresetIndex = PlayerPrefs.GetInt(PREVIOUS_GRAPHICS_PRESET_INDEX);
            }

            _currentSelectedPresetIndex = _currentInUsePresetIndex;

            _persistentDataPath = Application.persistentDataPath;
            _customGraphicsPresetFilePath = Path.Combine(_persistentDataPath, CUSTOM_GRAPHICS_PRESET_FILE_NAME);
            GraphicsSettingsPreset customPresetConfigAsset = ReadCustomGraphicsSettingsPreset();
            // The custom config must exist before GetPresetFromIndex below, since index 3 resolves
            // to it. The saved file wins over the _customPreset asset when present.
            _customPresetConfig = ScriptableObject.CreateInstance<GraphicsSettingsPreset>();
            GraphicsSettingsPreset presetToCopyFrom = customPresetConfigAsset != null ? customPresetConfigAsset : _customPreset;
            _presetHelper.Copy(ref presetToCopyFrom, ref _customPresetConfig, false);

            // The working copy is filled from the custom config first and then overwritten by the
            // in-use preset, so it ends up matching what is applied.
            _currentSelectedPreset = ScriptableObject.CreateInstance<GraphicsSettingsPreset>();
            _presetHelper.Copy(ref _customPresetConfig, ref _currentSelectedPreset, false);
            _currentInUsePreset = GetPresetFromIndex(_currentInUsePresetIndex);

            _presetHelper.Copy(ref _currentInUsePreset, ref _currentSelectedPreset, false);
            ApplyGraphicsSettingsPreset(_currentInUsePreset);

            _hasInitialised = true;
        }

        protected virtual void ApplyGraphicsSettingsPreset(GraphicsSettingsPreset graphicsSettingsPreset)
        {
            _currentInUsePreset = graphicsSettingsPreset;

            if (_urpAssetManager != null)
            {
                _urpAssetManager.ApplyGraphicsSettingsToURPAssets(graphicsSettingsPreset);
            }

            ApplyShadowPropertiesToLights();
        }

        private void ApplyShadowPropertiesToLights()
        {
            for(int i = 0; i < _currentActiveLightsCollection.Count; ++i)
            {
                Light light = _currentActiveLightsCollection[i];
                // No shadows when CastShadows is off; otherwise Soft or Hard, chosen by
                // UseSoftShadows.
                light.shadows = _currentInUsePreset.CastShadows ? _currentInUsePreset.UseSoftShadows ? LightShadows.Soft : LightShadows.Hard : LightShadows.None;
                // The integer quality is cast straight to Unity's LightShadowResolution, so 0
                // gives Low and 3 gives VeryHigh.
                light.shadowResolution = (UnityEngine.Rendering.LightShadowResolution)_currentInUsePreset.ShadowQuality;
            }
        }

        private void SaveCustomGraphicsSettingsPreset()
        {
            if(_customPresetConfig == null)
            {
                return;
            }

            // The preset is serialised to XML in memory first, then written to the file, replacing
            // any earlier contents.
            XmlSerializer xmlSerialiser = new XmlSerializer(typeof(GraphicsSettingsPreset));
            using(XR.ManageCache.Utf8StringWriter customPresetStringWriter = new XR.ManageCache.Utf8StringWriter())
            {
                xmlSerialiser.Serialize(customPresetStringWriter, _customPresetConfig);
                using (StreamWriter writer = new StreamWriter(_customGraphicsPresetFilePath, false))
                {
                    writer.Write(customPresetStringWriter.ToString());
                }
            }
        }

        /// <summary>
        /// Returns null when no file exists. The name and index are forced to the custom ones, since
        /// the file holds neither. A file that fails to parse throws out of this method.
        /// </summary>
        private GraphicsSettingsPreset ReadCustomGraphicsSettingsPreset()
        {
            if(File.Exists(_customGraphicsPresetFilePath) == false)
            {
                return null;
            }

            GraphicsSettingsPreset customPresetConfigAsset = null;
            XmlSerializer xmlSerialiser = new XmlSerializer(typeof(GraphicsSettingsPreset));
            using (XR.External.ProgressStream customPresetStringWriter = new XR.External.ProgressStream(new FileStream(_customGraphicsPresetFilePath, FileMode.Open, FileAccess.Read, FileShare.Read), new FileInfo(_customGraphicsPresetFilePath).Length))
            {
                customPresetConfigAsset = (GraphicsSettingsPreset)xmlSerialiser.Deserialize(customPresetStringWriter);
                customPresetConfigAsset.Name = "Custom";
                customPresetConfigAsset.Index = CUSTOM_PRESET_INDEX;
            }
            
            return customPresetConfigAsset;
        }

        protected virtual void Awake()
        {
            Initialise();
        }
    }
}
