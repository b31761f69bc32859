/*
 * Serializable kinds of experience that can be loaded, with None first.
 */
using System;

namespace XRServer
{
    [Serializable]
    public enum ExperienceType
    {
        None,
        Visualization,
        Snapshots,
        Layout,
        FactoryLayout,
        DesignReview
    }
}
