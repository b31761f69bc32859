using System.Collections.Generic;
using Tallafen.Guides;
using Tallafen.Guides.UI;
using Tallafen.ProductionLayout;
using Tests.Root;
using Tests.XR;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.General;
using Xunit;

namespace Tests.TallafenJobs
{
    /// <summary>G11: the guide's camera system, media viewer and the animation's scenery switch.</summary>
    public class MediaAndCameraTests : RootScene
    {
        private static T Wired<T>(string name, int depth, params object[] fields) where T : Component => CoreUIScene.Wired<T>(name, depth, fields);

        /// <summary>The guides scene's frame: camera, gaze with its fade canvas, gestures, the overlay menu and the guide's managers.</summary>
        private static GuidesManager CreateScene(out Camera camera)
        {
            camera = new GameObject("Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            var fade = new GameObject("Fade");
            new GameObject("FadeImage").AddComponent<Image>().transform.SetParent(fade.transform, false);
            Create<GazeManagerDesktop>("Gaze", "_fpsCamera", camera, "_fadeCanvas", fade);
            new GameObject("Gestures").AddComponent<GestureManagerDesktop>();
            new GameObject("PlayerManager").AddComponent<PlayerManager>();
            Wired<OverlayMenuManager>("OverlayMenu", 1);
            Create<ComponentManager>("Components", "_resetManager", new GameObject("Reset").AddComponent<ResetComponentManager>());
            GuidesManager guides = Wired<GuidesManager>("Guides", 0, "_objectsToKeep", new List<GameObject>());
            Wired<GuideModelsManager>("Models", 0, "_guidesManager", guides);
            Wired<GuidesGrabBehaviour>("GuidesGrab", 0);
            return guides;
        }

        [Fact]
        public void G11_MediaAndCamera()
        {
            GuidesManager guides = CreateScene(out Camera main);
            main.transform.position = new Vector3(0f, 1.5f, 0f);

            // The movable camera: its view is rendered into the panel's image.
            var cameraObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cameraObject.name = "VirtualCamera";
            var panelGo = new GameObject("CameraPanel", typeof(RectTransform));
            panelGo.SetActive(false);
            CameraSystemPanelRE panel = panelGo.AddComponent<CameraSystemPanelRE>();
            var systemGo = new GameObject("CameraSystem");
            systemGo.SetActive(false);
            CameraSystem system = systemGo.AddComponent<CameraSystem>();
            SetSerialized(panel, "_camSystem", system);
            SetSerialized(panel, "_image", new GameObject("View").AddComponent<RawImage>());
            SetSerialized(panel, "_cameraVisibilityToggle", new GameObject("Visible").AddComponent<Toggle>());
            SetSerialized(panel, "_panelTitleBar", SceneWiring.Create<Solrelia.Panels.PanelTitleBar>("TitleBar"));
            SetSerialized(system, "_cameraSystemPanel", panel);
            SetSerialized(system, "_cameraObject", cameraObject);
            SetSerialized(system, "_camera", cameraObject.AddComponent<Camera>());
            panelGo.SetActive(true);
            systemGo.SetActive(true);
            PlayerLoop.RunFrame();
            Assert.Same(cameraObject.GetComponent<Camera>().targetTexture, panel.Image.texture);

            // The step panel's camera button places the camera a metre in front of the view.
            system.ShowCameraSystem();
            Assert.True(cameraObject.activeSelf);
            Assert.Equal(new Vector3(0f, 1.5f, 1f), cameraObject.transform.position);

            // Opening the overlay menu hides the camera; closing it restores what was shown.
            Raise(OverlayMenuManager.Instance, "OverlayMenuActiveStateChanged", true);
            Assert.False(cameraObject.GetComponent<BoxCollider>().enabled);
            Raise(OverlayMenuManager.Instance, "OverlayMenuActiveStateChanged", false);
            Assert.True(cameraObject.GetComponent<MeshRenderer>().enabled);

            // A mode change puts the camera system away.
            guides.OnModeChange();
            Assert.False(cameraObject.activeSelf);
            Assert.False(panelGo.activeSelf);

            // The media viewer: a maximised image shows with its title and stops grabbing until closed.
            MediaViewer viewer = SceneWiring.Create<MediaViewer>("MediaViewer");
            PlayerLoop.RunFrame();
            var texture = new Texture2D(640, 480);
            viewer.ShowImage(texture, "Bench drawing");
            Assert.True(SceneWiring.Get<GameObject>(viewer, "_imageViewerObject").activeSelf);
            Assert.Equal("Bench drawing", SceneWiring.Get<TextMeshProUGUI>(viewer, "_imageTitle").text);
            Assert.Equal(640f, SceneWiring.Get<Image>(viewer, "_image").sprite.rect.width);
            viewer.HideMediaViewer();
            Assert.False(SceneWiring.Get<GameObject>(viewer, "_imageViewerObject").activeSelf);

            // A maximised video whose panel sits far to the side of the view, where shrinking never brings it
            // into sight: it is shrunk as far as it goes and shown paused on its first frame.
            viewer.transform.position = main.transform.position + main.transform.forward + main.transform.right * 100f;
            viewer.MaximiseVideo("file:///bench.mp4", "Bench video");
            var video = SceneWiring.Get<UnityEngine.Video.VideoPlayer>(viewer, "_videoPlayer");
            Assert.True(PlayerLoop.RunUntil(() => video.targetTexture != null && !video.isPlaying, 600));
            Assert.True(SceneWiring.Get<GameObject>(viewer, "_videoPlayerObject").activeSelf);
            Assert.True(SceneWiring.Get<RawImage>(viewer, "_videoImage").rectTransform.localScale.x < 0.01f);
            viewer.HideMediaViewer();

            // The animation panel's scenery button fades out, hides the layout and swaps the sky, then restores both.
            var scenery = new GameObject("Scenery");
            scenery.transform.SetParent(BaseComponentManager.Instance.transform, false);
            var skybox = new Material((Shader)null) { name = "AnimationSky" };
            AnimationSceneryManager animation = Wired<AnimationSceneryManager>("AnimationScenery", 1, "_alternativeSkybox", skybox);
            // It sits under the scene manager's root, which the switch never hides.
            animation.transform.SetParent(new GameObject("SceneManager").transform, false);
            PlayerLoop.RunFrame();
            Material defaultSky = RenderSettings.skybox;
            Button button = SceneWiring.Get<Button>(animation, "_hideShowSceneryButton");
            button.onClick.Invoke();
            Assert.True(animation.IsHidingScenery);
            Assert.False(button.enabled);
            PlayerLoop.RunUntil(() => button.enabled, 600);
            Assert.False(scenery.activeSelf);
            Assert.Same(skybox, RenderSettings.skybox);
            animation.OnAnimationPanelClosed();
            PlayerLoop.RunUntil(() => button.enabled, 600);
            Assert.True(scenery.activeSelf);
            Assert.Same(defaultSky, RenderSettings.skybox);
        }
    }
}

namespace Tests.TallafenJobs
{
    /// <summary>G11: an author adds an image from the server to a guide step; its panel maximises into the media viewer.</summary>
    public class GuideMediaTests : XRTestServer
    {
        private static readonly System.Guid Image = new System.Guid("6a7b8c9d-0e1f-4a2b-9c3d-4e5f60718293");

