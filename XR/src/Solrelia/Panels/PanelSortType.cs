/*
 * Panel sort orders by name or priority, each ascending or descending.
 */
using UnityEngine;

namespace Solrelia.Panels
{
    public enum PanelSortType
    {
        NameAsc,
        NameDes,
        PriorityAsc,
        PriorityDes
    };
}
