using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using XR.General;
using XR.StartUp;
using Xunit;

namespace Tests.Unity
{
    /// <summary>S1: the Player builds the first scene and runs frames until the splash hands over to "CoreUI".</summary>
    public class S1Tests : IDisposable
    {
        readonly string _dataPath = Path.Combine(Path.GetTempPath(), "S1Tests-" + Guid.NewGuid().ToString("N"));
        readonly string _oldDataPath = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");

        public S1Tests()
        {
            PlayerLoop.Reset();
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", _dataPath);
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", _oldDataPath);
            try { Directory.Delete(_dataPath, true); } catch (IOException) { }
        }

        /// <summary>Runs a launch with the console captured: returns the first scene loaded, and the log.</summary>
        static string Launch(Action<Func<string>> run, out string log)
        {
            string loaded = null;
            Action<Scene, LoadSceneMode> onLoaded = (scene, mode) => loaded = loaded ?? scene.name;
            SceneManager.sceneLoaded += onLoaded;
            TextWriter console = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                run(() => loaded);
            }
            finally
            {
                Console.SetOut(console);
                SceneManager.sceneLoaded -= onLoaded;
            }
            log = writer.ToString();
            return loaded;
        }

        [Fact]
        public void S1_Launch()
        {
            string loaded = Launch(sceneLoaded =>
            {
                Program.SetHostDefaults();
                FirstScene.Load();

                // Awake wrote the header and ran the migration; Start (first frame) takes the gaze camera.
                PlayerLoop.RunFrame();
                Assert.True(BaseGazeManager.Instance.FPSCamera != null);
                Assert.Same(BaseGazeManager.Instance.FPSCamera, ApplicationManager.Instance.CurrentViewCamera);
                Assert.Null(sceneLoaded());

                Assert.True(PlayerLoop.RunUntil(() => sceneLoaded() != null, 60 * 10));
            }, out string text);

            Assert.Equal("CoreUI", loaded);
            Assert.Contains("Desktop Application Version " + Application.version, text);
            Assert.Contains("Proxy Settings:", text);
            Assert.Contains("Command Line Argument \"-ignoreProxy\" = False", text);
            Assert.False(ApplicationManager.Instance.UseNullProxy);
            // The rebranding migration is attempted once and marks itself done.
            Assert.True(PlayerPrefs.HasKey("SpinFireRebrandingOccurred"));
        }

        /// <summary>A machine with no default proxy launches too: the header logs no proxy and the splash hands over to "CoreUI".</summary>
        [Fact]
        public void S1_LaunchWithoutDefaultProxy()
        {
            System.Net.IWebProxy defaultProxy = System.Net.WebRequest.DefaultWebProxy;
            string loaded;
            try
            {
                loaded = Launch(sceneLoaded =>
                {
                    Program.SetHostDefaults();
                    System.Net.WebRequest.DefaultWebProxy = null;
                    FirstScene.Load();
                    Assert.True(PlayerLoop.RunUntil(() => sceneLoaded() != null, 60 * 10));
                }, out string log);
                Assert.Contains("No Default Proxy Settings have been identified", log);
            }
            finally
            {
                System.Net.WebRequest.DefaultWebProxy = defaultProxy;
            }

            Assert.Equal("CoreUI", loaded);
        }

        [Fact]
        public void Lifecycle_SplashCompletesOnceThenStopsUpdating()
        {
            // The splash relies on Start running before its first Update (its timer base) and on a
            // deactivated object getting no more Update calls (it raises OnCompleted from stage 3 only once).
            var go = new GameObject("Splash");
            CanvasGroup group = go.AddComponent<CanvasGroup>();
            SplashViewModel splash = go.AddComponent<SplashViewModel>();
            int completed = 0;
            splash.OnCompleted = () => completed++;

            PlayerLoop.RunFrames(90);
            Assert.Equal(1f, group.alpha);
            Assert.Equal(0, completed);

            PlayerLoop.RunFrames(120);
            Assert.Equal(1, completed);
            Assert.False(go.activeSelf);
        }
    }
}
