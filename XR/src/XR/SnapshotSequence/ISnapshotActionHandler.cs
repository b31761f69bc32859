/*
 * Receives snapshot actions from ISnapshotActionListener: activation with an optional error flag,
 * going home, showing a stage, and annotation and show/hide-all toggles.
 */
namespace XR.SnapshotSequence
{
    public interface ISnapshotActionHandler
    {
        
        void SetActiveState(bool isActive, bool isError = false);
        void HandleActionHome();
        void HandleActionShowStage(int stage);
        void HandleActionAnnotations(bool isOn);
        void HandleActionShowAll(bool isOn);
        void HandleActionHideAll(bool isOn);
    }
}
