using System.Collections.Generic;
using Solrelia.SwapComponent;
using Tests.Root;
using Tests.XR;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests.SolreliaJobs
{
    /// <summary>
    /// P14: a swap configuration saved by the session's host reaches a participant as XML segments
    /// and is listed in the configurations panel beside the default configuration.
    /// </summary>
    public class SwapComponentTests : RootScene
    {
        /// <summary>The swap component manager with its configuration manager and panel, linked as in the layout scene.</summary>
        private static SwapComponentConfigurationPanel CreateScene(out SwapComponentManager manager)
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
