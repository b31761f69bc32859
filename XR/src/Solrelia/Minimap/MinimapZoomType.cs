/*
 * Minimap zoom commands: zoom in, zoom out, or reset the zoom.
 */
namespace Solrelia.Minimap
{ 
    public enum MinimapZoomType
    { 
        In = 0,
        Out  = 1,
        Reset = 2
    }
}
