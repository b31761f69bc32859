using System.Collections.Generic;

namespace XR.ModelLoad
{
    /// <summary>Read-only view of a model's instance hierarchy</summary>
    public interface IAssemblyDefinition
    {
        /// <summary>Name of the root object</summary>
        string RootName { get; }

        /// <summary>Whether the named object has child instances</summary>
        bool HasChildren(string name);

        /// <summary>Child instance names of the named object, null if it has none</summary>
        IEnumerable<string> GetInstances(string name);

        /// <summary>Object name of the named instance, null if there is no such instance</summary>
        string GetInstanceName(string instanceName);
    }
}
