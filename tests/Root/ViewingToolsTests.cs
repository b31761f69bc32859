using UnityEngine;
using Xunit;

namespace Tests.Root
{
    /// <summary>V10: the model tools; here the anaglyph 3D mode and the walls.</summary>
    public class ViewingToolsTests : RootScene
    {
        [Fact]
        public void V10_Anaglyph3D()
        {
            var cameraObject = new GameObject("Camera") { tag = "MainCamera" };
            Camera camera = cameraObject.AddComponent<Camera>();
            camera.cullingMask = 5;
            AnaglyphizerC effect = cameraObject.AddComponent<AnaglyphizerC>();
            GestureManagerDesktop gestures = new GameObject("Gestures").AddComponent<GestureManagerDesktop>();
            Anaglyph3DManager manager = Create<Anaglyph3DManager>("Anaglyph", "_anaglyph3D", effect);

            // Start hooks the toggle key and begins with the effect off.
            PlayerLoop.RunFrame();
            Assert.False(effect.enabled);

            // The 3D key turns it on; the eye-separation keys then reach the effect.
            Raise(gestures, "ToggleAnaglyph3DButtonPressed");
            Assert.True(effect.enabled);
            Assert.Equal(CameraClearFlags.Skybox, camera.clearFlags);
            Assert.Equal(5, camera.cullingMask);
            float eyeDistance = effect.EyeDistance;
            Raise(gestures, "EyeSeparationChanged", 0.01f);
            Assert.Equal(eyeDistance + 0.01f, effect.EyeDistance, 4);
            float focalDistance = effect.FocalDistance;
            Raise(gestures, "FocalDistanceChanged", -0.5f);
            Assert.Equal(focalDistance - 0.5f, effect.FocalDistance, 4);

            // Turned off, the controls no longer change it.
            Raise(gestures, "ToggleAnaglyph3DButtonPressed");
            Assert.False(effect.enabled);
            Raise(gestures, "EyeSeparationChanged", 0.01f);
            Assert.Equal(eyeDistance + 0.01f, effect.EyeDistance, 4);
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
    }
}
