/*
 * Declares an interaction menu row that adds nothing to the base row.
 */
namespace Solrelia.InteractionMenu
{
    public class MenuRowTransitioning : InteractionMenuRow
    {
    }
}
