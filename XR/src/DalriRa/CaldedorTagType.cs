namespace DalriRa
{
    /// <summary>
    /// Determines the types of a Tag
    /// </summary>
    public enum CaldedorTagType
    {
        /// <summary>
        /// The CALDEDOR api does not give a valid type for the Tag
        /// </summary>
        None,

        /// <summary>
        /// The Tag is a group containing tags
        /// </summary>
        TagGroup,

        /// <summary>
        /// The Tag is a regular tag
        /// </summary>
        Tag
    };
}
