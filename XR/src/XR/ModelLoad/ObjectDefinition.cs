using System;
using System.Collections.Generic;
using System.IO;

namespace XR.ModelLoad
{
    /// <summary>
    /// An object of the assembly: the names of the instances placed under it.
    /// </summary>
    internal class ObjectDefinition
    {
        [Flags]
        private enum ObjectDefProps
        {
            None = 0,
            HasChildren = 1,
        }

        private readonly List<string> _children;

        /// <summary>Read the object's child instance names</summary>
        /// <param name="reader">Reader positioned at the object record</param>
        /// <param name="version">File version; before 3 there is no flags field</param>
        public ObjectDefinition(BinaryReader reader, byte version)
        {
            ObjectDefProps props = ObjectDefProps.HasChildren;
            if (version >= 3)
            {
                props = (ObjectDefProps)reader.ReadUInt32();
            }

            if (props.HasFlag(ObjectDefProps.HasChildren))
            {
                int count = reader.ReadInt32();
                _children = new List<string>(count);
                for (int i = 0; i < count; ++i)
                {
                    _children.Add(reader.ReadText());
                }
            }
            else
            {
                _children = new List<string>(0);
            }
        }

        /// <summary>Whether any instance is placed under this object</summary>
        public bool HasChildren => _children.Count > 0;

        /// <summary>Names of the child instances, in file order</summary>
        public IList<string> Children => _children;
    }
}
