using UnityEngine;
using XR.General;
using XR.CADModel;
using Solrelia.Minimap;
using Solrelia.InteractionMenu;

/// <summary>
/// Connects the interaction menu rows to the application and gesture managers, turning menu buttons
/// into view, gesture and visibility actions.
/// </summary>
public class MenuManager : MonoBehaviour
{
    // Interaction menu manager script component on InteractionMenu prefab
    private InteractionMenuManager _interactionMenu;
    // Application manager script component on ApplicationManger prefab
    private ApplicationManager _appManager;



    // GestureManager for the different gesture functions
    private GestureManagerDesktop _gestureManager;

    //gesture functions for the menu row 2

    /// <summary>
    /// Call Application Manager to reset the scale and position
    /// of the model to the original root position
    /// </summary>
    private void ResetScale()
    {
        _appManager.ResetScale();
    }

    private void ResetOrientation()
    {
        _appManager.ResetOrientation();
    }

    /// <summary>
    /// Call GestureManager to start either the zoom on hold cursor gesture
    /// </summary>
    private void GestureZoom()
    {
        _gestureManager.StartZoomGesture();
    }

    /// <summary>
    /// Call GestureManager to start either the revole around orgin gesture
    /// </summary>
    private void GestureRevolve()
    {
        _gestureManager.StartRotateYGesture();
    }

    /// <summary>
    /// Call GestureManager to start either the rotate
    /// on hold cursor gesture
    /// </summary>
    private void GestureRotate()
    {
        _gestureManager.StartRotateGesture();
    }

    /// <summary>
    /// Call GestureManager to start either the move on hold cursor
    /// defaulted gesture
    /// </summary>
    private void GestureMove()
    {
        _gestureManager.StartMoveGesture();
    }

    /// <summary>
    /// Call gesture manager to start the follow while look gesture
    /// </summary>
    private void GestureFollow()
    {
        _gestureManager.StartFollowGesture();
    }

    //gesture functions for the panel

    private void CommentsChange(bool state)
    {
        _appManager.SetCommentsPartSelectMode(state);
    }

    // gesture functions that can be applied to both rows below one another

    /// <summary>
    /// End the current gesture immediately
    /// </summary>
    private void GestureEnd()
    {
        _gestureManager.EndGesture();
    }

    /// <summary>
    /// Call Application Manager to set the model view to the front
    /// </summary>
    private void ViewFront()
    {
        _appManager.SetView(ViewDirection.Front);
    }

    /// <summary>
    /// Call Application Manager to set the model view to the back
    /// </summary>
    private void ViewBack()
    {
        _appManager.SetView(ViewDirection.Back);
    }

    /// <summary>
    /// Call Application Manager to set the model view to the left
    /// </summary>
    private void ViewLeft()
    {
        _appManager.SetView(ViewDirection.Left);
    }

    /// <summary>
    /// Call Application Manager to set the model view to the right
    /// </summary>
    private void ViewRight()
    {
        _appManager.SetView(ViewDirection.Right);
    }

    /// <summary>
    /// Call Application Manager to set the model view to the top
    /// </summary>
    private void ViewTop()
    {
        _appManager.SetView(ViewDirection.Top);
    }

    /// <summary>
    /// Call Application Manager to set the model view to the bottom
    /// </summary>
    private void ViewBottom()
    {
        _appManager.SetView(ViewDirection.Bottom);
    }

    /// <summary>
    /// Call Application Manager to hide the selected component
    /// </summary>
    private void ComponentHide()
    {
        _appManager.ComponentHide(true);
    }

    /// <summary>
    /// Call Application Manager to show the selected component
    /// </summary>
    private void ComponentHideEnd()
    {
        _appManager.ComponentHide(false);
    }


    /// <summary>
    /// Call Application Manager to show the selected component
    /// </summary>
    private void ComponentShow()
    {
        _appManager.ComponentShow();
    }

    /// <summary>
    /// Call Application Manager to show all the components
    /// </summary>
    private void ComponentShowAll()
    {
        _appManager.ComponentShowAll();
    }


    /// <summary>
    /// Calls Application Manager to show the model selection panels
    /// </summary>
    private void ShowModelSelection()
    {
        _appManager.ShowModelSelection();
    }

    /// <summary>
    /// Toggle the zoom on hold cursor gesture
    /// </summary>
    private void GestureZoomToggle(bool toggleValue)
    {
        _gestureManager.ToggleZoomGesture(toggleValue);
    }

    /// <summary>
    /// Toggle the revolve around origin gesture
    /// </summary>
    private void GestureRevolveToggle(bool toggleValue)
    {
        _gestureManager.ToggleRevolveGesture(toggleValue);
    }

    /// <summary>
    /// Toggle the rotate on hold cursor gesture
    /// </summary>
    private void GestureRotateToggle(bool toggleValue)
    {
        _gestureManager.ToggleRotateGesture(toggleValue);
    }

    /// <summary>
    /// Toggle the follow while head looks gesture
    /// </summary>
    private void GestureFollowToggle(bool toggleValue)
    {
        _gestureManager.ToggleFollowGesture(toggleValue);
    }


    /// <summary>
    /// Awake depends on InteractionMenuManager and ApplicationManager already having set their
    /// Instance, so their Awake must run first.
    /// </summary>
    private void Awake()
    {
        _interactionMenu = InteractionMenuManager.Instance;
        _appManager = ApplicationManager.Instance;

        // Set up the model selection panel within the application manager to allow for editing the opening panel from anywhere
        _appManager.SetMenus(_interactionMenu.SelectModelPanel);

        _appManager.SetProgressIndicator(_interactionMenu.ProgressIndicatorInterface);

        _appManager.SetErrorDisplay(_interactionMenu.ErrorDisplayInterface);

        /*------------------ Interaction Menu Setup ------------------*/

        // MENU ROW 2 - Interaction Actions
        //Actions for Row 2 - Interaction
        MenuRowNavigation.Instance.SetActions(ResetScale,
        //Toggle tool on/off when clicking icon
        GestureZoomToggle,
        GestureRevolveToggle,
        GestureRotateToggle,
        GestureFollowToggle,
        ResetOrientation);

        // MENU ROW 3 - Camera Actions
        //Actions for Row 3 - Camera
        MenuRowViews.Instance.SetActions(ViewFront,
        ViewBack,
        ViewLeft,
        ViewRight,
        ViewTop,
        ViewBottom);


        // MENU ROW 5 - Miscellaneous
        //Extra functionality for the misc bar
        MenuRowMiscellaneous.Instance.SetVisualisationActions(ShowModelSelection);

        /*------------------------------------------------------------*/

    }

    private void Start()
    {
        // Fetched in Start rather than Awake, so gesture callbacks from the menu rows must not
        // fire before the first frame.
        _gestureManager = GestureManagerDesktop.Instance;
    }

    private void OnDestroy()
    {
        return;
    }
}
