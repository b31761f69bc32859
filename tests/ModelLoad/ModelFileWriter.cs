/*
 * Produces binary model files for the loader tests. A writer is filled through its public lists
 * and dictionaries (or by Sample), then Write streams a version byte, the assembly section (root
 * name, units, instances, parent-to-children lists) and the models-and-materials section through
 * one BinaryWriter. WriteMesh and Text encode the nested records, and each optional value is
 * announced by a bit in a flag byte written before it. Png, Chunk, Crc32 and BigEndian build a
 * tiny PNG in memory so a material can carry real texture bytes. The version argument decides
 * which markers, flags and map data appear, so one set of data can be written in older layouts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Tests.ModelLoad
{
    /// <summary>
    /// Test helper: writes model files in the layout that XR/src/XR/ModelLoad reads (see the model-load
    /// README section). Also used once to generate the web-service stand-in's sample models.
    /// </summary>
    public sealed class ModelFileWriter
    {
        /// <summary>
        /// One placement of a model; ObjectName names the entry it places, which in Sample is a key
        /// of Models. Position is written only when not null, and Scale only when it differs from
        /// 1.
        /// </summary>
        public sealed class Instance
        {
            public string Name;
            public string ObjectName;
            public float[] Position;
            public float Scale = 1f;
        }

        /// <summary>
        /// A mesh record. Vertices holds three floats per vertex and is required, while Uvs,
        /// Colours and Triangles are optional and written only when not null. Material defaults to
        /// empty so that Text never receives null for it.
        /// </summary>
        public sealed class MeshObject
        {
            public string Name;
            public string Material = string.Empty;
            public float[] Vertices;
            public float[] Uvs;
            public byte[] Colours;
            public int[] Triangles;
        }

        public sealed class MaterialDef
        {
            public string Name;
            public float[] Diffuse;
            public float? Alpha;
            /// <summary>
            /// Each map pairs a type and a file name with the raw file bytes, which are written
            /// length-prefixed.
            /// </summary>
            public List<(string Type, string FileName, byte[] Bytes)> Maps = new List<(string, string, byte[])>();
        }

        public string RootName = "Root";
        /// <summary>
        /// Defaults to 1000, but Sample sets 1, which the tests read as millimetres.
        /// </summary>
        public float Units = 1000f;
        public readonly List<Instance> Instances = new List<Instance>();
        /// <summary>
        /// Maps a parent name to the names of its child instances; each key is written together
        /// with its child list.
        /// </summary>
        public readonly Dictionary<string, List<string>> Objects = new Dictionary<string, List<string>>();
        public readonly Dictionary<string, List<MeshObject>> Models = new Dictionary<string, List<MeshObject>>();
        public readonly List<MaterialDef> Materials = new List<MaterialDef>();

        /// <summary>
        /// Root object with two instances: one of a textured triangle model (a unit square),
        /// one of a point model (three coloured points), units in millimetres.
        /// </summary>
        public static ModelFileWriter Sample(string rootName = "Root")
        {
            var writer = new ModelFileWriter { RootName = rootName, Units = 1f };
            writer.Instances.Add(new Instance { Name = "Plate_1", ObjectName = "Plate", Position = new[] { 0f, 0f, 0f } });
            writer.Instances.Add(new Instance { Name = "Cloud_1", ObjectName = "Cloud", Position = new[] { 1000f, 0f, 0f } });
            // The root's children are the two instance names, which is how the instances hang from
            // the root.
            writer.Objects.Add(rootName, new List<string> { "Plate_1", "Cloud_1" });
            writer.Models.Add("Plate", new List<MeshObject>
            {
                new MeshObject
                {
                    // A 1000 by 1000 square built from four corners and two triangles (0,2,1 and
                    // 0,3,2); the UVs map the corners onto the unit square.
                    Name = "Face", Material = "Painted",
                    Vertices = new[] { 0f, 0f, 0f, 1000f, 0f, 0f, 1000f, 1000f, 0f, 0f, 1000f, 0f },
                    Uvs = new[] { 0f, 0f, 1f, 0f, 1f, 1f, 0f, 1f },
                    Triangles = new[] { 0, 2, 1, 0, 3, 2 }
                }
            });
            writer.Models.Add("Cloud", new List<MeshObject>
            {
                new MeshObject
                {
                    // No triangles, so this is a point model. Colours holds four bytes per point,
                    // which is 12 bytes for the three vertices.
                    Name = "Points",
                    Vertices = new[] { 0f, 0f, 0f, 0f, 500f, 0f, 0f, 0f, 500f },
                    Colours = new byte[] { 255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255 }
                }
            });
            var painted = new MaterialDef { Name = "Painted", Diffuse = new[] { 0.8f, 0.2f, 0.2f } };
            // A 2 by 2 checker PNG gives the Texture map real image bytes.
            painted.Maps.Add(("Texture", "painted.png", Png(2, 2)));
            writer.Materials.Add(painted);
            return writer;
        }

        public void Write(string path, byte version = 3)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                // Written first as one byte. The later checks add markers only from version 3 and
                // map data only from version 2, so a value above 3 writes the version 3 layout
                // under a higher version byte.
                writer.Write(version);

                // assembly
                if (version >= 3) writer.Write(3u);
                Text(writer, RootName);
                writer.Write(Units);
                writer.Write(Instances.Count);
                foreach (Instance instance in Instances)
                {
                    Text(writer, instance.Name);
                    Text(writer, instance.ObjectName);
                    // Bit 1 flags a position and bit 2 a scale other than 1, and the values follow
                    // in that order. No array length is written, so every float in Position is
                    // emitted as is.
                    byte props = (byte)((instance.Position != null ? 1 : 0) | (instance.Scale != 1f ? 2 : 0));
                    writer.Write(props);
                    if (instance.Position != null) foreach (float f in instance.Position) writer.Write(f);
                    if (instance.Scale != 1f) writer.Write(instance.Scale);
                }
                writer.Write(Objects.Count);
                foreach (var item in Objects)
                {
                    Text(writer, item.Key);
                    // From version 3 on, each object entry gets a uint 1 before its child count.
                    if (version >= 3) writer.Write(1u);
                    writer.Write(item.Value.Count);
                    foreach (string child in item.Value) Text(writer, child);
                }

                // models and materials
                if (version >= 3) writer.Write(3u);
                writer.Write(Models.Count);
                foreach (var model in Models)
                {
                    Text(writer, model.Key);
                    // a model without objects leaves its HasModels flag unset, and its count out
                    if (version >= 3) writer.Write(model.Value.Count > 0 ? 1u : 0u);
                    // Example: an empty model at version 3 writes only its name and a 0 flag,
                    // while at version 2 it writes its name and a count of 0.
                    if (version < 3 || model.Value.Count > 0) writer.Write(model.Value.Count);
                    foreach (MeshObject mesh in model.Value) WriteMesh(writer, mesh);
                }
                writer.Write(Materials.Count);
                foreach (MaterialDef material in Materials)
                {
                    Text(writer, material.Name);
                    // Bit 1 marks a diffuse colour, bit 2 an alpha and bit 64 maps. The maps bit
                    // depends only on the list, so a version 1 file can have it set while no map
                    // data follows.
                    byte props = (byte)((material.Diffuse != null ? 1 : 0) | (material.Alpha != null ? 2 : 0) | (material.Maps.Count > 0 ? 64 : 0));
                    writer.Write(props);
                    if (material.Diffuse != null) foreach (float f in material.Diffuse) writer.Write(f);
                    if (material.Alpha != null) writer.Write(material.Alpha.Value);
                    if (material.Maps.Count > 0 && version >= 2)
                    {
                        // The count is cast to a byte, so more than 255 maps would wrap and no
                        // longer match the number of entries written.
                        writer.Write((byte)material.Maps.Count);
                        foreach (var map in material.Maps)
                        {
                            Text(writer, map.Type);
                            Text(writer, map.FileName);
                            // The byte length goes out as a long ahead of the raw bytes.
                            writer.Write((long)map.Bytes.Length);
                            writer.Write(map.Bytes);
                        }
                    }
                }
            }
        }

        private static void WriteMesh(BinaryWriter writer, MeshObject mesh)
        {
            Text(writer, mesh.Name);
            Text(writer, mesh.Material);
            // Bit 2 marks UVs, bit 4 triangles and bit 8 colours. The data below follows in the
            // order vertices, UVs, colours, triangles, which is not bit order.
            byte props = (byte)((mesh.Uvs != null ? 2 : 0) | (mesh.Triangles != null ? 4 : 0) | (mesh.Colours != null ? 8 : 0));
            writer.Write(props);
            // This is the vertex count, not the float count: the Plate's 12 floats give 4.
            // Vertices must not be null.
            writer.Write(mesh.Vertices.Length / 3);
            foreach (float f in mesh.Vertices) writer.Write(f);
            if (mesh.Uvs != null) foreach (float f in mesh.Uvs) writer.Write(f);
            // Colours go out as raw bytes with no count of their own.
            if (mesh.Colours != null) writer.Write(mesh.Colours);
            if (mesh.Triangles != null)
            {
                // This is the number of indices, not of triangles: 6 for the Plate's two
                // triangles.
                writer.Write(mesh.Triangles.Length);
                foreach (int i in mesh.Triangles) writer.Write(i);
            }
        }

        /// <summary>Length-prefixed UTF-8, each byte XORed with 137 (the format's own encoding)</summary>
        private static void Text(BinaryWriter writer, string text)
        {
            // The prefix is the UTF-8 byte count, which can exceed the character count for
            // non-ASCII text; null text fails in GetBytes.
            byte[] data = Encoding.UTF8.GetBytes(text);
            for (int i = 0; i < data.Length; i++) data[i] ^= 137;
            writer.Write(data.Length);
            writer.Write(data);
        }

        /// <summary>A small opaque RGBA PNG with a checker pattern</summary>
        public static byte[] Png(int width, int height)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < height; y++)
            {
                // Each scanline starts with filter type 0 (none), followed by four RGBA bytes per
                // pixel, so a 2 by 2 image gives 18 raw bytes.
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    // An even x+y gives 255 and an odd one gives 64, so pixel (0,0) is light and
                    // pixel (1,0) is dark.
                    byte v = (byte)(((x + y) & 1) == 0 ? 255 : 64);
                    raw.Write(new byte[] { v, v, v, 255 }, 0, 4);
                }
            }
            var packed = new MemoryStream();
            // leaveOpen true keeps packed usable after the using block disposes the zlib stream,
            // which flushes the compressed data into it.
            using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true)) raw.WriteTo(zlib);

            var png = new MemoryStream();
            // The eight-byte PNG file signature.
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new byte[13];
            BigEndian(header, 0, width);
            BigEndian(header, 4, height);
            // Bit depth 8 and colour type 6 (RGBA). Bytes 10 to 12 stay zero, which means default
            // compression, default filtering and no interlace.
            header[8] = 8;
            header[9] = 6;
            Chunk(png, "IHDR", header);
            // All scanlines go into one IDAT chunk, and the empty IEND chunk closes the file.
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            var length = new byte[4];
            // The length counts only the data, not the type or the CRC.
            BigEndian(length, 0, data.Length);
            png.Write(length, 0, 4);
            byte[] typeAndData = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type).CopyTo(typeAndData, 0);
            data.CopyTo(typeAndData, 4);
            png.Write(typeAndData, 0, typeAndData.Length);
            var crc = new byte[4];
            // The CRC covers the type and the data; casting the uint to int keeps all 32 bits for
            // BigEndian.
            BigEndian(crc, 0, (int)Crc32(typeAndData));
            png.Write(crc, 0, 4);
        }

        private static uint Crc32(byte[] data)
        {
            // This is the reflected CRC-32 that PNG uses: start from all ones, shift bit by bit
            // with polynomial 0xEDB88320, and invert at the end.
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }

        private static void BigEndian(byte[] buffer, int offset, int value)
        {
            // Most significant byte first, as PNG stores its integers.
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }
    }
}
