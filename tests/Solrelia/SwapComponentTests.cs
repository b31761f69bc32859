using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Solrelia.SwapComponent;
using Tallafen.ProductionLayout;
using Tests.TallafenJobs;
using Tests.Root;
using Tests.XR;
using TMPro;
using UnityEngine;
using XR.External;
using XR.General;
using Xunit;

namespace Tests.SolreliaJobs
{
    /// <summary>
    /// P14: in the layout scene the user links a placed component to an alternative model and swaps it in
    /// through the swap component manager; a swap configuration saved by the session's host reaches a
    /// participant as XML segments and is listed in the configurations panel beside the default configuration.
    /// </summary>
    public class SwapComponentTests : RootScene
    {
        /// <summary>
        /// The swap component manager with its configuration manager and panel, linked as in the layout scene;
        /// the manager's other scene references (name, value pairs) set before it wakes.
        /// </summary>
        private static SwapComponentConfigurationPanel CreateScene(out SwapComponentManager manager, params object[] fields)
        {
            SwapComponentConfigurationEntry entryPrefab = SceneWiring.Create<SwapComponentConfigurationEntry>("ConfigurationEntry");
            SwapComponentConfigurationPanel panel = Create<SwapComponentConfigurationPanel>("ConfigurationsPanel",
                "_noConfigurationsPanel", new GameObject("NoConfigurations"),
                "_configurationsContentAreaTransform", new GameObject("Configurations").transform,
                "_configurationPrefab", entryPrefab);
            SwapComponentConfigurationManager configurations = Create<SwapComponentConfigurationManager>("SwapConfigurations", "_swapComponentConfigurationPanel", panel);

            var go = new GameObject("SwapComponent", typeof(RectTransform));
            go.SetActive(false);
            manager = go.AddComponent<SwapComponentManager>();
            SetSerialized(manager, "_swapComponentConfigurationManager", configurations);
            SetSerialized(configurations, "_swapComponentManager", manager);
            for (int i = 0; i < fields.Length; i += 2)
            {
                SetSerialized(manager, (string)fields[i], fields[i + 1]);
            }
            typeof(SceneWiring).GetMethod("Wire", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, new object[] { manager, 3 });
            go.SetActive(true);
            return panel;
        }

        private static List<string> ListedNames(SwapComponentConfigurationPanel panel)
        {
            var names = new List<string>();
            foreach (Transform entry in SceneWiring.Get<Transform>(panel, "_configurationsContentAreaTransform"))
            {
                SwapComponentConfigurationEntry script = entry.GetComponent<SwapComponentConfigurationEntry>();
                if (script != null) names.Add(SceneWiring.Get<TextMeshProUGUI>(script, "_configurationNameText").text);
            }
            return names;
        }

        private static string HostConfigurationXml(string name)
        {
            var configuration = new SwapComponentConfiguration
            {
                ConfigurationName = name,
                SwappedComponents = new SwappedComponents
                {
                    SwappedComponentsInstances = new List<SwappedComponentInstance>
                    {
                        new SwappedComponentInstance { OriginalInstanceID = 3, OriginalCADFileGuid = "8e9b0c41-6a2d-4f17-9b3e-0c5d7e9f1a23", AlternativeInstanceID = 9, AlternativeCADFileGuid = "1f2e3d4c-5b6a-4798-8a9b-0c1d2e3f4a5b" }
                    }
                },
                SwappedMaterialConfiguration = new SwapMaterialConfiguration
                {
                    SwappedMaterials = new List<SwappedMaterial> { new SwappedMaterial { PartName = "0:Frame", MaterialString = "Red,1,0,0,1,0,0.5," } }
                }
            };
            return new LoadSwapComponentConfigurationFile().GetXMLStringFromDefinition(configuration);
        }

