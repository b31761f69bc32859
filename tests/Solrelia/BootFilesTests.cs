/*
 * Each test gets a fresh temporary folder that is both the working directory and, through
 * UNITY_DATA_PATH, the data folder whose StreamingAssets/ShareLink holds share links; Dispose puts
 * both back and deletes the folder. Each test writes config.xml and any .drsession file first,
 * sets the stored override choice, then calls Boot, so the files are already there when the
 * managers are created. The tests cover settings applied with a share link, a height given in
 * feet, and the override turned off with an unreadable share link. Settings the tests change are
 * put back afterwards.
 */
using System;
using System.IO;
using Solrelia.BootFiles;
using Tests.Root;
using UnityEngine;
using Xunit;

namespace Tests.SolreliaJobs
{
    /// <summary>S10: the boot files manager reads config.xml from the working folder and a .drsession share link.</summary>
    public class BootFilesTests : RootScene, IDisposable
    {
        /// <summary>
        /// The GUID makes the folder name unique, and xUnit builds a new instance for each test, so
        /// no two tests share a folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "bootfiles-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The working directory and the variable are captured before the constructor changes them;
        /// a null variable is removed again on restore.
        /// </summary>
        private readonly string _oldCurrent = Directory.GetCurrentDirectory();
        private readonly string _oldDataPath = Environment.GetEnvironmentVariable("UNITY_DATA_PATH");

        public BootFilesTests()
        {
            // CreateDirectory also makes _folder and its Data folder on the way down to ShareLink.
            Directory.CreateDirectory(Path.Combine(_folder, "Data", "StreamingAssets", "ShareLink"));
            Environment.SetEnvironmentVariable("UNITY_DATA_PATH", Path.Combine(_folder, "Data"));
            Directory.SetCurrentDirectory(_folder);
        }

        public new void Dispose()
        {
            // The working directory moves out of the folder before the folder is deleted.
            Directory.SetCurrentDirectory(_oldCurrent);
            Environment.SetEnvironmentVariable("UNITY_DATA_PATH", _oldDataPath);
            // A failed delete is ignored so that base.Dispose still runs.
            try { Directory.Delete(_folder, true); } catch (IOException) { }
            base.Dispose();
        }

        private BootFilesManager Boot()
        {
            Create<PanoramaKioskManager>("Kiosk");
            // The engine gives a serialized array an empty value, never null.
            return Create<BootFilesManager>("BootFiles", "_shareLinkFiles", new string[0]);
        }

        [Fact]
        public void S10_BootFiles()
        {
            var app = ApplicationManager.Instance;
            bool wasDoubleSided = app.IsDoubleSided;
            // The file holds the opposite of the current setting, so the change shows either way:
            // if wasDoubleSided is true, the file says False.
            File.WriteAllText(Path.Combine(_folder, "config.xml"),
                "<ConfigParameters><RenderDoubleSided>" + (!wasDoubleSided).ToString() + "</RenderDoubleSided>" +
                "<EmulatedHeightValue>2.3</EmulatedHeightValue>" +
                "<PreDefinedURLsTitle>Servers</PreDefinedURLsTitle>" +
                "<PreDefinedURLs><ConfigurationFileURL Name=\"http://127.0.0.1:5000\" Description=\"Local\" /></PreDefinedURLs>" +
                "</ConfigParameters>");
            File.WriteAllText(Path.Combine(_folder, "Data", "StreamingAssets", "ShareLink", "review.drsession"),
                "<Session><Server>http://127.0.0.1:5000</Server><Name>Review</Name><SavedModelId>42</SavedModelId>" +
                "<SavedExperienceName>Layout 1</SavedExperienceName></Session>");
            // With no stored choice, the config is applied, and the manager is expected to store
            // "true" afterwards.
            PlayerPrefs.DeleteKey(app.ConfigFileOverride);

            try
            {
                BootFilesManager boot = Boot();

                Assert.Same(boot, BaseBootFilesManager.Instance);
                Assert.True(boot.ConfigFileFound);
                Assert.True(boot.ConfigFileContainsSettingsOverrides);
                Assert.Equal("Servers", app.PreDefinedURLsTitle);
                Assert.Equal("http://127.0.0.1:5000", Assert.Single(app.PreDefinedURLs).Name);
                Assert.Equal(!wasDoubleSided, app.IsDoubleSided);
                // The emulated height is clamped to 1.5–2.0 m.
                Assert.Equal(2.0f, app.PlayerHeight);
                Assert.Equal("true", PlayerPrefs.GetString(app.ConfigFileOverride));

                Assert.True(boot.StartAsShareLink);
                Assert.Equal("Review", boot.SessionData.Name);
                var session = boot.SessionData.GetSavedSessionDataFromShareLink();
                Assert.Equal("ShareLink", session.creator);
                Assert.Equal("42", session.savedModelId);
                boot.OnShareLinkSuccessfullyOpened();
                Assert.False(boot.StartAsShareLink);
            }
            finally
            {
                // The double-sided setting goes back to its value from before the test, whether or
                // not the assertions passed.
                app.UpdateSettingsProperty(app.DoubleSided, wasDoubleSided);
            }
        }

