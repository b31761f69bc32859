using System.Collections.Generic;
using Solrelia.Minimap;
using Tests.Root;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests.SolreliaJobs
{
    /// <summary>V19: the minimap manager and its panel: linking, zoom, display state and clipping plane.</summary>
    public class MinimapTests : RootScene
    {
        /// <summary>The scene's minimap: the manager with its camera 50 m up, then the panel that links to it.</summary>
        internal static MinimapPanel CreateMinimap(out MinimapManager manager, out Camera camera)
        {
            camera = new GameObject("MinimapCamera").AddComponent<Camera>();
            camera.orthographic = true;
            camera.transform.position = new Vector3(0f, 50f, 0f);
            manager = Create<MinimapManager>("Minimap",
                "_minimapCamera", camera,
                "_cameraClippingPlaneVisualiser", new GameObject("ClippingPlane"),
                "_collaborationUserElements", new List<MinimapElement>(),
                "_pinElements", new List<MinimapElement>(),
                "_waypointElements", new List<MinimapElement>());

            var elements = new GameObject("Elements", typeof(RectTransform)).GetComponent<RectTransform>();
            elements.sizeDelta = new Vector2(256f, 256f);
            return Create<MinimapPanel>("MinimapPanel",
                "_mapImage", new GameObject("Map").AddComponent<RawImage>(),
                "_mapElementsRT", elements,
                "_elementIndicatorParent", elements,
                "_maximisedPanel", new GameObject("Maximised"),
                "_minimisedPanel", new GameObject("Minimised"),
                "_parentRectTransform", new GameObject("Parent", typeof(RectTransform)).GetComponent<RectTransform>(),
                "_layersButton", new GameObject("Layers").AddComponent<Button>(),
                "_mapControlButton", new GameObject("MapControl").AddComponent<Button>(),
                "_layersInterface", new GameObject("LayersInterface"),
                "_otherUsersLayerToggle", new GameObject("UsersLayer"),
                "_markersLayerToggle", new GameObject("MarkersLayer"),
                "_mapControlInterface", new GameObject("MapControlInterface"),
                "_mapZoomButtonIn", NewButton("ZoomIn"),
                "_mapZoomButtonOut", NewButton("ZoomOut"),
                "_cameraDepthSlider", new GameObject("Depth").AddComponent<Slider>());
        }

        private static ButtonBehaviour NewButton(string name)
        {
            var go = new GameObject(name);
            go.AddComponent<Button>();
            go.AddComponent<CanvasGroup>();
            return go.AddComponent<ButtonBehaviour>();
        }

        [Fact]
        public void V19_Minimap()
        {
            MinimapPanel panel = CreateMinimap(out MinimapManager manager, out Camera camera);

            // The panel links itself in Awake, sets the first zoom and clipping plane, then hides until made available.
            Assert.Same(manager, MinimapManager.Instance);
            Assert.False(panel.gameObject.activeSelf);
            Assert.Same(panel.TargetRenderTexture, camera.targetTexture);
            Assert.Equal(20f, camera.orthographicSize);
            Assert.Equal(45f, camera.nearClipPlane);
            Assert.Equal(MinimapDisplayState.Maximised, panel.CurrentDisplayState);

            manager.SetMinimapAvailability(true);
            Assert.True(panel.PanelAvailable);
            Assert.True(panel.gameObject.activeSelf);

            // Zoom steps by 5 and stops at the smallest size, where the zoom-in button is disabled.
            panel.OnZoomInOutButtonPressed(1);
            Assert.Equal(15f, camera.orthographicSize);
            for (int i = 0; i < 5; i++) panel.OnZoomInOutButtonPressed(1);
            Assert.Equal(manager.MinimumOrthoCamSize, camera.orthographicSize);
            panel.OnZoomResetButtonPressed();
            Assert.Equal(20f, camera.orthographicSize);

            // Panning moves the camera a quarter of the view across; recentring puts it back over the origin.
            panel.OnPanLeftRightButtonPressed(1);
            Assert.Equal(5f, camera.transform.position.x, 3);
            panel.OnPanRecentreOriginButtonPressed();
            Assert.Equal(new Vector3(0f, 50f, 0f), camera.transform.position);

            // The depth slider moves the near clipping plane to that height above the floor.
            panel.OnCameraDepthSliderValueChanged(10f);
            Assert.Equal(40f, camera.nearClipPlane);
            Assert.Equal(10f, manager.CameraClippingPlaneHeightAboveZero);

            panel.OnMinimiseButtonPressed();
            Assert.Equal(MinimapDisplayState.Minimised, panel.CurrentDisplayState);
            panel.OnMaximiseButtonPressed();
            Assert.Equal(MinimapDisplayState.Maximised, panel.CurrentDisplayState);
        }
    }
}
