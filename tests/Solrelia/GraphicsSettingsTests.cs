using System.Collections.Generic;
using System.IO;
using Solrelia.GraphicsSettings;
using Solrelia.URPAssetManagement;
using Tests.Root;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace Tests.SolreliaJobs
{
    /// <summary>V18: graphics presets chosen, edited into the custom preset, applied and kept for the next run.</summary>
    public class GraphicsSettingsTests : RootScene
    {
        private static GraphicsSettingsPreset Preset(string name, int index, bool shadows, float frameRate)
        {
            var preset = ScriptableObject.CreateInstance<GraphicsSettingsPreset>();
            preset.Name = name;
            preset.Index = index;
            preset.CastShadows = shadows;
            preset.ShadowQuality = 2;
            preset.FrameRateLimit = frameRate;
            return preset;
        }

        private static DesktopGraphicsSettingsManager CreateManager()
        {
            return Create<DesktopGraphicsSettingsManager>("GraphicsSettings",
                "_lowPreset", Preset("Low", 0, false, 30f),
                "_mediumPreset", Preset("Medium", 1, true, 60f),
                "_highPreset", Preset("High", 2, true, 90f),
                "_customPreset", Preset("Custom", 3, false, 45f));
        }

        [Fact]
        public void V18_GraphicsPresets()
        {
            PlayerPrefs.DeleteKey("PreviousGraphicsSettingsIndex");
            DesktopGraphicsSettingsManager manager = CreateManager();

            // With no stored choice the high preset is in use.
            Assert.Same(manager, GraphicsSettingsManager.Instance);
            Assert.Equal(2, manager.GetValueFromPreset(GraphicsSettingsInterfaceOptionTypeEnum.Preset));
            Assert.Equal(90, Application.targetFrameRate);

            // Lights follow the preset's shadows.
            var light = new GameObject("Sun").AddComponent<Light>();
            manager.UpdateLightsCollection(new List<Light> { light });
            Assert.Equal(LightShadows.Soft, light.shadows);

            // Choosing low is pending until applied.
            manager.OnSelectionValueChanged(GraphicsSettingsInterfaceOptionTypeEnum.Preset, 0);
            Assert.False(manager.CurrentSelectionMatchesInUse);
            Assert.NotEmpty(manager.GetPendingPresetChanges());
            manager.ApplyCurrentConfiguration();
            Assert.True(manager.CurrentSelectionMatchesInUse);
            Assert.Equal(LightShadows.None, light.shadows);
            Assert.Equal(30, Application.targetFrameRate);
            Assert.Equal(0, PlayerPrefs.GetInt("PreviousGraphicsSettingsIndex"));

            // Editing one option turns the selection into the custom preset, built from low; applying saves it to a file.
            Assert.True(manager.OnSliderValueChanged(GraphicsSettingsInterfaceOptionTypeEnum.MaxFrameRate, 120f));
            Assert.True(manager.IsCurrentSelectedPresetCustom);
            Assert.False(manager.OnToggleValueChanged(GraphicsSettingsInterfaceOptionTypeEnum.UseVsync, false));
            manager.ApplyCurrentConfiguration();
            Assert.Equal(120, Application.targetFrameRate);
            Assert.Equal(0, QualitySettings.vSyncCount);
            Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "CustomGraphicsPreset.dat")));

            // The next run starts with the saved custom preset.
            Object.Destroy(manager.gameObject);
            PlayerLoop.RunFrame();
            DesktopGraphicsSettingsManager next = CreateManager();
            Assert.Equal(3, next.GetValueFromPreset(GraphicsSettingsInterfaceOptionTypeEnum.Preset));
            Assert.Equal(120f, next.GetValueFromPreset(GraphicsSettingsInterfaceOptionTypeEnum.MaxFrameRate));
            Assert.Equal(false, next.GetValueFromPreset(GraphicsSettingsInterfaceOptionTypeEnum.UseVsync));

            // Choosing another preset there lists the change from the read-back custom preset by its name.
            next.PresetHelper.AddDisplayedSettingsValues(GraphicsSettingsInterfaceOptionTypeEnum.Preset, new[] { "Low", "Medium", "High", "Custom" });
            next.OnSelectionValueChanged(GraphicsSettingsInterfaceOptionTypeEnum.Preset, 0);
            Assert.Contains(next.GetPendingPresetChanges(), c => c.FromValue == "Custom" && c.ToValue == "Low");
        }

        [Fact]
        public void V18_PresetReachesTheRenderPipeline()
        {
            PlayerPrefs.DeleteKey("PreviousGraphicsSettingsIndex");
            // The scene's URP asset manager holds the model-rendering asset, its default type.
            var modelRendering = ScriptableObject.CreateInstance<URPAsset>();
            modelRendering.AssetType = URPAssetTypeEnum.ModelRendering;
            modelRendering.RenderPipelineAsset = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
            DesktopURPAssetManager urp = Create<DesktopURPAssetManager>("URPAssets", "_urpAssets", new[] { modelRendering });
            GraphicsSettingsPreset high = Preset("High", 2, true, 90f);
            high.AntiAliasing = 2;
            Create<DesktopGraphicsSettingsManager>("GraphicsSettings", "_urpAssetManager", urp,
                "_lowPreset", Preset("Low", 0, false, 30f), "_mediumPreset", Preset("Medium", 1, true, 60f),
                "_highPreset", high, "_customPreset", Preset("Custom", 3, false, 45f));

            // The copy the high preset was applied to is the pipeline in use.
            Assert.Same(urp.GetDefaultURPAsset, QualitySettings.renderPipeline);
            Assert.Equal(4, ((UniversalRenderPipelineAsset)QualitySettings.renderPipeline).msaaSampleCount);
        }
    }
}
