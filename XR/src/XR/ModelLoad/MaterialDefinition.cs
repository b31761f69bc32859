/*
 * Parses one material record from the binary model stream and exposes its colours, shininess and
 * embedded texture files. A leading flag byte says which fields follow, and they are read in a
 * fixed order: diffuse, alpha, specular, emission, ambient, shininess and then, from version 2,
 * map files. A field whose flag is clear takes no bytes. ModelBuilder reads the resulting values
 * and map bytes when it sets up Unity materials.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace XR.ModelLoad
{
    internal class MaterialDefinition
    {
        /// <summary>
        /// One embedded texture file: its type key, its file name and its full contents.
        /// </summary>
        private class MapFile
        {
            public readonly string Type;
            public readonly string Filename;
            public readonly byte[] Bytes;

            public MapFile(string type, string filename, byte[] bytes)
            {
                Type = type;
                Filename = filename;
                Bytes = bytes;
            }
        }

        [Flags]
        enum Properties
        {
            None = 0,
            HasDiffuse = 1,
            HasAlpha = 2,
            HasSpecular = 4,
            HasEmission = 8,
            HasAmbient = 16,
            HasShininess = 32,
            HasMapFiles = 64
        }

        /// <summary>
        /// The flag byte as read. The Has properties test it, and map files also depend on the
        /// version and on whether the list was read.
        /// </summary>
        private readonly Properties _properties;
        private readonly Color _colour;
        private readonly Color _ambient;
        private readonly Color _emissive;
        private readonly Color _specular;
        private readonly float _shininess = 0f;
        private readonly List<MapFile> _mapFiles = null;
        private bool _alphaTextureMapPresent = false;
        private bool _emissionTextureMapPresent = false;

        /*----------------------------------------------------------------------------*/
        public MaterialDefinition(BinaryReader reader, byte version)
        {
            _properties = (Properties)reader.ReadByte();

            if ((_properties & Properties.HasDiffuse) == Properties.HasDiffuse)
            {
                _colour = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }
            else
            {
                // Without a diffuse colour the material is white with alpha 1, which the alpha
                // field below can still lower.
                _colour = Color.white;
            }

            if ((_properties & Properties.HasAlpha) == Properties.HasAlpha)
            {
                _colour.a = reader.ReadSingle();
                // refuse window opacity - let profile control this
                if (_colour.a < 0.1f)
                {
                    _colour.a = 0.1f;
                }
            }

            if ((_properties & Properties.HasSpecular) == Properties.HasSpecular)
            {
                // Three floats are followed by an Int16 scale in thousandths. Unity's Color times
                // float scales all four channels, so RGB (1, 0.5, 0) with 500 gives (0.5, 0.25, 0)
                // and alpha 0.5.
                _specular = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()) * (reader.ReadInt16() / 1000f);
            }

            if ((_properties & Properties.HasEmission) == Properties.HasEmission)
            {
                _emissive = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }

            if ((_properties & Properties.HasAmbient) == Properties.HasAmbient)
            {
                _ambient = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }

            if ((_properties & Properties.HasShininess) == Properties.HasShininess)
            {
                _shininess = reader.ReadSingle();
            }

            // Before version 2 no map files are read even if the flag is set, so _mapFiles stays
            // null and HasMapFiles is false.
            if (version >= 2 && (_properties & Properties.HasMapFiles) == Properties.HasMapFiles)
            {
                // There are at most 255 map files. Each is stored as a type text, a file name
                // text, an Int64 byte length and that many bytes.
                byte mapFileCount = reader.ReadByte();
                _mapFiles = new List<MapFile>(mapFileCount);

                for (int i = 0; i < mapFileCount; i++)
                {
                    string fileType = reader.ReadText();
                    string fileName = reader.ReadText();
                    long fileLength = reader.ReadInt64();
                    byte[] fileBytes = ReadMapFileBytes(reader, fileLength);

                    MapFile mapFile = new MapFile(fileType, fileName, fileBytes);

                    if (fileType == ModelBuilder.TEX_TYPE_KEY_ALPHA)
                    {
                        _alphaTextureMapPresent = true;
                    }

                    // An emission map replaces any emissive colour read above with white and makes
                    // HasEmissive true even without the emission flag; an alpha map likewise makes
                    // HasAlpha true.
                    if (fileType == ModelBuilder.TEX_TYPE_KEY_EMISSION)
                    {
                        _emissionTextureMapPresent = true;
                        _emissive = Color.white;
                    }

                    _mapFiles.Add(mapFile);
                }
            }
        }

        /// <summary>
        /// Copies exactly length bytes in 80 KB chunks, so 200000 bytes arrive as 81920, 81920 and
        /// 36160. A negative length is rejected. A length beyond the remaining data is rejected up
        /// front when the stream can seek, and a stream that ends early raises EndOfStreamException
        /// from the loop.
        /// </summary>
        private static byte[] ReadMapFileBytes(BinaryReader reader, long length)
        {
            if (length < 0)
            {
                throw new InvalidDataException($"Invalid map file length {length}");
            }

            Stream stream = reader.BaseStream;
            if (stream.CanSeek && length > stream.Length - stream.Position)
            {
                throw new EndOfStreamException($"Map file length {length} exceeds remaining data");
            }

            using (MemoryStream buffer = new MemoryStream())
            {
                byte[] chunk = new byte[81920];
                long remaining = length;
                while (remaining > 0)
                {
                    int read = reader.Read(chunk, 0, (int)Math.Min(chunk.Length, remaining));
                    if (read <= 0)
                    {
                        throw new EndOfStreamException();
                    }
                    buffer.Write(chunk, 0, read);
                    remaining -= read;
                }
                return buffer.ToArray();
            }
        }

        public Color Ambient => _ambient;
        public Color Diffuse => _colour;
        public Color Emissive => _emissive;
        public Color Specular => _specular;
        public float Shininess => _shininess;

        public bool HasAlpha => _alphaTextureMapPresent || (_properties & Properties.HasAlpha) == Properties.HasAlpha;
        public bool HasAmbient => (_properties & Properties.HasAmbient) == Properties.HasAmbient;
        public bool HasEmissive => _emissionTextureMapPresent || (_properties & Properties.HasEmission) == Properties.HasEmission;
        public bool HasSpecular => (_properties & Properties.HasSpecular) == Properties.HasSpecular;
        public bool HasShininess => (_properties & Properties.HasShininess) == Properties.HasShininess;
        public bool HasMapFiles => _mapFiles != null && (_properties & Properties.HasMapFiles) == Properties.HasMapFiles;

        public bool HasMapFileType(string type)
        {
            if (!HasMapFiles)
            {
                return false;
            }
            return _mapFiles.Where(a => a.Type == type).Any();
        }

        /// <summary>
        /// Returns the first map of the given type, or null when none matches. _mapFiles must be
        /// non-null, so check HasMapFileType first.
        /// </summary>
        public string GetMapFileTypeName(string type)
        {
            return _mapFiles.Where(a => a.Type == type).Select(a => a.Filename).FirstOrDefault();
        }

        public Byte[] GetMapFileTypeBytes(string type)
        {
            return _mapFiles.Where(a => a.Type == type).Select(a => a.Bytes).FirstOrDefault();
        }
    }
}
