using UnityEngine;

namespace DalvoNia
{
    /// <summary>
    /// IOutlinable : Outline target interface.
    /// </summary>
    public interface IOutlinable
    {
        //================================================================
        /// <summary>
        /// Outline:This target's outline reference.
        /// </summary>
        OutlineExt Outline { get; }
    }
}
