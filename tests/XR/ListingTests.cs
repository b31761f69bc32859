using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using XR.External;
using XR.General;
using TMPro;
using XR.ManageCache;
using XR.Animation;
using XR.SnapshotSequence;
using Tallafen.Guides.XML;
using Xunit;

namespace Tests.XR
{
    /// <summary>Listing, cache and loading jobs against the web-service stand-in.</summary>
    public class ListingTests : XRTestServer
    {
        private static readonly Guid PlateModel = new Guid("3f1c2a4e-8b0d-4c1e-9a57-1d2e3f405161");
        /// <summary>Experience packages in the web-service stand-in's data, not listed on any model.</summary>
        private static readonly Guid AnimationPackage = new Guid("a1b2c3d4-0e1f-4a2b-9c3d-4e5f6a7b8c90");
        private static readonly Guid SnapshotPackage = new Guid("5b4a3c2d-1e0f-4a9b-8c7d-6e5f4a3b2c10");

        /// <summary>The licensing manager checks the connection (and so learns the server's id).</summary>
        private LicensingManager ConnectedLicensing()
        {
            LicensingManager licensing = Licensing;
            licensing.StartTVPValidateRequest();
            RunUntil(() => !licensing.IsChecking);
            Assert.True(licensing.IsValid, licensing.Error);
            return licensing;
        }

