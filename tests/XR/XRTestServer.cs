using System;
using System.IO;
using UnityEngine;
using XR.External;
using XR.General;

namespace Tests.XR
{
    /// <summary>
    /// The web-service stand-in on a copy of its data folder, with the application's web client
    /// pointed at it (127.0.0.1), and a fresh engine loop and player-prefs folder.
    /// </summary>
    public class XRTestServer : IDisposable
    {
        private readonly string _oldDataPath = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
        private readonly global::WebService.RunningWebService _service;

        public string Data { get; } = Path.Combine(Path.GetTempPath(), "xr-tests-" + Guid.NewGuid().ToString("N"));
        public string PersistentData => Path.Combine(Data, "persistent");

        /// <summary>The stand-in's address on this machine, e.g. http://127.0.0.1:5080/</summary>
        public string ServiceUrl => _service.Url;

        /// <summary>The scene's licensing manager; the application always has one before its web client.</summary>
        public LicensingManager Licensing { get; }

        public XRTestServer()
        {
            PlayerLoop.Reset();
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", PersistentData);
            CopyFolder(Path.Combine(RepoRoot(), "stubs", "WebService", "data"), Path.Combine(Data, "service"));
            _service = global::WebService.WebServiceHost.Start(Path.Combine(Data, "service"), 0);
            // Replacing the web client checks in the licences held, through the licensing manager.
            Licensing = new GameObject("Licensing").AddComponent<LicensingManager>();
            WebClientManager.Create(_service.Url);
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
            // The server's stop continues on the engine's context, which no longer runs frames.
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            _service.Dispose();
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", _oldDataPath);
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }

        /// <summary>The licensing check and the file cache the experience loaders read through.</summary>
        internal FileCacheManager ConnectedCache()
        {
            Licensing.StartTVPValidateRequest();
            RunUntil(() => !Licensing.IsChecking);
            Xunit.Assert.True(Licensing.IsValid, Licensing.Error);
            var cache = new FileCacheManager(Path.Combine(Data, "common"));
            cache.ChangeServerCache(WebClientManager.Instance.ServerID, WebClientManager.Instance.HostName);
            Managers.Add<FileCacheManager>(cache);
            return cache;
        }

        /// <summary>The server's preferences turn the named preference on (or give it the value), and the application reads them again.</summary>
        internal void EnablePreference(string name, string value = "true")
        {
            string preferences = Path.Combine(Data, "service", "clientapp", "preferences.xml");
            File.WriteAllText(preferences, File.ReadAllText(preferences).Replace("</ArrayOfPreference>",
                "  <Preference>\n    <Name>" + name + "</Name>\n    <Value>" + value + "</Value>\n  </Preference>\n</ArrayOfPreference>"));
            PreferenceManager.Instance.BeginRefresh();
            RunUntil(() => !PreferenceManager.Instance.IsProcessing);
        }

        /// <summary>
        /// Runs frames until the condition holds, for up to 30 s of real time: the engine's loop
        /// runs the async continuations while the requests to the server complete.
        /// </summary>
        public static void RunUntil(Func<bool> condition)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!condition())
            {
                Xunit.Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                PlayerLoop.RunFrame();
                System.Threading.Thread.Sleep(2);
            }
        }

        private static string RepoRoot([System.Runtime.CompilerServices.CallerFilePath] string sourceFile = "")
        {
            foreach (string start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(sourceFile) })
            {
                for (string folder = start; folder != null; folder = Path.GetDirectoryName(folder))
                {
                    if (Directory.Exists(Path.Combine(folder, "stubs", "WebService", "data")))
                    {
                        return folder;
                    }
                }
            }
            throw new DirectoryNotFoundException("stubs/WebService/data");
        }

        private static void CopyFolder(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }
    }
}
