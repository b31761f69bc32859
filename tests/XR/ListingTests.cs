using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using XR.External;
using XR.General;
using TMPro;
using XR.ManageCache;
using Xunit;

namespace Tests.XR
{
    /// <summary>Listing, cache and loading jobs against the web-service stand-in.</summary>
    public class ListingTests : XRTestServer
    {
        private static readonly Guid PlateModel = new Guid("3f1c2a4e-8b0d-4c1e-9a57-1d2e3f405161");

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

        /// <summary>An experience loader that keeps the package it was given.</summary>
        private class RecordingLoader : IExperienceFileLoader
        {
            public string ZipFile;

            public bool LoadFromZip(string zipFile, out string error)
            {
                ZipFile = zipFile;
                error = null;
                return File.Exists(zipFile);
            }

            public bool LoadFromZips(List<string> zipFiles, out string error)
            {
                return LoadFromZip(zipFiles[0], out error);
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
                cache.DownloadModels(true);
                CADFile plate = Array.Find(cache.RequestModels(), m => m.Id == PlateModel);
                Experience layout = plate.Experiences[0];
                ExperienceData.Experience = new Experience(layout);
                ExperienceData.ModelId = PlateModel;

                var loader = new RecordingLoader();
                var load = new ExperienceFileLoaded(loader);
                load.LoadInBackground();
                RunUntil(() => load.IsComplete);

                Assert.False(load.IsError, load.Error);
                Assert.Equal(load.ZipFileName, loader.ZipFile);
                Assert.Equal(File.ReadAllBytes(Path.Combine(Data, "service", "experiences", layout.Id.ToString(), "layout.tallafen")),
                    File.ReadAllBytes(load.ZipFileName));
                Assert.True(cache.GetExperienceCachedStatus(layout, plate));

                // An experience the server does not hold fails as the loader says.
                ExperienceData.Experience = new Experience(Guid.NewGuid(), "Missing", "FactoryLayout", DateTime.UtcNow, "missing.tallafen");
                var missing = new ExperienceFileLoaded(new RecordingLoader(), true);
                missing.LoadInBackground();
                RunUntil(() => missing.IsComplete);
                Assert.True(missing.IsError);
            }
            finally
            {
                Managers.Remove<FileCacheManager>(cache);
            }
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

                ManageCachePanel panel = SceneWiring.Create<ManageCachePanel>("ManageCache");
                PlayerLoop.RunFrame();
                panel.SetupManageCachePanel();
                Transform rows = SceneWiring.Get<Transform>(panel, "_rowParent");
                int listed = rows.childCount;
                Assert.True(listed > 0);

                // A filter that matches nothing lists no rows and says so.
                SceneWiring.Get<TMP_InputField>(panel, "_filterTextInputField").text = "no such file";
                panel.OnFilterTextChanged();
                PlayerLoop.RunFrame();
                Assert.Equal(0, rows.childCount);
                Assert.True(SceneWiring.Get<GameObject>(panel, "_inCacheMessagePanel").activeSelf);
                panel.ClearFilterText();
                PlayerLoop.RunFrame();
                Assert.Equal(listed, rows.childCount);

                // Clearing the server's cache deletes its files and empties the list.
                panel.ClearCacheButtonClicked();
                PlayerLoop.RunFrame();
                Assert.Equal(0, rows.childCount);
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
