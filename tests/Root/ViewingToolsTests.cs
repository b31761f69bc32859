using UnityEngine;
using Xunit;

namespace Tests.Root
{
    /// <summary>V10: the model tools; here the anaglyph 3D mode.</summary>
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
    }
}
