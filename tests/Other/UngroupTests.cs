/*
 * Sets up gaze, a layout menu row with an ungroup toggle, and an ungroup manager. It then loads a
 * load-detail experience that lists two objects and attaches the result to a pump hierarchy
 * holding only one of them. It checks node linking, the toggle's availability and bounding-box
 * outlining in ungroup mode. Finally it checks that removing the behaviour withdraws the toggle
 * after a frame.
 */
using System;
using System.Reflection;
using Solrelia.InteractionMenu;
using TS_Ungroup;
using UnityEngine;
using UnityEngine.UI;
using Tallafen.ProductionLayout;
using XR.External;
using XR.General;
using Xunit;
using Tests.Root;

namespace Tests.Other
{
    /// <summary>V15: load detail (ungroup) of a layout model.</summary>
    public class UngroupTests : OtherServerScene
    {
        [Fact]
        public void V15_LoadDetail()
        {
            FileCacheManager cache = ConnectedCache();
            try
            {
                var camera = new GameObject("FPSCamera") { tag = "MainCamera" }.AddComponent<Camera>();
                GazeManagerDesktop gaze = Create<GazeManagerDesktop>("Gaze", "_fpsCamera", camera);
                new GameObject("Gestures").AddComponent<GestureManagerDesktop>();

                // The layout menu's ungroup toggle, offered only while a model has load detail.
                var toggleObject = new GameObject("UngroupToggle");
                toggleObject.SetActive(false);
                toggleObject.AddComponent<Toggle>();
                InteractionMenuToggle toggle = toggleObject.AddComponent<InteractionMenuToggle>();
                var rowObject = new GameObject("LayoutManipulateRow");
                rowObject.SetActive(false);
                MenuRowLayoutManipulate row = rowObject.AddComponent<MenuRowLayoutManipulate>();
                RootScene.SetSerialized(row, "_ungroupModeToggle", toggle);
                // The row object is never activated, so its static Instance is assigned directly
                // by reflection.
                typeof(MenuRowLayoutManipulate).GetProperty("Instance").SetValue(null, row);

                Material box = new Material((Shader)null) { name = "Box" };
                Material hovered = new Material((Shader)null) { name = "Hovered" };
                UngroupManager manager = Create<UngroupManager>("Ungroup", "_boundingBoxMaterial", box, "_hoveredMaterial", hovered);

                // A layout model whose motor has a detailed sub-model in the model's load-detail package.
                var layout = new GameObject("Layout").AddComponent<SceneryAssembly>();
                var pump = new GameObject("Pump");
                pump.transform.SetParent(layout.transform, false);
                var body = new GameObject("Body");
                body.transform.SetParent(pump.transform, false);
                // A primitive cube, so the node has a renderer and collider. It is named to match
                // the "Motor" entry and nested under Body, two levels below the pump.
                var motor = GameObject.CreatePrimitive(PrimitiveType.Cube);
                motor.name = "Motor";
                motor.transform.SetParent(body.transform, false);

                // Only "Motor" exists in the hierarchy and "Gearbox" has none, so both entries
                // load but a single node is linked.
                Guid id = AddExperience("ungroup.xml",
                    "<AlternateGeometry><Object name=\"Motor\" file=\"motor.bin\"/><Object name=\"Gearbox\" file=\"gearbox.bin\"/></AlternateGeometry>");
                // The static experience data is set before the load starts.
                ExperienceData.ModelId = PlateModel;
                ExperienceData.Experience = new Experience(id, "", "LoadDetail", DateTime.UtcNow, "package.tallafen");
                var loader = new LoadUngroupFile();
                var load = new ExperienceFileLoaded(loader);
                load.LoadInBackground();
                RunUntil(() => load.IsComplete);
                // Passing load.Error as the message shows the loader's error text if the load
                // failed.
                Assert.False(load.IsError, load.Error);
                Assert.Equal(2, loader.UngroupDefinition.UngroupObjects.Count);

                var cadFile = new CADFile { Id = PlateModel, Name = "Pump" };
                pump.AddComponent<UngroupBehaviour>().Initialise(loader.UngroupDefinition, cadFile, 0);

                // The listed node that exists is linked; the missing one is skipped; the toggle is offered.
                UngroupNode node = motor.GetComponent<UngroupNode>();
                Assert.NotNull(node);
                Assert.Equal("motor.bin", node.UngroupObject.File);
                Assert.Single(pump.GetComponentsInChildren<UngroupNode>(true));
                Assert.True(toggleObject.activeSelf);
                Assert.False(manager.IsProcessing);

                // Ungroup mode outlines every ungroupable node with the box material, and turning it off hides them.
                manager.EnableUngroup();
                // The outline is looked up by the child name "BoundingBox" first. If that is
                // missing, the fallback takes a renderer under the instance that is not on the
                // node itself.
                Transform outline = node.BoundingBoxComponentInstance.transform.Find("BoundingBox") ?? FindBox(node);
                Assert.True(outline.gameObject.activeSelf);
                Assert.Same(box, outline.GetComponent<Renderer>().sharedMaterial);
                manager.DisableUngroup();
                Assert.False(outline.gameObject.activeSelf);

                // Removing the model withdraws the toggle.
                UnityEngine.Object.Destroy(pump.GetComponent<UngroupBehaviour>());
                PlayerLoop.RunFrame();
                Assert.False(toggleObject.activeSelf);
            }
            finally
            {
                Managers.Remove<FileCacheManager>(cache);
            }
        }

        /// <summary>
        /// Returns the transform of the first renderer under the bounding-box instance, inactive
        /// ones included, that is not on the node's own object. Returns null when there is none.
        /// </summary>
        private static Transform FindBox(UngroupNode node)
        {
            foreach (Renderer r in node.BoundingBoxComponentInstance.GetComponentsInChildren<Renderer>(true))
            {
                if (r.gameObject != node.gameObject) return r.transform;
            }
            return null;
        }
    }
}
