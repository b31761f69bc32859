/*
 * Minimap pan steps in four directions, plus resets to origin or player.
 */
namespace Solrelia.Minimap
{ 
    public enum MinimapPanType
    { 
        Up = 0,
        Down  = 1,
        Left = 2,
        Right = 3,
        ResetToOrigin = 4,
        ResetToPlayer = 5
    }
}
