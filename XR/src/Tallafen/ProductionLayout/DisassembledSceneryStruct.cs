/*
 * Serializable scenery record: name, instance id, and position and orientation held as strings.
 */
using System;

namespace Tallafen.ProductionLayout
{
    [Serializable]
    public struct DisassembledSceneryStruct
    {
        public string Name;
        public int InstanceID;
        public string Position;
        public string Orientation;
    }
}
