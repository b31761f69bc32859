/*
 * Reads one model's objects from the binary stream. Version 3 and later start with a flag word,
 * and earlier versions assume HasModels. When HasModels is set, an Int32 count follows, then that
 * many ModelObject records, each parsed with the same version, sidedness and units.
 */
using System;
using System.IO;

namespace XR.ModelLoad
{
    internal class ModelData
    {
        private readonly ModelObject[] _modelObjects;

        /*----------------------------------------------------------------------------*/
        public ModelData(BinaryReader reader, byte version, bool isDoubleSided, float units)
        {
            ModelDataProps properties = ModelDataPropsHelpers.AllBinaryV1Flags;
            if (version >= 3)
            {
                properties = (ModelDataProps)reader.ReadUInt32();
            }

            // Without HasModels the array stays empty.
            _modelObjects = new ModelObject[0];
            if (properties.HasFlag(ModelDataProps.HasModels))
            {
                int numModels = reader.ReadInt32();
                _modelObjects = new ModelObject[numModels];
                for (int i = 0; i < numModels; i++)
                {
                    _modelObjects[i] = new ModelObject(reader, version, isDoubleSided, units);
                }
            }
        }

        public int ObjectCount => _modelObjects.Length;
        public ModelObject[] Objects => _modelObjects;

        [Flags]
        private enum ModelDataProps
        {
            None = 0x0,
            HasModels = 0x1,
        }
        private static class ModelDataPropsHelpers
        {
            /// <summary>
            /// Every format version so far defaults to HasModels alone, so files before version 3
            /// are read as if the flag were set.
            /// </summary>
            static public ModelDataProps AllBinaryV1Flags = ModelDataProps.HasModels;
            static public ModelDataProps AllBinaryV2Flags = AllBinaryV1Flags;
            static public ModelDataProps AllBinaryV3Flags = AllBinaryV2Flags;
        };
    }
}
