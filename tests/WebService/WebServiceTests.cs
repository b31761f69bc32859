using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;
using XR.External;
using XR.General;

namespace Tests.WebServiceStandIn
{
    /// <summary>The client's own WebClientManager calls against the stand-in server on a copy of its data folder.</summary>
    public class WebServiceTests : IDisposable
    {
        private static readonly Guid PlateModel = new Guid("3f1c2a4e-8b0d-4c1e-9a57-1d2e3f405161");
        /// <summary>
        /// Each test instance gets a fresh folder, so uploads and downloads never write into the
        /// repository's data and tests share no files.
        /// </summary>
        private readonly string _data = Path.Combine(Path.GetTempPath(), "webservice-" + Guid.NewGuid());
        private readonly global::WebService.RunningWebService _service;

        public WebServiceTests()
        {
            CopyFolder(Path.Combine(RepoRoot(), "stubs", "WebService", "data"), _data);
            // The client below is pointed at _service.Url rather than at a fixed address.
            _service = global::WebService.WebServiceHost.Start(_data, 0);
            // the scene's licensing manager, which a change of server asks to check licences in
            if (BaseLicensingManager.Instance == null)
            {
                new GameObject("Licensing").AddComponent<LicensingManager>();
            }
            WebClientManager.Create(_service.Url);
        }

        public void Dispose()
        {
            // The service is stopped before its folder is deleted.
            _service.Dispose();
            Directory.Delete(_data, true);
        }

        [Fact]
        public async Task SignInListDownloadUpload()
        {
            WebClientManager client = WebClientManager.Instance;
            // An empty string is the success result; any text is the error.
            Assert.Equal(string.Empty, await client.CheckValidTVPAsync());
            Assert.Equal(new Guid(File.ReadAllText(Path.Combine(_data, "server-id.txt")).Trim()), client.ServerID);

            // A wrong password gives an error text and leaves the client signed out.
            Assert.NotEqual(string.Empty, await client.SignInAsync("demo@example.com", "wrong"));
            Assert.False(client.IsSignedIn);
            Assert.Equal(string.Empty, await client.SignInAsync("demo@example.com", "demo-password"));
            Assert.True(client.IsSignedIn);

            var (model, error) = await client.GetCADFileAsync(PlateModel, false);
            Assert.Equal("Plate assembly", model.Name);

            string downloaded = Path.Combine(_data, "downloaded.bin");
            await client.DownloadCADModelAsync(PlateModel, downloaded, null);
            Assert.Equal(File.ReadAllBytes(Path.Combine(_data, "models", PlateModel + ".bin")), File.ReadAllBytes(downloaded));

            SaveExperienceResponse saved = await client.ExportFactoryLayoutAsync(PlateModel, new byte[] { 1, 2, 3 }, false, "Line 1", Guid.Empty);
            Assert.True(string.IsNullOrEmpty(saved.error), saved.error);
            var (listed, _) = await client.GetCADFileAsync(PlateModel, false);
            // The upload appears in the next listing under the id the save returned.
            Assert.Contains(listed.Experiences, e => e.Name == "Line 1" && e.Id == new Guid(saved.files[0].id));
        }

        [Fact]
        public async Task LicenceRequestsAreRefused()
        {
            WebClientManager client = WebClientManager.Instance;
            // Connects first; only the licence answers are checked in this test.
            await client.CheckValidTVPAsync();

            LicenseResult licence = await client.RequestLicenseAsync("machine-1");
            Assert.Null(licence.license);
            Assert.True(licence.isLicenseError);
            LicenseResult feature = await client.CheckoutUserLicenseFeatureFileAsync("machine-1", "Visualization");
            Assert.Null(feature.license);
        }

        private static string RepoRoot()
        {
            string folder = AppContext.BaseDirectory;
            // Walks up from the build output until an ancestor holds the data folder. If none
            // does, GetDirectoryName returns null at the root and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(folder, "stubs", "WebService", "data")))
            {
                folder = Path.GetDirectoryName(folder);
            }
            return folder;
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // Each file keeps its relative path. File.Copy does not overwrite, which is fine
                // here because the target folder is new.
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }
    }
}
