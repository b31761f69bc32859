namespace DalriRa
{
    /// <summary>
    /// Determines the types of a CaldedorNode
    /// </summary>
    public enum CaldedorNodeType
    {
        /// <summary>
        /// The CALDEDOR API does not give a valid type for the CaldedorNode
        /// </summary>
        None,

        /// <summary>
        /// The CALDEDOR node is a workzone
        /// </summary>
        Workzone,

        /// <summary>
        /// The CALDEDOR node is a scan
        /// </summary>
        Scan,

        /// <summary>
        /// The CALDEDOR node is a mesh
        /// </summary>
        Model,

        /// <summary>
        /// The CALDEDOR node is an annotation
        /// </summary>
        Annotation
    };
}