        [Fact]
        public void L2_DownloadAndCache()
        {
            ConnectedLicensing();
            string common = Path.Combine(Data, "common");
            var cache = new FileCacheManager(common);
            WebClientManager client = WebClientManager.Instance;
            cache.ChangeServerCache(client.ServerID, client.HostName);

            // The server's listing timeout applies to the listing call of a client already in use.
            EnablePreference("ModelListingWebCallTimeoutSeconds", "20");
            // A model listed with an empty list of experiences.
            string cloud = Path.Combine(Data, "service", "models", "7a9b0c1d-2e3f-4a5b-8c6d-7e8f90a1b2c3.xml");
            File.WriteAllText(cloud, File.ReadAllText(cloud).Replace("</FileSize>", "</FileSize><ArrayOfExperience />"));
            cache.DownloadModels(true);
            CADFile[] models = cache.RequestModels();
            CADFile plate = Array.Find(models, m => m.Id == PlateModel);
            Assert.NotNull(plate);
            Assert.Equal("Plate assembly", plate.Name);

            string file = cache.RequestCADModel(PlateModel, plate.ModifiedDate);
            string serverCache = Path.Combine(common, "cache", client.ServerID.ToString());
            Assert.StartsWith(serverCache, file);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Data, "service", "models", PlateModel + ".bin")), File.ReadAllBytes(file));
            Assert.True(cache.GetFileCachedStatus(plate));
            Assert.False(cache.GetFileCachedStatus(Array.Find(models, m => m.Name == "Cloud assembly")));

            // The cache's XML index is written in the background; a second cache manager on the
            // same folder then finds the model in it.
            string index = Path.Combine(serverCache, "cachedUnderstanding.dat");
            RunUntil(() => File.Exists(index) && ReadShared(index).Contains(PlateModel.ToString()));
            var reopened = new FileCacheManager(common);
            reopened.ChangeServerCache(client.ServerID, client.HostName);
            Assert.True(reopened.GetFileCachedStatus(plate));
        }
    
        private static string ReadShared(string file)
        {
            try
            {
                using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (IOException)
            {
                return string.Empty;
            }
        }

        /// <summary>The scene's file cache for the connected server, registered as the application does.</summary>
        private FileCacheManager RegisteredCache()
        {
            var cache = new FileCacheManager(Path.Combine(Data, "common"));
            WebClientManager client = WebClientManager.Instance;
            cache.ChangeServerCache(client.ServerID, client.HostName);
            Managers.Add<FileCacheManager>(cache);
            return cache;
        }

        [Fact]
        public void L4_ExperiencePackage()
        {
            ConnectedLicensing();
            FileCacheManager cache = RegisteredCache();
            try
            {
                // The snapshot sequence the user opened, as the snapshot sequence manager starts it.
                ExperienceData.ModelId = PlateModel;
                ExperienceData.Experience = new Experience(SnapshotPackage, "Assembly", "SnapshotSequence", new DateTime(2026, 1, 6, 0, 0, 0, DateTimeKind.Utc), "assembly.tallafen");
                var snapshots = new LoadSnapshotSequenceFile();
                var load = new ExperienceFileLoaded(snapshots, false, "");
                load.LoadInBackground();
                RunUntil(() => load.IsComplete);
                Assert.False(load.IsError, load.Error);
                Assert.Equal(Path.Combine(cache.CachePath, PlateModel + "assembly.tallafen"), load.ZipFileName);
                Assert.Equal("Assembly", snapshots.Snapshots.title);
                Assert.Equal(new[] { "Plate", "Points" }, Array.ConvertAll(snapshots.Snapshots.snapshots, s => s.name));

                // The model's animations, as the animation controller loads them all at once.
                var animation = new LoadAnimationFile();
                var animations = new ExperienceFileLoaded(animation, PlateModel,
                    new List<Experience> { new Experience(AnimationPackage, "Lift", "Animation", DateTime.UtcNow, "lift.tallafen") }, DateTime.UtcNow);
                animations.LoadInBackground();
                RunUntil(() => animations.IsComplete);
                Assert.False(animations.IsError, animations.Error);
                AnimationFrameset lift = Assert.Single(Assert.Single(animation.AnimationDefinitions).AnimationFrameset);
                Assert.Equal("Lift", lift.Name);
                Assert.Equal(5, lift.FrameCount);

                // A guide's package, as the guides manager reads it from the cache.
                cache.DownloadGuides(true);
                Guide guide = Assert.Single(cache.RequestGuides());
                var guideFile = new LoadGuideFile();
                var guideLoad = new GuideFileLoader(guideFile, cache.RequestGuide(guide));
                guideLoad.LoadInBackground();
                RunUntil(() => guideLoad.IsComplete);
                Assert.False(guideLoad.IsError, guideLoad.Error);
                Assert.Equal("Fit the plate", guideFile.GuideXML.Name);

                // An experience the server does not hold fails before its loader reads anything.
                ExperienceData.Experience = new Experience(Guid.NewGuid(), "Missing", "SnapshotSequence", DateTime.UtcNow, "missing.tallafen");
                var missing = new ExperienceFileLoaded(snapshots = new LoadSnapshotSequenceFile());
                missing.LoadInBackground();
                RunUntil(() => missing.IsComplete);
                Assert.True(missing.IsError);
                Assert.StartsWith("The experience file is not available at this time.", missing.Error);
                Assert.Null(snapshots.Snapshots);
            }
            finally
            {
                Managers.Remove<FileCacheManager>(cache);
            }
        }
    
        [Fact]
        public void L3_CacheIndicatorOfACachedExperienceDeletesIt()
        {
            ConnectedLicensing();
            FileCacheManager cache = RegisteredCache();
            try
            {
                cache.DownloadModels(true);
                CADFile plate = Array.Find(cache.RequestModels(), m => m.Id == PlateModel);
                Experience line = Assert.Single(plate.Experiences);
                System.ComponentModel.BackgroundWorker download = line.DownloadToCache();
                RunUntil(() => !download.IsBusy);

                // The model's experience row shows the experience cached; its cache indicator removes it from the cache, and the row then offers the download.
                SceneWiring.Create<AdditionalFileHelper>("AdditionalFileHelper");
                var row = SceneWiring.Create<global::XR.ModelSelect.ExperienceSelectionButton>("ExperienceRow");
                var indicator = SceneWiring.Get<FileCacheStatusIndicatorButton>(row, "_cachedIndicatorButton");
                SceneWiring.Set(indicator, "_downloadPromptString", "Download");
                SceneWiring.Set(indicator, "_deletePromptString", "Delete");
                TextMeshProUGUI prompt = SceneWiring.Get<TextMeshProUGUI>(indicator, "_cachedStatusTextLabel");
                row.Initialise(null, cache, null);
                row.LinkExperience(line, plate);
                Assert.True(cache.GetExperienceCachedStatus(line, plate));
                Assert.Equal("Delete", prompt.text);
                row.OnCachedIndicatorButtonPressed();
                Assert.False(cache.GetExperienceCachedStatus(line, plate));
                Assert.Equal("Download", prompt.text);

                // Pressed again, it downloads the experience back; the row, linked meanwhile to another
                // experience not in the cache (as the model overlay reuses its rows), does not show that one cached.
                row.OnCachedIndicatorButtonPressed();
                var missing = new Experience(Guid.NewGuid(), "Missing", "SnapshotSequence", DateTime.UtcNow, "missing.tallafen");
                row.LinkExperience(missing, plate);
                RunUntil(() => cache.GetExperienceCachedStatus(line, plate));
                PlayerLoop.RunFrames(2);
                Assert.Equal("Download", prompt.text);

                // Its download fails, as the server has no such experience: the row still offers the download.
                row.OnCachedIndicatorButtonPressed();
                RunUntil(() => missing.DownloadToCacheProgress != 0f);
                PlayerLoop.RunFrames(2);
                Assert.Equal("Download", prompt.text);
            }
            finally
            {
                Managers.Remove<FileCacheManager>(cache);
            }
        }

        private static string[] RowNames(Transform rows)
        {
            return Array.ConvertAll(rows.GetComponentsInChildren<BaseCachedFileRow>(), r => SceneWiring.Get<TextMeshProUGUI>(r, "_fileNameText").text);
        }

        [Fact]
        public void L3_ManageCache()
        {
            ConnectedLicensing();
            FileCacheManager cache = RegisteredCache();
            try
            {
                cache.DownloadModels(true);
                CADFile plate = Array.Find(cache.RequestModels(), m => m.Id == PlateModel);
                string modelFile = cache.RequestCADModel(PlateModel, plate.ModifiedDate);
                CADFile other = Array.Find(cache.RequestModels(), m => m.Id != PlateModel);
                string otherFile = cache.RequestCADModel(other.Id, other.ModifiedDate);

                SceneWiring.Create<AdditionalFileHelper>("AdditionalFileHelper");
                ManageCachePanel panel = SceneWiring.Create<ManageCachePanel>("ManageCache");
                PlayerLoop.RunFrame();
                panel.SetupManageCachePanel();
                Transform rows = SceneWiring.Get<Transform>(panel, "_rowParent");
                int listed = rows.childCount;
                Assert.Equal(2, listed);

                // The server cache selection lists this server's cache; choosing it lists its files again.
                panel.ShowServerCacheSelection();
                CacheSelectionPanel selection = SceneWiring.Get<CacheSelectionPanel>(panel, "_cacheSelectionPanel");
                Assert.True(selection.gameObject.activeSelf);
                CacheSelectionRow cacheRow = Assert.Single(SceneWiring.Get<Transform>(selection, "_contentArea").GetComponentsInChildren<CacheSelectionRow>());
                Assert.Equal(WebClientManager.Instance.HostName, SceneWiring.Get<TextMeshProUGUI>(cacheRow, "_serverCacheName").text);
                Assert.StartsWith("2 cached files", SceneWiring.Get<TextMeshProUGUI>(cacheRow, "_serverCacheInfo").text);
                cacheRow.OnSelectServerCacheButtonPressed();
                PlayerLoop.RunFrame();
                Assert.False(selection.gameObject.activeSelf);
                Assert.Equal(listed, rows.childCount);

                // Name sort: the first press sorts descending, the second ascending.
                panel.OnSortNameButtonPressed();
                PlayerLoop.RunFrame();
                var names = new List<string> { plate.Name, other.Name };
                names.Sort(StringComparer.Ordinal);
                Assert.Equal(new[] { names[1], names[0] }, RowNames(rows));
                panel.OnSortNameButtonPressed();
                PlayerLoop.RunFrame();
                Assert.Equal(names, RowNames(rows));

                // Deleting one row removes its file and its row only.
                Assert.True(File.Exists(otherFile));
                Array.Find(rows.GetComponentsInChildren<BaseCachedFileRow>(), r => SceneWiring.Get<TextMeshProUGUI>(r, "_fileNameText").text == other.Name).OnDeleteButtonClicked();
                PlayerLoop.RunFrame();
                Assert.False(File.Exists(otherFile));
                Assert.False(cache.GetFileCachedStatus(other));
                Assert.Equal(new[] { plate.Name }, RowNames(rows));

                // The model's experience, downloaded to the cache as its listing's download does, is listed by its name.
                Experience line = Assert.Single(plate.Experiences);
                System.ComponentModel.BackgroundWorker download = line.DownloadToCache();
                RunUntil(() => !download.IsBusy);
                panel.SetupManageCachePanel();
                PlayerLoop.RunFrame();
                Assert.Equal(new[] { "Demo line", plate.Name }, RowNames(rows));
                listed = rows.childCount;

                // A filter that matches nothing lists no rows and says so.
                SceneWiring.Get<TMP_InputField>(panel, "_filterTextInputField").text = "no such file";
                panel.OnFilterTextChanged();
                PlayerLoop.RunFrame();
                Assert.Equal(0, rows.childCount);
                Assert.True(SceneWiring.Get<GameObject>(panel, "_inCacheMessagePanel").activeSelf);
                panel.ClearFilterText();
                PlayerLoop.RunFrame();
                Assert.Equal(listed, rows.childCount);

                // Clearing the server's cache deletes its files, empties the list and says so.
                panel.ClearCacheButtonClicked();
                PlayerLoop.RunFrame();
                Assert.Equal(0, rows.childCount);
                Assert.True(SceneWiring.Get<GameObject>(panel, "_inCacheMessagePanel").activeSelf);
                Assert.StartsWith("No cached data", SceneWiring.Get<TextMeshProUGUI>(panel, "_inCacheMessageText").text);
                Assert.False(File.Exists(modelFile));
                Assert.False(cache.GetFileCachedStatus(plate));
            }
            finally
            {
                Managers.Remove<FileCacheManager>(cache);
            }
        }
    }
}
