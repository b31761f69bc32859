using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Tests.Other
{
    /// <summary>S1's rebranding migration: the launch moves the old company's common cache into the XR common folder.</summary>
    public class RebrandingTests : Tests.Root.RootScene
    {
        private readonly string _home = Path.Combine(Path.GetTempPath(), "rebranding-" + Guid.NewGuid().ToString("N"));

        public RebrandingTests()
        {
            // <home>/<company>/<product>, as the engine lays out persistent data; both migration paths are cached once per process.
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(_home, "Company", "Product"));
            ForgetCachedPaths();
        }

        private static void ForgetCachedPaths()
        {
            typeof(Rebranding.RebrandingManager).GetField("_oldCompanyProductPath", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, "");
            typeof(ApplicationManager).GetField("_commonXRFolderPath", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        }

        [Fact]
        public void S1_RebrandingMigration()
        {
            string oldCommon = Path.Combine(_home, "Northwind Labs", "DaltaRia Common");
            string oldApp = Path.Combine(_home, "Northwind Labs", "DaltaRia for Desktop");
            string newCommon = Path.Combine(_home, "Company", "SpinFire XR Common");
            Directory.CreateDirectory(Path.Combine(oldCommon, "cache", "server"));
            File.WriteAllText(Path.Combine(oldCommon, "cache", "server", "model.bin"), "model");
            Directory.CreateDirectory(Path.Combine(oldCommon, "Scenes"));
            Directory.CreateDirectory(Path.Combine(oldCommon, "Kept"));
            Directory.CreateDirectory(Path.Combine(newCommon, "Kept"));
            Directory.CreateDirectory(oldApp);
            TextWriter console = Console.Out;
            try
            {
                Console.SetOut(new StringWriter());
                Program.SetHostDefaults();
                FirstScene.Load();
            }
            finally
            {
                Console.SetOut(console);
            }

            // Cache folders move over, scenes and folders already there do not; the old folders go and the migration is marked done.
            Assert.Equal("model", File.ReadAllText(Path.Combine(newCommon, "cache", "server", "model.bin")));
            Assert.False(Directory.Exists(Path.Combine(newCommon, "Scenes")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(newCommon, "Kept")));
            Assert.False(Directory.Exists(oldCommon));
            Assert.False(Directory.Exists(oldApp));
            Assert.True(PlayerPrefs.HasKey("SpinFireRebrandingOccurred"));

            // Once marked, a second launch leaves a new old-cache folder alone.
            Directory.CreateDirectory(Path.Combine(oldCommon, "Later"));
            new Rebranding.RebrandingManager().AttemptRebranding();
            Assert.True(Directory.Exists(Path.Combine(oldCommon, "Later")));
            ForgetCachedPaths();
            Directory.Delete(_home, true);
        }
    }
}
