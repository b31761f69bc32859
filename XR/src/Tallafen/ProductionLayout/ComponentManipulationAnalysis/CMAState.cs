/*
 * Stages of component manipulation analysis, from not in the mode through selecting, moving and
 * completion to awaiting confirmation.
 */
namespace Tallafen.ProductionLayout.ComponentManipulationAnalysis
{
    public enum CMAState { NotInCMAMode, SelectComponent, SetStartPosition, ReadyToMoveToEnd, ManipulatingComponent, ManipulationSuccessfullyComplete, WaitingForPathAnalysisOptionsConfirmation }
}
