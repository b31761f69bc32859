/*
 * Path analysis UI states; values 0 to 6 are set explicitly.
 */
namespace Solrelia.PathAnalysis
{
    public enum InterfaceState
    {
        SelectMode = 0,
        SelectPathAnalysisInstance = 1,
        PathOverview = 2,
        NoHostSelectedPath = 3,
        StartRecording = 4,
        RecordingInProgress = 5,
        RecordingCompleted = 6,
        /// <summary>
        /// Implicit values continue from 6, so this is 7, followed by 8 and 9.
        /// </summary>
        CMASetUp,
        OrthogAnimSetup,
        Undefined
    }
}
