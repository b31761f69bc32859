/*
 * Round-trips files from ModelFileWriter through LoadModelFile and checks the loaded assembly,
 * meshes and materials, as well as the loader's failure messages. Each test instance gets its own
 * temporary folder, created in the constructor and deleted with its contents in Dispose, so files
 * from Write never outlive the test. Load wraps the loader with a no-op progress callback.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;
using XR.ModelLoad;

namespace Tests.ModelLoad
{
    public class ModelLoadTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "modelload-" + Guid.NewGuid());

        public ModelLoadTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private string Write(ModelFileWriter writer, byte version = 3)
        {
            // A fresh GUID name on each call lets one test write several files side by side.
            string path = Path.Combine(_folder, Guid.NewGuid() + ".bin");
            writer.Write(path, version);
            return path;
        }

        private static Task<LoadModelFileResult> Load(string path, bool isDoubleSided = false, CancellationToken cancelToken = default)
        {
            return new LoadModelFile(path).LoadModelAsync(isDoubleSided, cancelToken, (s, p) => { });
        }

        [Fact]
        public async Task M1_ReadModelFile()
        {
            LoadModelFileResult result = await Load(Write(ModelFileWriter.Sample()));

            IAssemblyDefinitionInternal assembly = result.Assembly;
            Assert.Equal("Root", assembly.RootName);
            Assert.Equal(3, assembly.InstanceCount);
            Assert.Equal(new[] { "Plate_1", "Cloud_1" }, assembly.GetInstances("Root"));
            Assert.Equal("Cloud", assembly.GetInstanceName("Cloud_1"));
            // units 1 (millimetres): 1000 in the file is 1 m
            Assert.Equal(new Vector3(1f, 0f, 0f), assembly.GetInstance("Cloud_1").Position);

            ModelObject face = result.Details.GetModel("Plate").Objects.Single();
            Assert.True(face.HasFaces);
            Assert.Equal(new[] { 0, 2, 1, 0, 3, 2 }, face.FaceArray);
            Assert.Equal(new Vector3(1f, 1f, 0f), face.VertexArray[2]);
            // The winding 0,2,1 of the first triangle gives a normal along negative z.
            Assert.Equal(new Vector3(0f, 0f, -1f), face.NormalsArray[0]);
            Assert.Equal("Painted", face.Material);

            ModelObject points = result.Details.GetModel("Cloud").Objects.Single();
            Assert.False(points.HasFaces);
            Assert.Equal(3, points.VertexCount);
            Assert.Equal(new Color32(0, 255, 0, 255), points.VertexColourArray[1]);

            MaterialDefinition material = result.Details.MaterialDefinition("Painted");
            Assert.True(material.HasMapFileType("Texture"));
            Assert.Equal("painted.png", material.GetMapFileTypeName("Texture"));
            Assert.Equal(2, result.Details.TotalMeshes);
        }

        [Fact]
        public async Task M1_FailuresAsLoadModelFileSays()
        {
            string empty = Path.Combine(_folder, "empty.bin");
            File.WriteAllBytes(empty, new byte[0]);
            // xUnit's ThrowsAsync checks the exact type, so these failures must be plain
            // Exception, unlike the ArgumentException the constructor throws below.
            Exception emptyError = await Assert.ThrowsAsync<Exception>(() => Load(empty));
            Assert.Equal($"The model file '{empty}' is empty", emptyError.Message);

            // Version 4 is written in the version 3 layout, so only the version byte differs from
            // a file that loads.
            string newer = Write(ModelFileWriter.Sample(), 4);
            Exception newerError = await Assert.ThrowsAsync<Exception>(() => Load(newer));
            Assert.Equal($"{newer} could not be processed", newerError.Message);

            // The token is already cancelled when loading starts.
            Exception cancelled = await Assert.ThrowsAsync<Exception>(() => Load(Write(ModelFileWriter.Sample()), false, new CancellationToken(true)));
            Assert.Equal("Cancelled", cancelled.Message);

            // A missing path fails in the constructor, before any load begins.
            Assert.Throws<ArgumentException>(() => new LoadModelFile(Path.Combine(_folder, "missing.bin")));
        }

        [Fact]
        public async Task DoubleSidedAddsReversedFacesOnFlippedCopies()
        {
            ModelObject face = (await Load(Write(ModelFileWriter.Sample()), true)).Details.GetModel("Plate").Objects.Single();

            // Double-sided loading keeps the 4 vertices and adds 4 flipped copies. Each triangle
            // is reversed and shifted by 4, so 0,2,1 becomes 4,5,6 and 0,3,2 becomes 4,6,7.
            Assert.Equal(8, face.VertexCount);
            Assert.Equal(new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7 }, face.FaceArray);
            // The copies face the other way, so their normal is positive z.
            Assert.Equal(new Vector3(0f, 0f, 1f), face.NormalsArray[4]);
        }

        [Fact]
        public async Task Version1FileHasNoFlagsAndNoMaps()
        {
            LoadModelFileResult result = await Load(Write(ModelFileWriter.Sample(), 1));

            Assert.Equal(3, result.Assembly.InstanceCount);
            // Version 1 leaves out the map data even though the material's map flag is still
            // written.
            Assert.False(result.Details.MaterialDefinition("Painted").HasMapFileType("Texture"));
        }
    }
}
