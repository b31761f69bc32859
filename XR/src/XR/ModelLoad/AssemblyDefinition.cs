using System.Collections.Generic;
using System.IO;

namespace XR.ModelLoad
{
    /// <summary>Container class to define assembly - no unity dependencies</summary>
    internal class AssemblyDefinition : IAssemblyDefinitionInternal, IAssemblyDefinition
    {
        // constants

        [System.Flags]
        private enum AssemblyDefProps
        {
            /// <summary>
            /// Bit flags saying which sections follow in the stream. Only files of version 3 or
            /// later store them; a cleared bit means that section's count and entries are absent.
            /// </summary>
            None = 0,
            HasInstances = 1,
            HasObjects = 2,
        }

        // private members

        private static class AssemblyDefPropsHelpers
        {
            public static AssemblyDefProps AllBinaryV1Flags =
                AssemblyDefProps.HasInstances | AssemblyDefProps.HasObjects;

            /// <summary>
            /// Each later version takes the previous set unchanged, so all three defaults hold both
            /// instances and objects.
            /// </summary>
            public static AssemblyDefProps AllBinaryV2Flags = AllBinaryV1Flags;

            public static AssemblyDefProps AllBinaryV3Flags = AllBinaryV2Flags;
        }

        private readonly string _rootName;
        private readonly float _units;
        private readonly Dictionary<string, InstanceDefinition> _instances;
        private readonly Dictionary<string, ObjectDefinition> _objects;

        /// <summary>Construct and populate from file source</summary>
        /// <param name="reader">Reader with loaded assembly definition</param>
        /// <param name="version">File version</param>
        public AssemblyDefinition(BinaryReader reader, byte version)
        {
            // Files before version 3 have no flags word, so both sections are assumed present. The
            // read order must match the file: flags (version 3+), root name, units, instances,
            // objects.
            AssemblyDefProps assemblyDefProps = AssemblyDefPropsHelpers.AllBinaryV1Flags;
            if (version >= 3)
            {
                assemblyDefProps = (AssemblyDefProps)reader.ReadUInt32();
            }
            
            _rootName = reader.ReadText();
            _units = reader.ReadSingle();

            int count = 0;
            if (assemblyDefProps.HasFlag(AssemblyDefProps.HasInstances))
            {
                count = reader.ReadInt32();
                _instances = new Dictionary<string, InstanceDefinition>();
                for (int i = 0; i < count; ++i)
                {
                    // A duplicate instance name makes Add throw and aborts the load. A zero or
                    // negative count reads no entries. Instances get metres per model unit: units
                    // of 25.4 pass 0.0254.
                    _instances.Add(reader.ReadText(), new InstanceDefinition(reader, _units / 1000f));
                }
            }
            else
            {
                // Left empty rather than null so lookups and Clear work when the section is
                // absent.
                _instances = new Dictionary<string, InstanceDefinition>(0);
            }
            
            if (assemblyDefProps.HasFlag(AssemblyDefProps.HasObjects))
            {
                count = reader.ReadInt32();
                _objects = new Dictionary<string, ObjectDefinition>();
                for (int i = 0; i < count; ++i)
                {
                    // Objects are given the file version rather than the unit scale. A duplicate
                    // name also throws here.
                    _objects.Add(reader.ReadText(), new ObjectDefinition(reader, version));
                }
            }
            else
            {
                _objects = new Dictionary<string, ObjectDefinition>(0);
            }
        }

        /// <summary>Public accessor to root name of assembly</summary>
        public string RootName => _rootName;

        /// <summary>Public accessor to instance count of assembly</summary>
        public int InstanceCount => GetInstanceCount(_rootName) + 1;

        /// <summary>Public accessor to model units (in millimeters)</summary>
        public float Units => _units;

        /// <summary>Determine whether instance or node has further child instances</summary>
        /// <param name="name">Name of object to search for</param>
        /// <returns>Boolean indicating whether name has children</returns>
        public bool HasChildren(string name)
        {
            // An unknown name counts as having no children and does not throw.
            if (!_objects.TryGetValue(name, out ObjectDefinition value))
            {
                return false;
            }
            return value.HasChildren;
        }

        /// <summary>Look up instance from name</summary>
        /// <param name="name">Name of instance to look up</param>
        /// <returns>Instance definition if found, null otherwise</returns>
        public InstanceDefinition GetInstance(string name)
        {
            if (!_instances.TryGetValue(name, out InstanceDefinition value))
            {
                return null;
            }
            return value;
        }

        /// <summary>Look up child instance names from parent object name</summary>
        /// <param name="name">Name of instance to look up children for</param>
        /// <returns>Array of child instance names if found, null otherwise</returns>
        public IEnumerable<string> GetInstances(string name)
        {
            // Returns null, not an empty sequence, for an unknown object, so callers must check.
            if (!_objects.TryGetValue(name, out ObjectDefinition value))
            {
                return null;
            }
            return value.Children;
        }

        /// <summary>Gets original object name for named instance</summary>
        /// <param name="instanceName">Name of instance to search for</param>
        /// <returns>Object name, null if no instance found</returns>
        public string GetInstanceName(string instanceName)
        {
            InstanceDefinition instance = GetInstance(instanceName);
            return instance?.ObjectName;
        }

        /// <summary>Clear object to allow to be reused</summary>
        public void Clear()
        {
            // Only the tables are emptied; RootName and Units keep their values.
            _instances.Clear();
            _objects.Clear();
        }

        /// <summary>Search for number of child instances for named object</summary>
        /// <param name="objectName">Name of object to search for children</param>
        /// <returns>Number of child instances</returns>
        private int GetInstanceCount(string objectName)
        {
            // A fresh path per top-level count, so a throw part-way leaves no stale entries for
            // the next call.
            return GetInstanceCount(objectName, new HashSet<string>());
        }

        /// <summary>Search for number of child instances, tracking objects on current path</summary>
        /// <param name="objectName">Name of object to search for children</param>
        /// <param name="path">Objects currently being counted above this one</param>
        /// <returns>Number of child instances</returns>
        private int GetInstanceCount(string objectName, HashSet<string> path)
        {
            // does this object have instances defined?
            if (!_objects.TryGetValue(objectName, out ObjectDefinition value))
            {
                // A name that is not an object is a leaf and adds nothing.
                return 0;
            }

            // The path holds only objects on the current recursion chain. Re-entering one means a
            // cycle, which would otherwise recurse until the stack overflowed.
            if (!path.Add(objectName))
            {
                throw new InvalidDataException(
                    "Assembly object " + objectName + " contains itself as an instance");
            }

            // get instances directly under this object
            IList<string> instanceNames = _objects[objectName].Children;
            // Worked count: a root with 2 instances, each of an object with 3 children, gives 2 +
            // 3 + 3 = 8, and InstanceCount adds 1 for the root, giving 9.
            int returnValue = instanceNames.Count;

            // parse children for further instances
            for (int i = returnValue - 1; i >= 0; --i) // reverse for loop
            {
                // if instance has a defined object look for further children
                if (_instances.TryGetValue(instanceNames[i], out InstanceDefinition instance))
                {
                    // A child name with no instance entry is counted once but not descended into.
                    returnValue += GetInstanceCount(instance.ObjectName, path);
                }
            }

            // Removed on the way out so an object shared by sibling branches is counted at each
            // use instead of being reported as a cycle.
            path.Remove(objectName);
            return returnValue;
        }
    }
}