        /// <summary>Turns the server's swap component preference on or off and waits for the client to read it.</summary>
        private static void SetSwapComponentPreference(LayoutSceneTests layout, bool enabled)
        {
            string preferences = Path.Combine(layout.Data, "service", "clientapp", "preferences.xml");
            string text = File.ReadAllText(preferences).Replace("<Preference><Name>EnableSwapComponent</Name><Value>true</Value></Preference>", "");
            File.WriteAllText(preferences, enabled ? text.Replace("<ArrayOfPreference>", "<ArrayOfPreference><Preference><Name>EnableSwapComponent</Name><Value>true</Value></Preference>") : text);
            bool changed = false;
            Action onChanged = () => changed = true;
            PreferenceManager.Instance.OnPreferencesChanged += onChanged;
            PreferenceManager.Instance.BeginRefresh();
            LayoutSceneTests.RunUntil(() => changed);
            PreferenceManager.Instance.OnPreferencesChanged -= onChanged;
        }

        /// <summary>The user looks at the object for a frame, then presses the trigger.</summary>
        private static void Click(GameObject target)
        {
            CoreUIScene.LookAt(target);
            Raise(BaseGestureManager.Instance, "PointerTriggerPressed");
        }

        [Fact]
        public void P14_SwapComponentForAlternative()
        {
            using (var layout = new LayoutSceneTests())
            {
                layout.OpenLayout();
                LayoutSceneTests.RunUntil(() => layout.Layouts.HasLayoutLoaded && BaseComponentManager.Instance.GetComponentForInstance(2) != null);
                SetSwapComponentPreference(layout, true);
                try
                {
                    // The models listing the start-up's refresh keeps in the cache, and the outline effect the selection uses.
                    global::XR.ModelSelect.ListingManager.Instance.RefreshModelListingData(true);
                    LayoutSceneTests.RunUntil(() => !global::XR.ModelSelect.SelectableRefreshManager.Instance.IsRefreshing);
                    Create<DalvoNia.OutlineEffectManager>("Outlines", "_maskMaterial", new Material((Shader)null) { name = "OutlineMask" },
                        "_fillMaterial", new Material((Shader)null) { name = "OutlineFill" });
                    // The layout scene's swap component manager, with the feature on: it lists the cached models.
                    CreateScene(out SwapComponentManager manager, "_compManager", BaseComponentManager.Instance,
                        "_productionLayoutManager", layout.Layouts, "_interactionMenuLayoutManager", InteractionMenuLayoutManager.Instance,
                        "_alignmentManager", Solrelia.Alignment.AlignmentManager.Instance);
                    SwapComponentPanel panel = SceneWiring.Get<SwapComponentPanel>(manager, "_swapComponentPanel");
                    var linking = SceneWiring.Get<SwapComponentLinkingPanel>(manager, "_swapComponentLinkingPanel");
                    var content = SceneWiring.Get<SwapComponentContentPanel>(manager, "_swapComponentContentPanel");
                    // The panel holds the manager's linking and swapping panels, which report back to it.
                    SceneWiring.Set(panel, "_swapComponentLinkingPanel", linking);
                    SceneWiring.Set(panel, "_swapComponentContentPanel", content);
                    SceneWiring.Set(linking, "_swapComponentPanel", panel);
                    SceneWiring.Set(content, "_swapComponentPanel", panel);
                    ComponentInstance plate = BaseComponentManager.Instance.GetComponentForInstance(1);
                    ComponentInstance cloud = BaseComponentManager.Instance.GetComponentForInstance(2);
                    int layer = LayerMask.NameToLayer("CADModel");
                    GameObject platePart = plate.GetComponentsInChildren<Transform>().First(t => t.gameObject.layer == layer).gameObject;

                    // Linking: the user picks the plate and ticks the cloud assembly as its alternative.
                    panel.LinkingMenu();
                    panel.SetSelectionMode(true);
                    Click(platePart);
                    SwapComponentAlternativeModelLinkingEntry link = SceneWiring.Get<Transform>(linking, "_alternativeModelsContentAreaTransform")
                        .GetComponentsInChildren<SwapComponentAlternativeModelLinkingEntry>().Single(e => SceneWiring.Get<TextMeshProUGUI>(e, "_alternateModelNameText").text == cloud.CADFile.Name);
                    link.AlternativeModelSelected();
                    Assert.True(plate.CADFile.AlternateCADFile(cloud.CADFile));

                    // Swapping: the plate picked again lists the cloud assembly; choosing it loads it in the plate's place.
                    panel.SwappingMenu();
                    panel.SetSelectionMode(true);
                    Click(platePart);
                    SwapComponentAlternativeModelEntry alternative = Assert.Single(SceneWiring.Get<Transform>(content, "_alternativeModelsContentAreaTransform")
                        .GetComponentsInChildren<SwapComponentAlternativeModelEntry>());
                    alternative.AlternativeModelSelected();
                    LayoutSceneTests.RunUntil(() => plate.OriginalComponentModel != null && plate.OriginalComponentModel.IsCurrentlySwapped);

                    // The alternative is a new component of the component manager, standing where the plate stood; the plate is hidden.
                    ComponentInstance swapped = BaseComponentManager.Instance.GetComponentForInstance(-1);
                    Assert.Equal(cloud.ModelId, swapped.ModelId);
                    Assert.Same(plate, swapped.AlternativeComponentModel.OriginalComponentModel.ComponentInstance);
                    Assert.Equal(plate.transform.position, swapped.transform.position);
                    Assert.False(plate.MeshNodeVM.gameObject.activeSelf);
                    SwappedComponentInstance listed = Assert.Single(manager.GetCurrentModelConfiguration());
                    Assert.Equal(1, listed.OriginalInstanceID);
                    Assert.Equal(-1, listed.AlternativeInstanceID);
                    Assert.Equal(cloud.ModelId.ToString(), listed.AlternativeCADFileGuid);

                    // A participant's swap for a component this client has not placed changes nothing here.
                    manager.LoadAlternativeModel(99, 0, cloud.ModelId, true);
                    Assert.Single(manager.GetCurrentModelConfiguration());
                }
                finally
                {
                    SetSwapComponentPreference(layout, false);
                    global::XR.ModelSelect.ListingManager.Instance.ResetListingManagerState();
                }
            }
        }

