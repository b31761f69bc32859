/*
 * Steps of orthogonal animation setup, from not in the mode through selection, positions and
 * settings to confirmation and editing.
 */
namespace Solrelia.PathAnalysis.OrthogonalAnimation
{
    public enum OrthogAnimState 
    { 
        NotInOrthogAnimMode, 
        InitialSelection, 
        SelectComponent, 
        SetStartPosition, 
        SelectEndPosition, 
        OtherSettings,
        EndConfirmationMode,
        Edit
    }
}
