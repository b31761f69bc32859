using System.Collections.Generic;
using System.IO;
using Tests.SolreliaJobs;
using Tests.XR;
using UnityEngine;
using UnityEngine.SceneManagement;
using XR.External;
using XR.General;
using Xunit;

namespace Tests.Root
{
    /// <summary>
    /// V16: the scene colours: built-in ones and the user's own, kept in the cache between sessions;
    /// then a world scene found on disk, picked by the user in place of the colours.
    /// </summary>
    public class WorldScenesTests : RootScene
    {
        [Fact]
        public void V16_SceneColours()
        {
            // The core UI scene's camera, gaze, gestures and navigation, and its minimap.
            CoreUIScene.Menu();
            MinimapTests.CreateMinimap(out _, out _);
            // The start-up scene has set up licensing and the cache before any world scene.
            new GameObject("Licensing").AddComponent<LicensingManager>();
            var cache = new FileCacheManager(Path.Combine(Application.persistentDataPath, "cache"));
            Managers.Add<FileCacheManager>(cache);
            try
            {
                var builtIn = new List<SceneColoursDefinition> { new SceneColoursDefinition(Color.black, Color.white) };
                SceneColoursManager colours = Create<SceneColoursManager>("SceneColours",
                    "_sceneColours", builtIn, "_sceneSkyboxes", new List<SceneSkyboxDefinition>());
                colours.Initialise();
                Assert.Equal(1, colours.ColoursCount);

                int changes = 0;
                colours.AvailableSceneColoursChanged += () => changes++;
                var custom = new SceneColoursDefinition(new Color(0.2f, 0.4f, 0.6f), Color.red, true);
                colours.AddNewColoursDefinition(custom);
                colours.SaveCustomSceneColoursToCache();
                Assert.Equal(1, changes);

                // A built-in colour cannot be deleted.
                colours.DeleteColoursDefinition(colours.Colours[0]);
                Assert.Equal(2, colours.ColoursCount);

                // The next session lists the built-in colours, then the custom ones from the cache.
                var skybox = ScriptableObject.CreateInstance<SceneSkyboxDefinition>();
                SceneColoursManager next = Create<SceneColoursManager>("NextSceneColours",
                    "_sceneColours", builtIn, "_sceneSkyboxes", new List<SceneSkyboxDefinition> { skybox });
                next.Initialise();
                Assert.Equal(2, next.ColoursCount);
                SceneColoursDefinition restored = next.Colours[1];
                Assert.True(restored.IsCustom);
                Assert.Equal(0.4f, restored.BaseColor.g, 3);
                Assert.Equal(Color.red, restored.GridColor);

                // A world scene bundle in the platform's scenes folder, found when the world scene manager wakes.
                string sceneFolder = Path.Combine(Application.persistentDataPath, "Scenes", "Workshop");
                Directory.CreateDirectory(sceneFolder);
                File.WriteAllText(Path.Combine(sceneFolder, "Workshop.tsScene"), "UnityFS scene bundle");
                WorldSceneManager worlds = new GameObject("WorldScenes").AddComponent<WorldSceneManager>();
                Assert.Equal("Workshop", Assert.Single(worlds.WorldScenes).Name);

                // The overlay menu's scene selection panel, then the view model, which starts on the first colours.
                SceneSelectionPanel panel = CoreUIScene.Wired<SceneSelectionPanel>("SceneSelection");
                SceneWiring.Set(SceneWiring.Get<WorldSceneSelectionButton>(panel, "_worldSceneButtonPrefab"), "_defaultThumbnail",
                    Sprite.Create(new Texture2D(2, 1), new Rect(0f, 0f, 2f, 1f), Vector2.zero));
                panel.Initialise();
                WorldSceneViewModel view = Create<WorldSceneViewModel>("WorldScene", "_mode", WorldSceneMode.SingleUser);
                PlayerLoop.RunFrame();
                Assert.Same(next.Colours[0], view.CurrentSceneColours);
                Assert.Same(skybox, view.CurrentSceneSkybox);

                // The user picks the world scene: its bundle's scene is loaded beside the main one and made active.
                var loaded = new List<string>();
                System.Action<Scene, LoadSceneMode> onLoaded = (scene, mode) => loaded.Add(scene.name + " " + mode);
                SceneManager.sceneLoaded += onLoaded;
                try
                {
                    WorldSceneSelectionButton button = SceneWiring.Get<Transform>(panel, "_worldSceneButtonGridParent").GetComponentInChildren<WorldSceneSelectionButton>();
                    button.OnButtonPressed();
                    Assert.True(view.IsLoadingScene);
                    PlayerLoop.RunUntil(() => !view.IsLoadingScene, 100);
                    Assert.Equal(new[] { "Workshop Additive" }, loaded);
                    Assert.Equal("Workshop", SceneManager.GetActiveScene().name);
                    Assert.Same(worlds.WorldScenes[0], view.ActiveWorldScene);
                    Assert.True(SceneWiring.Get<GameObject>(button, "_selectedOutline").activeSelf);
                }
                finally
                {
                    SceneManager.sceneLoaded -= onLoaded;
                }

                // The scene replaces the colours, and is the one the next session starts with.
                Assert.Null(view.CurrentSceneColours);
                Assert.Equal(-1, PlayerPrefs.GetInt("SceneColour"));
                Assert.Same(worlds.WorldScenes[0], worlds.GetLastLoadedWorldScene());

                // In a collaboration, whose server does not allow world scenes, the cycle key goes round the colours only.
                view.SetCurrentSceneColours(next.Colours[0], false);
                Object.Destroy(view.gameObject);
                PlayerLoop.RunFrame();
                WorldSceneViewModel shared = Create<WorldSceneViewModel>("SharedWorldScene", "_mode", WorldSceneMode.Collaboration);
                PlayerLoop.RunFrame();
                Raise(BaseGestureManager.Instance, "CycleSceneButtonPressed");
                Assert.Same(next.Colours[1], shared.CurrentSceneColours);
                Raise(BaseGestureManager.Instance, "CycleSceneButtonPressed");
                Assert.False(shared.IsLoadingScene);
                Assert.Same(next.Colours[0], shared.CurrentSceneColours);
            }
            finally
            {
                Managers.Remove<FileCacheManager>(cache);
            }
        }
    }
}
