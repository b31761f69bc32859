using System.Collections.Generic;
using System.IO;
using UnityEngine;
using XR.External;
using XR.General;
using Xunit;

namespace Tests.Root
{
    /// <summary>V16: the scene colours: built-in ones and the user's own, kept in the cache between sessions.</summary>
    public class WorldScenesTests : RootScene
    {
        [Fact]
        public void V16_SceneColours()
        {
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
                SceneColoursManager next = Create<SceneColoursManager>("NextSceneColours",
                    "_sceneColours", builtIn, "_sceneSkyboxes", new List<SceneSkyboxDefinition>());
                next.Initialise();
                Assert.Equal(2, next.ColoursCount);
                SceneColoursDefinition restored = next.Colours[1];
                Assert.True(restored.IsCustom);
                Assert.Equal(0.4f, restored.BaseColor.g, 3);
                Assert.Equal(Color.red, restored.GridColor);
            }
            finally
            {
                Managers.Remove<FileCacheManager>(cache);
            }
        }
    }
}
