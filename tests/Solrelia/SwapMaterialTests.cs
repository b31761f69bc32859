/*
 * Tests the swap-materials feature against a scene built in code. CreateScene wires a minimap,
 * audio feedback, the SwapMaterialsViewModel panel and a SwapMaterialManager to each other and
 * runs one frame. It then builds a model with two mesh nodes and registers that model with the
 * manager. Each test drives the panel and manager the way a user would: it picks a paintbrush,
 * sets a selection mode and taps a part. It then checks renderers' shared materials by reference.
 * The custom-materials test also registers a FileCacheManager over a temporary folder, and its
 * finally block unregisters the cache and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using CT_Swap;
using Solrelia.Minimap;
using Solrelia.SwapMaterial;
using Tests.Root;
using Tests.XR;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.CADLoad;
using XR.External;
using XR.General;
using Xunit;
using SwapMaterialsViewModel = global::CT_Swap.SwapMaterialsViewModel;

namespace Tests.SolreliaJobs
{
    /// <summary>P15: parts of a loaded model painted from the swap-materials panel, undone and reset.</summary>
    public class SwapMaterialTests : RootScene
    {
        /// <summary>
        /// Every material uses the same shader, so the materials differ only by name and the tests
        /// compare them with Assert.Same.
        /// </summary>
        private static readonly Shader PartShader = Shader.Find("Standard");
        /// <summary>
        /// Instance fields: xUnit builds a new class instance per fact, so each test starts with
        /// its own steel and paint materials.
        /// </summary>
        private readonly Material _steel = new Material(PartShader) { name = "Steel" };
        private readonly Material _paint = new Material(PartShader) { name = "Red paint" };

        /// <summary>The manager with its panel, and a model of three parts: two of steel, and one of two materials in another node.</summary>
        private SwapMaterialManager CreateScene(out SwapMaterialsViewModel panel, out Transform model)
        {
            // Only the existence of the minimap and audio managers matters here; both out values
            // of CreateMinimap are discarded.
            MinimapTests.CreateMinimap(out MinimapManager _, out Camera _);
            new GameObject("Audio").AddComponent<AudioFeedbackManager>();
            panel = SceneWiring.Create<SwapMaterialsViewModel>("SwapMaterials");
            // Create sets the manager's "materialSwapVM" field to the panel, and the next line
            // sets the panel's "swapManager" back, so each refers to the other before the frame
            // runs.
            SwapMaterialManager manager = Create<SwapMaterialManager>("SwapMaterial", "materialSwapVM", panel);
            SetSerialized(panel, "swapManager", manager);
            PlayerLoop.RunFrame();

            model = new GameObject("Model").transform;
            var node = new GameObject("Node");
            node.transform.SetParent(model, false);
            node.AddComponent<MeshNodeViewModel>().InstanceName = "0:";
            Part(node.transform, "Frame", _steel);
            Part(node.transform, "Leg", _steel);
            var glazing = new GameObject("Glazing");
            glazing.transform.SetParent(model, false);
            glazing.AddComponent<MeshNodeViewModel>().InstanceName = "1:";
            // The only part with two materials, used by the second test to show that such a part
            // is left alone.
            Part(glazing.transform, "Panel", _steel, new Material(PartShader) { name = "Glass" });
            // Registers the finished hierarchy under a fresh Guid; parts added after this call
            // would not be part of the registration.
            manager.AddModelReferences(model, Guid.NewGuid());
            return manager;
        }

        private static void Part(Transform node, string name, params Material[] materials)
        {
            // Every part goes on the CADModel layer.
            var part = new GameObject(name) { layer = LayerMask.NameToLayer("CADModel") };
            part.transform.SetParent(node, false);
            part.AddComponent<MeshFilter>();
            // sharedMaterials[0] is what Renderer.sharedMaterial returns, so MaterialOf sees only
            // the first material of a part.
            part.AddComponent<MeshRenderer>().sharedMaterials = materials;
        }

        /// <summary>
        /// Searches only under "Node", so the Glazing part is read directly in the second test; a
        /// missing path makes Find return null and the call throw.
        /// </summary>
        private static Material MaterialOf(Transform model, string part) => model.Find("Node/" + part).GetComponent<Renderer>().sharedMaterial;

        [Fact]
        public void P15_SwapMaterials()
        {
            SwapMaterialManager manager = CreateScene(out SwapMaterialsViewModel panel, out Transform model);
            // The created manager has become the singleton.
            Assert.Same(manager, SwapMaterialManager.Instance);

            // A paintbrush material picked in the panel paints the tapped part at once in "selected" mode.
            panel.SelectMaterial(_paint);
            // The mode enum is cast because the panel method takes an int.
            panel.ChangeMaterialSelectionMode((int)SwapMaterialsViewModel.MaterialSelectionMode.Selected);
            manager.SelectComponent(model.Find("Node/Frame"));
            Assert.Same(_paint, MaterialOf(model, "Frame"));
            Assert.Same(_steel, MaterialOf(model, "Leg"));
            // The single entry under key -1 names the painted part as instance name plus part
            // name.
            Assert.Equal("0:Frame", Assert.Single(manager.GetChangedRenderersDictionary()[-1].Values));

            // Undo and redo go through the swap history.
            manager.Undo();
            // Undo restores the steel that Frame had before the paint.
            Assert.Same(_steel, MaterialOf(model, "Frame"));
            manager.Redo();
            Assert.Same(_paint, MaterialOf(model, "Frame"));

            // "Default" mode selects every part of the tapped part's material; the swap then paints them all.
            var blue = new Material(PartShader) { name = "Blue" };
            // Default mode: tapping Leg selects the parts that share Leg's steel. Frame is already
            // painted, so it is not one of them.
            panel.ChangeMaterialSelectionMode((int)SwapMaterialsViewModel.MaterialSelectionMode.Default);
            manager.SelectComponent(model.Find("Node/Leg"));
            manager.SwapMaterial(blue);
            Assert.Same(blue, MaterialOf(model, "Leg"));

            // Reset all puts every part back.
            panel.ResetMaterials();
            Assert.Same(_steel, MaterialOf(model, "Frame"));
            Assert.Same(_steel, MaterialOf(model, "Leg"));
            // After the reset, no changed renderers remain.
            Assert.Empty(manager.GetChangedRenderers());
        }

        [Fact]
        public void P15_PartsOfSeveralMaterialsAndNoPaintbrush()
        {
            SwapMaterialManager manager = CreateScene(out SwapMaterialsViewModel panel, out Transform model);

            // Without a paintbrush material a tap does nothing.
            manager.SelectComponent(model.Find("Node/Frame"));
            // No SelectMaterial call has been made yet, so the tap paints nothing.
            Assert.Same(_steel, MaterialOf(model, "Frame"));

            // A part with two materials cannot be painted on its own.
            panel.SelectMaterial(_paint);
            panel.ChangeMaterialSelectionMode((int)SwapMaterialsViewModel.MaterialSelectionMode.Selected);
            manager.SelectComponent(model.Find("Glazing/Panel"));
            Assert.Same(_steel, model.Find("Glazing/Panel").GetComponent<Renderer>().sharedMaterial);
            // Tapping the two-material part does not start a selection.
            Assert.False(manager.IsCurrentlySelecting);
        }

        [Fact]
        public void P15_CustomMaterials()
        {
            SwapMaterialManager manager = CreateScene(out SwapMaterialsViewModel panel, out Transform model);
            SetSerialized(manager, "_opaqueMaterial", new Material(PartShader) { name = "Opaque" });
            SetSerialized(manager, "_transparentMaterial", new Material(PartShader) { name = "Transparent" });
            // The "N" format gives 32 hex digits with no hyphens, so each run writes to its own
            // folder.
            string folder = Path.Combine(Path.GetTempPath(), "custom-materials-" + Guid.NewGuid().ToString("N"));
            new GameObject("Licensing").AddComponent<LicensingManager>();
            var cache = new FileCacheManager(folder);
            // Registered so the creation panel and the library can reach the store; the finally
            // block removes it.
            Managers.Add<FileCacheManager>(cache);
            try
            {
                // The creation panel and the library of two slots, as the scene holds them.
                var name = new GameObject("Name").AddComponent<TMP_InputField>();
                // Create takes pairs of serialized field name and value.
                MaterialCreationBehaviour creation = Create<MaterialCreationBehaviour>("CreateMaterial",
                    "_colorPicker", new GameObject("Picker").AddComponent<ColorPicker>(),
                    "_exampleMaterialRenderer", new GameObject("Example").AddComponent<MeshRenderer>(),
                    "_saveButton", new GameObject("Save"),
                    "_materialName", name,
                    "_metallicSlider", new GameObject("Metallic").AddComponent<Slider>(),
                    "_smoothnessSlider", new GameObject("Smoothness").AddComponent<Slider>(),
                    "_mainUICanvasGroup", new GameObject("Main").AddComponent<CanvasGroup>(),
                    "_blockingPanel", new GameObject("Blocking"),
                    "_blockingPanelMessageText", new GameObject("Message").AddComponent<TextMeshProUGUI>());
                // Two slots make one library page.
                var slots = new List<CustomMaterialEntryButton> { Slot(panel, 0), Slot(panel, 1) };
                var page = new GameObject("Page").AddComponent<TextMeshProUGUI>();
                CustomMaterialsBehaviour library = Create<CustomMaterialsBehaviour>("CustomMaterials",
                    "_swapMaterialsViewModel", panel,
                    "_noMaterialsText", new GameObject("NoMaterials").AddComponent<TextMeshProUGUI>(),
                    "_pageText", page,
                    "_previousPageButton", SceneWiring.Create<ButtonBehaviour>("Previous"),
                    "_nextPageButton", SceneWiring.Create<ButtonBehaviour>("Next"),
                    "_blankOpaqueMaterial", manager.GetOpaqueMaterial,
                    "_blankTransparentMaterial", manager.GetTransparentMaterial,
                    "_materialEntries", slots,
                    "_customOptionsPanel", new GameObject("Options").transform,
                    "_renameField", new GameObject("Rename").AddComponent<TMP_InputField>(),
                    "_confirmRenameButton", new GameObject("ConfirmRename"),
                    "_materialCreationBehaviour", creation);
                // Set after both objects exist, because the library needs the creation panel and
                // the creation panel needs the library.
                SetSerialized(creation, "_customMaterialsBehaviour", library);
                PlayerLoop.RunFrame();
                // With nothing stored yet, the first slot's sphere stays hidden after the startup
                // frame.
                Assert.False(slots[0].MeshRenderer.gameObject.activeSelf);

                // The user names the material, picks a colour and sets the metallic slider (0-255), then saves.
                name.text = "Teal";
                // Setting the input text alone is not enough; the name is handed over through
                // CustomMaterialNameChanged.
                creation.CustomMaterialNameChanged();
                SceneWiring.Get<ColorPicker>(creation, "_colorPicker").CurrentColor = new Color(0f, 0.5f, 0.5f, 1f);
                creation.ChangeColourValues(MaterialCreationBehaviour.MaterialPropertyType.Metallic, 51f);
                creation.SaveMaterial();

                // The saved material shows on the first free slot's sphere.
                Material saved = slots[0].MeshRenderer.sharedMaterial;
                Assert.Equal("Teal", saved.name);
                Assert.Equal(new Color(0f, 0.5f, 0.5f, 1f), saved.color);
                Assert.True(slots[0].MeshRenderer.gameObject.activeSelf);
                Assert.False(slots[1].MeshRenderer.gameObject.activeSelf);
                // One material fills one page: "1 / 1".
                Assert.Equal("1 / 1", page.text);
                // Reads the store written by the save at the cache's path and deserializes it with
                // XmlSerializer.
                using (Stream stream = File.OpenRead(cache.CustomMaterialsFileFullPath))
                {
                    var stored = (CustomMaterialDefinition)new XmlSerializer(typeof(CustomMaterialDefinition)).Deserialize(stream);
                    CustomMaterial teal = Assert.Single(stored.Materials);
                    Assert.Equal("Teal", teal.MaterialName);
                    Assert.Equal(0.5f, teal.MaterialProperties.Green);
                    Assert.Equal(0.2f, teal.MaterialProperties.Metallic);
                }

                // A library opened later reads the material back from the store.
                CustomMaterialEntryButton reloaded = Slot(panel, 2);
                // A second library with a single slot and no creation panel fills that slot from
                // the store while it is being created.
                Create<CustomMaterialsBehaviour>("ReopenedMaterials",
                    "_swapMaterialsViewModel", panel,
                    "_noMaterialsText", new GameObject("NoMaterials").AddComponent<TextMeshProUGUI>(),
                    "_pageText", new GameObject("Page").AddComponent<TextMeshProUGUI>(),
                    "_previousPageButton", SceneWiring.Create<ButtonBehaviour>("Previous"),
                    "_nextPageButton", SceneWiring.Create<ButtonBehaviour>("Next"),
                    "_blankOpaqueMaterial", manager.GetOpaqueMaterial,
                    "_blankTransparentMaterial", manager.GetTransparentMaterial,
                    "_materialEntries", new List<CustomMaterialEntryButton> { reloaded });
                Assert.Equal("Teal", reloaded.MeshRenderer.sharedMaterial.name);
                Assert.Equal(new Color(0f, 0.5f, 0.5f, 1f), reloaded.MeshRenderer.sharedMaterial.color);

                // Its slot's select button loads the paintbrush; a tap paints the part with a copy of it.
                slots[0].GetComponentInChildren<SampleMaterialBehaviour>().OnButtonPress();
                // Selected mode paints only the tapped part.
                panel.ChangeMaterialSelectionMode((int)SwapMaterialsViewModel.MaterialSelectionMode.Selected);
                manager.SelectComponent(model.Find("Node/Frame"));
                Material painted = MaterialOf(model, "Frame");
                // The renderer holds the panel's current paintbrush object itself, carrying the
                // stored name and colour.
                Assert.Same(panel.GetCurrentPaintbrushMaterial, painted);
                Assert.Equal("Teal", painted.name);
                Assert.Equal(new Color(0f, 0.5f, 0.5f, 1f), painted.color);
                // Leg keeps its steel, because only Frame was tapped.
                Assert.Same(_steel, MaterialOf(model, "Leg"));
            }
            finally
            {
                Managers.Remove<FileCacheManager>(cache);
                // An IOException while deleting the folder is ignored, so cleanup cannot fail the
                // test.
                try { Directory.Delete(folder, true); } catch (IOException) { }
            }
        }

        /// <summary>A library slot: its sphere, options, and the select button that picks the sphere's material.</summary>
        private static CustomMaterialEntryButton Slot(SwapMaterialsViewModel panel, int index)
        {
            var sphere = new GameObject("Sphere").AddComponent<MeshRenderer>();
            var select = new GameObject("Select");
            select.SetActive(false);
            SampleMaterialBehaviour sample = select.AddComponent<SampleMaterialBehaviour>();
            SetSerialized(sample, "_renderer", sphere);
            SetSerialized(sample, "swapMaterialsVM", panel);
            select.SetActive(true);
            // The slot's select button is the object whose SampleMaterialBehaviour loads the
            // sphere's material into the panel.
            CustomMaterialEntryButton slot = Create<CustomMaterialEntryButton>("Slot" + index,
                "MeshRenderer", sphere,
                "AdditionalOptions", new GameObject("Options"),
                "_menuSpawnPosition", new GameObject("Spawn").transform,
                "_selectMaterialButton", select);
            // The sphere and the button are parented after the slot exists;
            // slots[0].GetComponentInChildren finds the sample behaviour only because the button
            // is a child of the slot.
            sphere.transform.SetParent(slot.transform, false);
            select.transform.SetParent(slot.transform, false);
            return slot;
        }
    }
}