        [Fact]
        public void P14_SwapConfigurationFromTheHost()
        {
            SwapComponentConfigurationPanel panel = CreateScene(out SwapComponentManager manager);
            Assert.Same(manager, SwapComponentManager.Instance);
            Assert.Equal(new[] { "Default Configuration" }, ListedNames(panel));

            // The host's configuration arrives in three segments, out of order; it is listed once the last one is in.
            string xml = HostConfigurationXml("Left-hand cell");
            int third = xml.Length / 3;
            manager.ReceiveConfigurationXMLStringSegment(3, 0, xml.Substring(0, third));
            manager.ReceiveConfigurationXMLStringSegment(3, 2, xml.Substring(2 * third));
            Assert.Single(ListedNames(panel));
            manager.ReceiveConfigurationXMLStringSegment(3, 1, xml.Substring(third, third));
            Assert.Equal(new[] { "Default Configuration", "Left-hand cell" }, ListedNames(panel));

            // The parsed configuration keeps the swapped component and the material change.
            SwapComponentConfiguration parsed = new LoadSwapComponentConfigurationFile().GetDefinitionFromXMLString(xml);
            Assert.Equal(9, Assert.Single(parsed.SwappedComponents.SwappedComponentsInstances).AlternativeInstanceID);
            Assert.Equal("0:Frame", Assert.Single(parsed.SwappedMaterialConfiguration.SwappedMaterials).PartName);
        }

        [Fact]
        public void P14_StraySegmentsAndBrokenConfigurations()
        {
            SwapComponentConfigurationPanel panel = CreateScene(out SwapComponentManager manager);
            string xml = HostConfigurationXml("Right-hand cell");

            // A segment with no transfer open, or past the announced total, is ignored.
            manager.ReceiveConfigurationXMLStringSegment(2, 1, xml);
            manager.ReceiveConfigurationXMLStringSegment(1, 0, xml.Substring(0, 20));
            manager.ReceiveConfigurationXMLStringSegment(1, 1, xml);
            // The truncated single segment completed a transfer that does not parse: nothing is listed.
            Assert.Equal(new[] { "Default Configuration" }, ListedNames(panel));

            // A new transfer starts over at segment 0.
            manager.ReceiveConfigurationXMLStringSegment(1, 0, xml);
            Assert.Equal(new[] { "Default Configuration", "Right-hand cell" }, ListedNames(panel));
        }
    }
}
