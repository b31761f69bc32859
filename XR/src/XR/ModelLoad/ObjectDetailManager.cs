using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace XR.ModelLoad
{
    /// <summary>
    /// Reads the geometry section of a model file, after the assembly: the models by object name,
    /// then the materials by name.
    /// </summary>
    internal class ObjectDetailManager : IObjectDetailManager
    {
        [Flags]
        private enum DetailProps
        {
            None = 0,
            HasModels = 1,
            HasMaterials = 2,
        }

        private readonly Dictionary<string, ModelData> _models;
        private readonly Dictionary<string, MaterialDefinition> _materials;
        private readonly int _totalMeshes;

        /// <summary>Read models and materials from the file</summary>
        /// <param name="reader">Reader positioned after the assembly definition</param>
        /// <param name="version">File version; before 3 there is no flags field</param>
        /// <param name="isDoubleSided">Give faces a back side</param>
        /// <param name="units">Scale from file units to metres</param>
        /// <param name="cancelToken">Checked between models; a cancel stops reading</param>
        public ObjectDetailManager(BinaryReader reader, byte version, bool isDoubleSided, float units, CancellationToken cancelToken)
        {
            DetailProps props = DetailProps.HasModels | DetailProps.HasMaterials;
            if (version >= 3)
            {
                props = (DetailProps)reader.ReadUInt32();
            }

            _models = new Dictionary<string, ModelData>();
            _materials = new Dictionary<string, MaterialDefinition>();
            if (props.HasFlag(DetailProps.HasModels))
            {
                int count = reader.ReadInt32();
                for (int i = 0; i < count; ++i)
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        return;
                    }

                    string name = reader.ReadText();
                    ModelData model = new ModelData(reader, version, isDoubleSided, units);
                    _models.Add(name, model);
                    _totalMeshes += model.Objects == null ? 0 : model.ObjectCount;
                }
            }

            if (props.HasFlag(DetailProps.HasMaterials))
            {
                int count = reader.ReadInt32();
                for (int i = 0; i < count; ++i)
                {
                    _materials.Add(reader.ReadText(), new MaterialDefinition(reader, version));
                }
            }
        }

        public int TotalModels => _models.Count;
        public int TotalMeshes => _totalMeshes;
        public int TotalMaterials => _materials.Count;
        public IEnumerable<string> ModelNames => _models.Keys;
        public IEnumerable<string> MaterialNames => _materials.Keys;

        public bool HasModel(string name)
        {
            return name != null && _models.ContainsKey(name);
        }

        public ModelData GetModel(string name)
        {
            return _models.TryGetValue(name, out ModelData value) ? value : null;
        }

        public MaterialDefinition MaterialDefinition(string name)
        {
            return _materials.TryGetValue(name, out MaterialDefinition value) ? value : null;
        }

        public void Clear()
        {
            _models.Clear();
            _materials.Clear();
        }
    }
}
