using System;
using System.IO;
using UnityEngine;
using XR.External;
using XR.General;
using Xunit;

namespace Tests.XR
{
    /// <summary>Listing, cache and loading jobs against the web-service stand-in.</summary>
    public class ListingTests : XRTestServer
    {
        private static readonly Guid PlateModel = new Guid("3f1c2a4e-8b0d-4c1e-9a57-1d2e3f405161");

        /// <summary>The licensing manager checks the connection (and so learns the server's id).</summary>
        private static LicensingManager ConnectedLicensing()
        {
            var licensing = new GameObject("Licensing").AddComponent<LicensingManager>();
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

            // A second cache manager on the same folder finds the model in the cache's index.
            var reopened = new FileCacheManager(common);
            reopened.ChangeServerCache(client.ServerID, client.HostName);
            Assert.True(reopened.GetFileCachedStatus(plate));
        }
    }
}
