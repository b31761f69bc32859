/*
 * What path analysis tracks: the user, a component, or either hand.
 */
namespace Solrelia.PathAnalysis
{
    public enum TrackedObjectType
    { 
        User = 0,
        Component = 1,
        RightHand = 2,
        LeftHand = 3
    }
}