        [Fact]
        public void G11_AddImageMedia()
        {
            // Awaits resume on the engine's loop, as in the player.
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            string stored = System.IO.Path.Combine(Data, "service", "nonproc", Image.ToString());
            System.IO.Directory.CreateDirectory(stored);
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(stored, "bench.png"), new Texture2D(640, 480).EncodeToPNG());
            var cache = new global::XR.External.FileCacheManager(System.IO.Path.Combine(Data, "cache"));
            cache.ChangeServerCache(System.Guid.NewGuid(), "test");
            System.IO.Directory.CreateDirectory(cache.CachePath);
            Managers.Add<global::XR.External.FileCacheManager>(cache);
            try
            {
                new GameObject("Camera") { tag = "MainCamera" }.AddComponent<Camera>().transform.position = new Vector3(0f, 1.5f, 0f);
                new GameObject("Gaze").AddComponent<GazeManagerDesktop>();
                new GameObject("Gestures").AddComponent<GestureManagerDesktop>();
                new GameObject("PlayerManager").AddComponent<PlayerManager>();
                GuidesManager guides = CoreUIScene.Wired<GuidesManager>("Guides", 0, "_objectsToKeep", new List<GameObject>());
                CoreUIScene.Wired<GuideModelsManager>("Models", 0, "_guidesManager", guides);
                CoreUIScene.Wired<GuidesGrabBehaviour>("GuidesGrab", 0);
                MediaViewer viewer = SceneWiring.Create<MediaViewer>("MediaViewer");

                // The media prefabs, kept out of the scene as assets are.
                var assets = new GameObject("Assets");
                assets.SetActive(false);
                GuidesImagePanelRE panelPrefab = SceneWiring.Create<GuidesImagePanelRE>("LargeImagePanel");
                panelPrefab.transform.SetParent(assets.transform, false);
                var thumbnailPrefab = SceneWiring.Create<Tallafen.Guides.AutoPlayback.AutoPlaybackMediaThumbnail>("Thumbnail");
                thumbnailPrefab.transform.SetParent(assets.transform, false);
                var holder = new GameObject("Media").transform;
                var thumbnails = new GameObject("Thumbnails").transform;
                GuideMediaManager media = CoreUIScene.Wired<GuideMediaManager>("MediaManager", 0,
                    "_guidesManager", guides, "_mediaHolder", holder,
                    "_largeImagePanelPrefab", panelPrefab.gameObject, "_smallImagePanelPrefab", panelPrefab.gameObject,
                    "_autoPlaybackMediaThumbnailPrefab", thumbnailPrefab, "_autoPlaybackThumbnailContainer", thumbnails);
                PlayerLoop.RunFrame();

                // The guide lists the image among its media; reading it fetches the image from the server.
                string xml = "<Guide><Version><VersionNumber>1</VersionNumber></Version><Name>Fit the plate</Name><PassRate>80</PassRate>" +
                    "<Tasks><Task><Description>Fit</Description><TaskID>1a2b3c4d-0000-4000-8000-000000000001</TaskID><Steps><Step>" +
                    "<Description>Place the plate</Description><TetherPosition>0,0,0</TetherPosition><TaskID>1a2b3c4d-0000-4000-8000-000000000001</TaskID>" +
                    "<StepID>1a2b3c4d-0000-4000-8000-000000000002</StepID><IsCritical>false</IsCritical></Step></Steps></Task></Tasks>" +
                    "<Models /><Media><MediaItem><Id>" + Image + "</Id><Name>bench.png</Name><Instances /></MediaItem></Media></Guide>";
                var guideXml = (Tallafen.Guides.XML.GuideXML)new System.Xml.Serialization.XmlSerializer(typeof(Tallafen.Guides.XML.GuideXML)).Deserialize(new System.IO.StringReader(xml));
                new GuideDataManager(guideXml);
                StepTracker.Instance.Initialise(guides.DataManager);
                Assert.True(guides.DataManager.MediaExistsOnServer(0));

                // The author places the image: a large panel in front of the view, with its autoplayback thumbnail.
                System.Threading.Tasks.Task placing = media.CreateNewMediaItem(0);
                PlayerLoop.RunUntil(() => placing.IsCompleted, 100);
                Assert.Null(placing.Exception);
                GuidesMediaItem item = holder.GetComponentInChildren<GuidesMediaItem>();
                Assert.True(item.IsImage);
                Assert.Equal(640f, item.Image.rect.width);
                Assert.True(item.ActiveTransform.gameObject.activeSelf);
                Assert.Equal(new Vector3(0f, 2f, 1f), item.ActiveTransform.position);
                Assert.Equal(1, thumbnails.childCount);

                // The panel's maximise button opens the image in the media viewer.
                SceneWiring.Get<Button>(item.ActiveTransform.GetComponent<GuidesImagePanelRE>(), "_maximiseButton").onClick.Invoke();
                Assert.True(SceneWiring.Get<GameObject>(viewer, "_imageViewerObject").activeSelf);
                Assert.Equal("bench.png", SceneWiring.Get<TextMeshProUGUI>(viewer, "_imageTitle").text);
            }
            finally
            {
                Managers.Remove<global::XR.External.FileCacheManager>(cache);
            }
        }
    }
}
