namespace XR.ModelLoad
{
    /// <summary>Assembly definition as the builders read it</summary>
    internal interface IAssemblyDefinitionInternal : IAssemblyDefinition
    {
        /// <summary>Number of nodes the assembly builds, the root included</summary>
        int InstanceCount { get; }

        /// <summary>Model units in millimetres</summary>
        float Units { get; }

        /// <summary>Instance definition of the named instance, null if none</summary>
        InstanceDefinition GetInstance(string name);

        void Clear();
    }
}
