/*
 * Tests that a material change on a loaded model is saved as a named configuration, uploaded as a
 * zip, reapplied after a reset, and reloaded from the uploaded file into the panel's entries. A
 * second test checks that a zip without a configuration is rejected. Panel builds the
 * configuration panel and its entry template, setting private serialized fields before the panel's
 * object is activated. The main test runs frames until the background upload has written the file,
 * and only then reads that file back.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Solrelia.Minimap;
using Solrelia.SwapMaterial;
using Tests.XR;
using TMPro;
using UnityEngine;
using XR.CADLoad;
using Xunit;

namespace Tests.Root
{
    /// <summary>V17: a model's material changes saved as a configuration, uploaded, and applied again from the file.</summary>
    public class MaterialConfigurationTests : XRTestServer
    {
        /// <summary>
        /// Both objects are kept inactive while their private fields are set through
        /// RootScene.SetSerialized, so the components' Awake and OnEnable see a fully wired panel
        /// when go is activated.
        /// </summary>
        private static CustomConfigurationBehaviour Panel(SwapMaterialManager swap, TMP_InputField name)
        {
            Material standard = new Material(Shader.Find("Standard")) { name = "opaque" };
            GameObject entryPrefab = new GameObject("ConfigurationEntry");
            entryPrefab.SetActive(false);
            CustomMaterialConfigurationEntry entry = entryPrefab.AddComponent<CustomMaterialConfigurationEntry>();
            RootScene.SetSerialized(entry, "_entryName", new GameObject("EntryName").AddComponent<TextMeshProUGUI>());
            RootScene.SetSerialized(entry, "_opaqueMaterial", standard);
            // The transparent material is a renamed copy of the opaque one, so each entry gets two
            // distinct material instances.
            RootScene.SetSerialized(entry, "_transparentMaterial", new Material(standard) { name = "transparent" });

            var go = new GameObject("CustomConfigurations");
            go.SetActive(false);
            CustomConfigurationBehaviour panel = go.AddComponent<CustomConfigurationBehaviour>();
            RootScene.SetSerialized(panel, "_swapMaterialManager", swap);
            RootScene.SetSerialized(panel, "_saveConfigurationName", name);
            RootScene.SetSerialized(panel, "_configurationEntriesPanel", new GameObject("Entries").transform);
            RootScene.SetSerialized(panel, "_customConfigurationEntryPrefab", entryPrefab);
            RootScene.SetSerialized(panel, "_saveOption", new GameObject("SaveOption"));
            go.SetActive(true);
            return panel;
        }

        [Fact]
        public async Task V17_MaterialConfigurations()
        {
            var (model, result) = await ViewerModel.LoadAsync();
            using (model)
            {
                SceneWiring.Create<MinimapManager>("Minimap");
                SceneWiring.Create<MinimapPanel>("MinimapPanel");
                SwapMaterialManager swap = new GameObject("SwapMaterial").AddComponent<SwapMaterialManager>();
                // One frame lets the minimap and swap managers run their start-up before model
                // references are added.
                PlayerLoop.RunFrame();
                swap.AddModelReferences(result.CentredRoot, model.File.Id);
                MeshRenderer face = result.CentredRoot.Find("Plate_1/MESH_Face").GetComponent<MeshRenderer>();
                Material original = face.sharedMaterial;
                // ChangeMaterial keys a part by the parent node's InstanceName joined directly to
                // the mesh object's name.
                string part = face.transform.parent.GetComponent<MeshNodeViewModel>().InstanceName + face.name;

                // The user paints the plate red, names the configuration and saves it.
                var red = new Material(Shader.Find("Standard")) { name = "Red", color = Color.red };
                // The metallic value is checked again at the end, so it must survive the save,
                // upload and reload.
                red.SetFloat("_Metallic", 0.25f);
                swap.ChangeMaterial(part, red);
                Assert.Same(red, face.sharedMaterial);
                TMP_InputField name = new GameObject("Name").AddComponent<TMP_InputField>();
                name.text = "Red plate";
                CustomConfigurationBehaviour panel = Panel(swap, name);
                panel.SaveConfiguration();

                // It is uploaded for the model as a zipped experience file, in the background while frames run.
                string saved = null;
                // SingleOrDefault throws if more than one matching file exists, so exactly one
                // upload is expected. Passing true to IsZipFile makes DotNetZip test-extract the
                // entries, so a file that is still half written does not end the wait.
                RunUntil(() => (saved = Directory.GetFiles(Path.Combine(Data, "service", "experiences"), "MaterialConfiguration.tallafen", SearchOption.AllDirectories).SingleOrDefault()) != null
                    && Ionic.Zip.ZipFile.IsZipFile(saved, true));

                // Applying the saved entry after a reset paints the plate again.
                swap.ResetAllMaterials();
                Assert.Same(original, face.sharedMaterial);
                // Index 0 is the only entry, the one just saved.
                panel.ApplyConfiguration(0);
                Assert.Equal("Red", face.sharedMaterial.name);
                Assert.Equal(Color.red, face.sharedMaterial.color);

                // Another session loads the uploaded file and applies it from its own entry.
                swap.ResetAllMaterials();
                var loader = new LoadMaterialConfigurationFile();
                // The loader's error text is the assertion message, so a failure shows its reason.
                Assert.True(loader.LoadFromZips(new List<string> { saved }, out string error), error);
                Assert.Equal("Red plate", loader.MaterialConfiguration.ConfigurationDefinition.ConfigurationName);
                // Clearing first makes index 0 the entry built from the loaded file rather than
                // the saved one.
                panel.ClearConfigurations();
                panel.ProcessConfigurations(loader.MaterialConfigurations);
                panel.ApplyConfiguration(0);
                Assert.Equal(Color.red, face.sharedMaterial.color);
                Assert.Equal(0.25f, face.sharedMaterial.GetFloat("_Metallic"));
            }
        }

        [Fact]
        public void LoadMaterialConfiguration_ZipWithoutConfiguration_Fails()
        {
            string zip = Path.Combine(Data, "other.zip");
            using (var file = new Ionic.Zip.ZipFile())
            {
                file.AddEntry("animation.xml", "<Animation />");
                file.Save(zip);
            }

            var loader = new LoadMaterialConfigurationFile();
            // The zip holds only animation.xml, so loading fails, leaves MaterialConfiguration
            // null and reports a non-empty error.
            Assert.False(loader.LoadFromZip(zip, out string error));
            Assert.Null(loader.MaterialConfiguration);
            Assert.NotEmpty(error);
        }
    }
}
