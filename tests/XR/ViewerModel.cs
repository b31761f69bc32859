/*
 * Builds a viewer scene around a model file and loads that file. The private constructor makes a
 * unique temporary folder, registers scene objects for quality, licensing, the file cache and the
 * load manager, then writes the model into the cache under the CADFile's id. LoadAsync must do all
 * of that before ManageAsync runs. Dispose clears the load and assembly managers, unregisters the
 * cache and deletes the folder.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Tests.ModelLoad;
using UnityEngine;
using XR.CADLoad;
using XR.External;
using XR.General;

namespace Tests.XR
{
    /// <summary>
    /// A model to view, built as the viewer builds it: the scene's quality settings, licensing and file cache,
    /// then BaseLoadManager.ManageAsync on a model file in the cache.
    /// </summary>
    internal sealed class ViewerModel : IDisposable
    {
        private class SceneQualityManager : QualityManager
        {
            /// <summary>
            /// Replaces the inherited list of quality levels with only the given one.
            /// </summary>
            public void Use(QualityLevel level) => _qualityLevels = new[] { level };
        }

        /// <summary>
        /// A new GUID per instance keeps each model's cache folder apart from every other.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "viewer-" + Guid.NewGuid());
        private readonly FileCacheManager _cache;

        public CADFile File { get; }

        /// <summary>The scene's quality level: the materials models are drawn with.</summary>
        internal static QualityLevel Materials()
        {
            QualityLevel quality = ScriptableObject.CreateInstance<QualityLevel>();
            quality.opaque = new Material(Shader.Find("Standard")) { name = "opaque" };
            quality.transparent = new Material(Shader.Find("Standard")) { name = "transparent" };
            quality.points = new Material(Shader.Find("Standard")) { name = "points" };
            return quality;
        }

        private ViewerModel(ModelFileWriter writer)
        {
            Directory.CreateDirectory(_folder);
            QualityLevel quality = ViewerModel.Materials();
            new GameObject("Quality").AddComponent<SceneQualityManager>().Use(quality);
            new GameObject("Licensing").AddComponent<LicensingManager>();
            _cache = new FileCacheManager(_folder);
            _cache.ChangeServerCache(Guid.NewGuid(), "test");
            // Created after ChangeServerCache, so the folder exists before the writer puts the
            // model file in it.
            Directory.CreateDirectory(_cache.CachePath);
            Managers.Add<FileCacheManager>(_cache);
            new GameObject("LoadManager").AddComponent<BaseLoadManager>();

            File = new CADFile(Guid.NewGuid(), "Sample", new DateTime(2026, 1, 5, 9, 0, 0, DateTimeKind.Utc), 0, null);
            // The model file is named by the CADFile's id inside the cache path.
            string path = Path.Combine(_cache.CachePath, File.Id.ToString());
            writer.Write(path);
            // Sets the cached file's write time to File.ModifiedDate.
            System.IO.File.SetLastWriteTimeUtc(path, File.ModifiedDate);
        }

        /// <summary>Loads the model that the writer describes (the writer's sample by default).</summary>
        public static async Task<(ViewerModel Model, LoadManagerResult Result)> LoadAsync(ModelFileWriter writer = null)
        {
            var model = new ViewerModel(writer ?? ModelFileWriter.Sample());
            LoadManagerResult result = await BaseLoadManager.Instance.ManageAsync(model.File, false);
            if (result.IsError)
            {
                // On a failed load the scene and folder are cleaned up here, because the caller
                // never receives the model to dispose.
                model.Dispose();
                throw new InvalidOperationException(result.Error);
            }
            return (model, result);
        }

        public void Dispose()
        {
            BaseLoadManager.Instance?.Clear();
            AssemblyManager.Instance.Clear();
            Managers.Remove<FileCacheManager>(_cache);
            // An IOException is swallowed, so a folder that can't be deleted doesn't fail cleanup.
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }
    }
}
