/*
 * A menu row that is shown only in the panoramic images menu mode. The first instance to
 * initialise registers itself as the static Instance.
 */
namespace Solrelia.InteractionMenu { // open namespace
using UnityEngine;

public class MenuRowPanoramicImages : InteractionMenuRow
{
    public static MenuRowPanoramicImages Instance { get; private set; }

    public override void Initialise()
    {
        if (!_hasInitialised)
        {
            base.Initialise();
            // Later instances leave the first registration in place.
            if (Instance == null)
            {
                Instance = this;
            }
        }
    }

    protected override void OnMenuModeChanged(InteractionMenuMode newMenuMode)
    {
        // Hiding first and then re-showing on a match means every other mode leaves the row
        // hidden.
        SetRowActiveState(false);
        if (newMenuMode == InteractionMenuMode.PanoramicImages)
        {
            SetRowActiveState(true);
        }
    }
}
} // close namespace
