/*
 * Receives swap-component actions: activation, loading an alternative model or resetting an
 * instance, late-join completion, and configuration XML sent in segments. It is the handler type
 * that ISwapComponentActionListener.SetActionHandler takes.
 */
namespace Solrelia.SwapComponent
{
    public interface ISwapComponentActionHandler
    {
        
        void SetActiveState(bool isActive);
        void LoadAlternativeModel(int instanceID, int alternativeIndex, System.Guid alternativeGUID, bool alternativeModelActive);
        void ResetToOriginal(int instanceID);
        void ProcessedLateJoinState();
        void ReceiveConfigurationXMLStringSegment(int totalSegments, int segmentIndex, string configurationSegment);
    }
}
