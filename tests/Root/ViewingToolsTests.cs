using System.Collections.Generic;
using System.Linq;
using Solrelia.ModelManipulation;
using Solrelia.Sectioning;
using Tallafen.ProductionLayout;
using Tests.SolreliaJobs;
using Tests.TallafenJobs;
using Tests.XR;
using UnityEngine;
using XR.General;
using Xunit;

namespace Tests.Root
{
    /// <summary>V10: the model tools; here sectioning and the walls.</summary>
    public class ViewingToolsTests : RootScene
    {
        /// <summary>The manipulation box put on the layout's loaded model sections it: its parts take the sectioning material; off, their own come back.</summary>
        [Fact]
        public void V10_Sectioning()
        {
            using (var scene = new LayoutSceneTests())
            {
                // The box prefab's handles, section sides and sectioning lookup for the models' shader, as the scene holds them.
                ManipulationHandler handler = ManipulationManager.Instance.ManipulationHandler;
                SectionBoxUpdater sectionBox = SceneWiring.Get<SectionBoxUpdater>(handler, "_sectionBoxUpdater");
                ManipulationTests.FillHandles(handler);
                ManipulationTests.FillHandles(sectionBox);
                var lookup = ScriptableObject.CreateInstance<SectioningMaterialLookup>();
                lookup.OriginalShader = Shader.Find("Standard");
                lookup.ReplacementOpaqueMaterial = lookup.ReplacementTransparentMaterial = new Material(Shader.Find("Sectioning"));
                SectioningManager sectioning = SceneWiring.Get<SectioningManager>(handler, "SectioningManager");
                SetSerialized(sectioning, "_pointCloudShader", Shader.Find("PointCloud"));
                SetSerialized(sectioning, "_sectioningMaterialLookups", new List<SectioningMaterialLookup> { lookup });
                scene.OpenLayout();
                ComponentInstance plate = null;
                LayoutSceneTests.RunUntil(() => (plate = BaseComponentManager.Instance.GetComponentForInstance(1)) != null);
                MeshRenderer[] parts = plate.GetComponentsInChildren<MeshRenderer>();
                Material[] own = parts.Select(r => r.sharedMaterial).ToArray();
                Assert.NotEmpty(parts);

                // The manipulation box button, then the trigger on the plate: sectioning is on for its parts.
                scene.Behaviour.ManipulationBoxMode(true);
                CoreUIScene.LookAt(parts[0].gameObject);
                Raise(BaseGestureManager.Instance, "PointerTriggerPressed");
                PlayerLoop.RunFrames(5);
                Assert.All(parts, r => Assert.Same(Shader.Find("Sectioning"), r.sharedMaterial.shader));

                // The button again: the box goes and the parts have their own materials back.
                scene.Behaviour.ManipulationBoxMode(false);
                PlayerLoop.RunFrame();
                Assert.Equal(own, parts.Select(r => r.sharedMaterial));
            }
        }

        /// <summary>In drawing mode the trigger held on the floor, then let go 2 m along it, draws a 2 m wall.</summary>
        [Fact]
        public void V10_DrawWall()
        {
            Camera camera = new GameObject("Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            camera.transform.position = new Vector3(0f, 1.7f, 0f);
            Create<GazeManagerDesktop>("Gaze", "_fpsCamera", camera);
            new GameObject("Navigation").AddComponent<NavigationBehaviourDesktop>();
            GestureManagerDesktop gestures = new GameObject("Gestures").AddComponent<GestureManagerDesktop>();
            GameObject.CreatePrimitive(PrimitiveType.Plane);
            // The wall prefab, an asset kept out of the scene under an inactive holder.
            var assets = new GameObject("Assets");
            assets.SetActive(false);
            var prefab = new GameObject("Wall", typeof(RectTransform));
            prefab.transform.SetParent(assets.transform, false);
            CoreUIScene.Wired<DynamicWallBehaviour>(prefab, 1, "_dynamicWallPlacementLayerMask", (LayerMask)1);
            var material = new Material((Shader)null);
            DynamicWallManager walls = CoreUIScene.Wired<DynamicWallManager>("Walls", 1, "_dynamicWallPrefab", prefab,
                "_dynamicWallPlacementLayerMask", (LayerMask)1, "_wallOpaqueMaterial", material, "_wallTransparentMaterial", material);
            walls.IsInDrawingMode(true);

            camera.transform.LookAt(new Vector3(0f, 0f, 1f));
            PlayerLoop.RunFrame();
            Raise(gestures, "PointerTriggerPressed");
            camera.transform.LookAt(new Vector3(2f, 0f, 1f));
            PlayerLoop.RunFrames(2);
            Raise(gestures, "PointerTriggerReleased");
            PlayerLoop.RunFrame();
            Assert.Equal(new Vector3(2f, 0f, 1f), walls.CurrentWall.WallEnd);
        }

        /// <summary>A part standing at 350° about Y, limited to turn 0° to 40° from there, turned across 0° to 10°: it stays at 10°.</summary>
        [Fact]
        public void V10_RotationLimitAcrossZero()
        {
            var constraints = new TransformConstraints(Vector3.zero, Quaternion.Euler(0f, 350f, 0f), null, Vector3.zero, Quaternion.Euler(0f, 350f, 0f));
            constraints.SetYAxisMinLimit(0f);
            constraints.SetYAxisMaxLimit(40f);
            Quaternion clamped = TransformConstraintHandler.ClampRotation(Quaternion.Euler(0f, 10f, 0f), constraints);
            Assert.Equal(10f, clamped.normalized.eulerAngles.y, 1);
            // Turned to 180° (w of 0): it stops at the nearer limit, 30°, a valid rotation.
            clamped = TransformConstraintHandler.ClampRotation(new Quaternion(0f, 1f, 0f, 0f), constraints);
            Assert.Equal(30f, clamped.normalized.eulerAngles.y, 1);
        }

        /// <summary>A part standing half a turn about Y, its rotation clamped each frame to 0° to 90° about Y: it turns to 90°, a valid rotation.</summary>
        [Fact]
        public void V10_ClampRotHalfTurn()
        {
            var part = new GameObject("Part");
            part.SetActive(false);
            part.transform.rotation = new Quaternion(0f, 1f, 0f, 0f);
            ClampRot clamp = part.AddComponent<ClampRot>();
            SetSerialized(clamp, "_object", part.transform);
            SetSerialized(clamp, "_maxXClamp", 360f);
            SetSerialized(clamp, "_maxYClamp", 90f);
            SetSerialized(clamp, "_maxZClamp", 360f);
            part.SetActive(true);
            PlayerLoop.RunFrame();
            Quaternion turned = part.transform.rotation.normalized;
            Assert.Equal(90f, turned.eulerAngles.y, 1);
            Assert.Equal(0f, turned.x, 3);
        }
    }
}
