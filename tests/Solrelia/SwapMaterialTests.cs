using System;
using Solrelia.Minimap;
using Solrelia.SwapMaterial;
using Tests.Root;
using Tests.XR;
using UnityEngine;
using XR.CADLoad;
using Xunit;
using SwapMaterialsViewModel = global::CT_Swap.SwapMaterialsViewModel;

namespace Tests.SolreliaJobs
{
    /// <summary>P15: parts of a loaded model painted from the swap-materials panel, undone and reset.</summary>
    public class SwapMaterialTests : RootScene
    {
        private static readonly Shader PartShader = Shader.Find("Standard");
        private readonly Material _steel = new Material(PartShader) { name = "Steel" };
        private readonly Material _paint = new Material(PartShader) { name = "Red paint" };

        /// <summary>The manager with its panel, and a model of three parts: two of steel, and one of two materials in another node.</summary>
        private SwapMaterialManager CreateScene(out SwapMaterialsViewModel panel, out Transform model)
        {
            MinimapTests.CreateMinimap(out MinimapManager _, out Camera _);
            new GameObject("Audio").AddComponent<AudioFeedbackManager>();
            panel = SceneWiring.Create<SwapMaterialsViewModel>("SwapMaterials");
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
            Part(glazing.transform, "Panel", _steel, new Material(PartShader) { name = "Glass" });
            manager.AddModelReferences(model, Guid.NewGuid());
            return manager;
        }

        private static void Part(Transform node, string name, params Material[] materials)
        {
            var part = new GameObject(name) { layer = LayerMask.NameToLayer("CADModel") };
            part.transform.SetParent(node, false);
            part.AddComponent<MeshFilter>();
            part.AddComponent<MeshRenderer>().sharedMaterials = materials;
        }

        private static Material MaterialOf(Transform model, string part) => model.Find("Node/" + part).GetComponent<Renderer>().sharedMaterial;

        [Fact]
        public void P15_SwapMaterials()
        {
            SwapMaterialManager manager = CreateScene(out SwapMaterialsViewModel panel, out Transform model);
            Assert.Same(manager, SwapMaterialManager.Instance);

            // A paintbrush material picked in the panel paints the tapped part at once in "selected" mode.
            panel.SelectMaterial(_paint);
            panel.ChangeMaterialSelectionMode((int)SwapMaterialsViewModel.MaterialSelectionMode.Selected);
            manager.SelectComponent(model.Find("Node/Frame"));
            Assert.Same(_paint, MaterialOf(model, "Frame"));
            Assert.Same(_steel, MaterialOf(model, "Leg"));
            Assert.Equal("0:Frame", Assert.Single(manager.GetChangedRenderersDictionary()[-1].Values));

            // Undo and redo go through the swap history.
            manager.Undo();
            Assert.Same(_steel, MaterialOf(model, "Frame"));
            manager.Redo();
            Assert.Same(_paint, MaterialOf(model, "Frame"));

            // "Default" mode selects every part of the tapped part's material; the swap then paints them all.
            var blue = new Material(PartShader) { name = "Blue" };
            panel.ChangeMaterialSelectionMode((int)SwapMaterialsViewModel.MaterialSelectionMode.Default);
            manager.SelectComponent(model.Find("Node/Leg"));
            manager.SwapMaterial(blue);
            Assert.Same(blue, MaterialOf(model, "Leg"));

            // Reset all puts every part back.
            panel.ResetMaterials();
            Assert.Same(_steel, MaterialOf(model, "Frame"));
            Assert.Same(_steel, MaterialOf(model, "Leg"));
            Assert.Empty(manager.GetChangedRenderers());
        }

        [Fact]
        public void P15_PartsOfSeveralMaterialsAndNoPaintbrush()
        {
            SwapMaterialManager manager = CreateScene(out SwapMaterialsViewModel panel, out Transform model);

            // Without a paintbrush material a tap does nothing.
            manager.SelectComponent(model.Find("Node/Frame"));
            Assert.Same(_steel, MaterialOf(model, "Frame"));

            // A part with two materials cannot be painted on its own.
            panel.SelectMaterial(_paint);
            panel.ChangeMaterialSelectionMode((int)SwapMaterialsViewModel.MaterialSelectionMode.Selected);
            manager.SelectComponent(model.Find("Glazing/Panel"));
            Assert.Same(_steel, model.Find("Glazing/Panel").GetComponent<Renderer>().sharedMaterial);
            Assert.False(manager.IsCurrentlySelecting);
        }
    }
}