        [Fact]
        public void S10_HeightInFeetIsStoredInMetres()
        {
            var app = ApplicationManager.Instance;
            bool wasMetric = app.UsingMetric;
            File.WriteAllText(Path.Combine(_folder, "config.xml"),
                "<ConfigParameters><EmulatedHeightAsMetres>false</EmulatedHeightAsMetres>" +
                "<EmulatedHeightValue>5.9</EmulatedHeightValue></ConfigParameters>");
            PlayerPrefs.DeleteKey(app.ConfigFileOverride);

            try
            {
                Boot();

                // 5.9 feet is 1.80 m, shown as 5'10" in feet.
                Assert.False(app.UsingMetric);
                // 5.9 ft × 0.3048 = 1.79832 m, which is 1.798 to three places; 5.9 ft is 70.8 in,
                // rounded to 71 in, which is 5 ft 10 in.
                Assert.Equal(1.798f, app.PlayerHeight, 3);
                Assert.Equal("5'10\"", app.GetHeightStringFromPlayerPrefs());
            }
            finally
            {
                // The config switched the unit to feet, so the metric setting is put back along
                // with the override key.
                app.UpdateSettingsProperty(app.UsingMetricString, wasMetric);
                PlayerPrefs.DeleteKey(app.ConfigFileOverride);
            }
        }

        [Fact]
        public void S10_ConfigOverrideOffAndBadShareLink()
        {
            var app = ApplicationManager.Instance;
            bool wasDoubleSided = app.IsDoubleSided;
            File.WriteAllText(Path.Combine(_folder, "config.xml"),
                "<ConfigParameters><RenderDoubleSided>" + (!wasDoubleSided).ToString() + "</RenderDoubleSided></ConfigParameters>");
            // The session XML is cut off, so no share-link start and no session data are expected.
            File.WriteAllText(Path.Combine(_folder, "Data", "StreamingAssets", "ShareLink", "broken.drsession"), "<Session><Name>");
            // The user turned the config override off in the settings: the file is read but not applied.
            PlayerPrefs.SetString(app.ConfigFileOverride, "false");

            BootFilesManager boot = Boot();

            Assert.True(boot.ConfigFileFound);
            // The file says the opposite of wasDoubleSided, so an unchanged value shows the file
            // was not applied.
            Assert.Equal(wasDoubleSided, app.IsDoubleSided);
            Assert.False(boot.StartAsShareLink);
            Assert.Null(boot.SessionData);
            // The stored "false" is removed so that later tests start with no override choice.
            PlayerPrefs.DeleteKey(app.ConfigFileOverride);
        }
    }
}
