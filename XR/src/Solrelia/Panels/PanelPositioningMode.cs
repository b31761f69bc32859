/*
 * Panel placement: free positioning, or automatic layout from the top right.
 */
using UnityEngine;

namespace Solrelia.Panels
{
    public enum PanelPositioningMode
    {
        FreePositioned, 
        TopRightAutoLayout
    }
}
