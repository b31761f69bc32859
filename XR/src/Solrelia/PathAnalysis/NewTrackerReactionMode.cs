/*
 * Reactions to a new tracker: none, record any, start on first component, or store.
 */
namespace Solrelia.PathAnalysis
{
    public enum NewTrackerReactionMode
    { 
        None,
        RecordAny,
        StartOnFirstComponent,
        StoreInList
    }
}
