/*
 * Minimap display mode: maximised, minimised or disabled, numbered 0 to 2.
 */
namespace Solrelia.Minimap
{ 
    public enum MinimapDisplayState
    { 
        Maximised = 0,
        Minimised  = 1,
        Disabled = 2
    }

}
