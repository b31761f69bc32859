/*
 * Tests the model load manager against files written into a temporary cache that each test gets to
 * itself. The constructor installs a quality manager holding one chosen level, then licensing, a
 * file cache registered with Managers, and the load manager. Dispose clears the load and assembly
 * managers and deletes the folder. CachedModel writes a model under its ID in the cache and dates
 * the file as listed. One test builds a model and checks its hierarchy, materials, centring and
 * scale; the other checks that a cancelled load and an empty file both return error results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;
using XR.CADLoad;
using XR.External;
using XR.General;
using XR.ModelLoad;

namespace Tests.ModelLoad
{
    public class LoadManagerTests : IDisposable
    {
        /// <summary>
        /// Replaces the inherited _qualityLevels with a single-element array, so the scene offers
        /// only the chosen level.
        /// </summary>
        private class SceneQualityManager : QualityManager
        {
            public void Use(QualityLevel level) => _qualityLevels = new[] { level };
        }

        /// <summary>
        /// A new GUID per instance; xUnit builds a new instance for each test, so no two tests
        /// share a folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "loadmanager-" + Guid.NewGuid());
        private readonly QualityLevel _quality;
        private readonly FileCacheManager _cache;

        /// <summary>The engine's part: the scene's quality settings, licensing and file cache, then the load manager.</summary>
        public LoadManagerTests()
        {
            Directory.CreateDirectory(_folder);
            _quality = Tests.XR.ViewerModel.Materials();
            SceneQualityManager quality = new GameObject("Quality").AddComponent<SceneQualityManager>();
            quality.Use(_quality);

            new GameObject("Licensing").AddComponent<LicensingManager>();
            _cache = new FileCacheManager(_folder);
            // A fresh server ID for each test; CachePath is read only after this call and is
            // created before the cache is registered.
            _cache.ChangeServerCache(Guid.NewGuid(), "test");
            Directory.CreateDirectory(_cache.CachePath);
            Managers.Add<FileCacheManager>(_cache);

            new GameObject("LoadManager").AddComponent<BaseLoadManager>();
        }

        public void Dispose()
        {
            // Both managers are cleared before the folder is deleted.
            BaseLoadManager.Instance.Clear();
            AssemblyManager.Instance.Clear();
            Directory.Delete(_folder, true);
        }

        /// <summary>A listed model whose file is already in the cache, dated as listed</summary>
        private CADFile CachedModel(ModelFileWriter writer)
        {
            var file = new CADFile(Guid.NewGuid(), "Sample", new DateTime(2026, 1, 5, 9, 0, 0, DateTimeKind.Utc), 0, null);
            string path = Path.Combine(_cache.CachePath, file.Id.ToString());
            writer.Write(path);
            // The write time is set to ModifiedDate so the cached file carries the same time as
            // the listing.
            File.SetLastWriteTimeUtc(path, file.ModifiedDate);
            return file;
        }

        [Fact]
        public async Task M2_BuildModel()
        {
            // with a model that has no objects (its HasModels flag unset)
            ModelFileWriter writer = ModelFileWriter.Sample();
            writer.Models.Add("Empty", new List<ModelFileWriter.MeshObject>());
            CADFile file = CachedModel(writer);

            LoadManagerResult result = await BaseLoadManager.Instance.ManageAsync(file, false);

            Assert.False(result.IsError, result.Error);
            Assert.True(BaseLoadManager.Instance.IsComplete);
            Transform root = result.CentredRoot;
            Assert.Same(result.ModelContainer, root.parent);
            Assert.Same(root.gameObject, AssemblyManager.Instance.Root);
            Assert.Equal("Root", root.name);
            Assert.Equal(new[] { "Plate_1", "Cloud_1" }, Enumerable.Range(0, root.childCount).Select(i => root.GetChild(i).name));

            // the plate's triangles with the textured material, the cloud's points with the point material
            Transform face = root.Find("Plate_1/MESH_Face");
            // two triangles, and their backs when the user's double-sided setting is on (its default)
            Assert.Equal(ApplicationManager.Instance.IsDoubleSided ? 4 : 2, face.GetComponent<MeshFilter>().sharedMesh.triangles.Length / 3);
            Material painted = face.GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Equal("Painted", painted.name);
            Assert.NotNull(painted.GetTexture("_MainTex"));
            Assert.True(face.gameObject.activeSelf);
            Transform points = root.Find("Cloud_1/MESH_Points");
            Assert.Equal(MeshTopology.Points, points.GetComponent<MeshFilter>().sharedMesh.GetTopology(0));
            Assert.Same(_quality.points, points.GetComponent<MeshRenderer>().sharedMaterial);

            // model from (0,0,0) to (1,1,0.5) m: centred on the container, units of 1 mm
            Assert.True(Vector3.Distance(new Vector3(-0.5f, -0.5f, -0.25f), root.localPosition) < 1e-5f, root.localPosition.ToString());
            Assert.Equal(0.001f, result.UnitScale);
            // The diameter is the box diagonal: sqrt(1² + 1² + 0.5²) = sqrt(2.25) = 1.5. It is
            // also written back to the file object.
            Assert.Equal(1.5f, result.Diameter, 3);
            Assert.Equal(1.5f, file.Diameter, 3);
            Assert.NotNull(root.GetComponent<MeshNodeViewModel>());
            Assert.Equal("0:", root.GetComponent<MeshNodeViewModel>().InstanceName);
        }

        [Fact]
        public async Task CancelledAndEmptyLoadsAreErrorResults()
        {
            // Not awaited yet, so CanCancel is read while the load is still running.
            Task<LoadManagerResult> load = BaseLoadManager.Instance.ManageAsync(CachedModel(ModelFileWriter.Sample()), true);
            Assert.True(BaseLoadManager.Instance.CanCancel);
            BaseLoadManager.Instance.CancelLoad();
            LoadManagerResult cancelled = await load;
            Assert.True(cancelled.IsError);
            Assert.Equal("Cancelled", cancelled.Error);

            string empty = Path.Combine(_folder, "empty.bin");
            File.WriteAllBytes(empty, new byte[0]);
            // Takes a folder and a file name; the error message embeds the full combined path.
            LoadManagerResult emptyResult = await BaseLoadManager.Instance.ManageUngroupAsync(_folder, "empty.bin");
            Assert.True(emptyResult.IsError);
            Assert.Equal($"The model file '{empty}' is empty", emptyResult.Error);
            // The manager's status flags show both error and complete after the failed load.
            Assert.True(BaseLoadManager.Instance.IsError);
            Assert.True(BaseLoadManager.Instance.IsComplete);
        }
    }
}
