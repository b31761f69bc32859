/*
 * Minimap panel views: layers, map controls, or the map alone.
 */
namespace Solrelia.Minimap
{ 
    public enum MinimapInterfaceState
    { 
        Layers = 0,
        MapControl  = 1,
        MapOnly = 2
    }


}
