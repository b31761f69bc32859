/*
 * Sets up the panoramic mode of the interaction menu. On Awake it puts the panoramic image row at
 * the top of the menu, applies the menu's current mode again and makes the minimap available. On
 * destroy it moves the player to the origin, removes the row and clears the singleton.
 */
using Solrelia.InteractionMenu;
using Solrelia.Minimap;
using UnityEngine;
public class InteractionMenuPanoramicManager : MonoBehaviour
{
    [Header("Interaction Menu Rows")]
    [SerializeField] private MenuRowPanoramicImages _panoramicMenuRow;
    public static InteractionMenuPanoramicManager Instance { get; private set; }
    private ApplicationManager _applicationManager;

    private InteractionMenuManager _interactionMenuManager;

    private void Awake()
    {
        Instance = this;
        _interactionMenuManager = InteractionMenuManager.Instance;
        _applicationManager = ApplicationManager.Instance;
        
        _panoramicMenuRow.Initialise();
        _interactionMenuManager.AddMenuRowRelativeToTop(_panoramicMenuRow, 0);
        // Sets the mode the menu already has, so that mode is applied again with the new row in
        // place.
        _interactionMenuManager.SetInteractionMenuMode(_interactionMenuManager.InteractionMenuMode);
        MinimapManager.Instance.SetMinimapAvailability(true);
    }

    private void OnDestroy()
    {
        ApplicationManager.Instance.PlayerTransform.position = Vector3.zero;
        _panoramicMenuRow.RemoveRow();

        // Clears the singleton only if a newer instance has not already replaced it.
        if (Instance == this)
        {
            Instance = null;
        }
    }
}
