/*
 * Fills the edit page with one waypoint, writes its edited text back or hands it over for
 * deletion, then leaves the page. LinkWaypointsPanel must be called before any button is pressed,
 * since Exit and delete both go through the linked panel. EditWaypoint fills the fields with
 * SetTextWithoutNotify, so their change listeners don't fire.
 */
using TMPro;
using UnityEngine;

namespace Solrelia.Waypoints
{
    /// <summary>
    /// The waypoints panel's edit page: changes a waypoint's name and description; confirming
    /// tells the manager, which refreshes the waypoint's indicator and row and shares the change.
    /// Every button returns to the waypoints list.
    /// </summary>
    public class WaypointEditPanel : MonoBehaviour
    {
        [SerializeField] private TMP_InputField _nameInputField = null;
        [SerializeField] private TMP_InputField _descriptionInputField = null;

        private WaypointsPanel _waypointsPanel;
        private Waypoint _editedWaypoint;

        public void LinkWaypointsPanel(WaypointsPanel waypointsPanel)
        {
            _waypointsPanel = waypointsPanel;
        }

        public void SetActiveState(bool isActive)
        {
            gameObject.SetActive(isActive);
        }

        public void EditWaypoint(Waypoint waypoint)
        {
            _editedWaypoint = waypoint;
            _nameInputField.SetTextWithoutNotify(waypoint.Name);
            _descriptionInputField.SetTextWithoutNotify(waypoint.Description);
        }

        public void OnConfirmButtonPressed()
        {
            // Null when no EditWaypoint call came first, or after Exit; then the button only
            // leaves the page.
            if (_editedWaypoint != null)
            {
                _editedWaypoint.Name = _nameInputField.text;
                _editedWaypoint.Description = _descriptionInputField.text;
                WaypointsManager.Instance.NotifyWaypointEdit(_editedWaypoint);
            }
            Exit();
        }

        public void OnCancelButtonPressed()
        {
            Exit();
        }

        public void OnDeleteButtonPressed()
        {
            if (_editedWaypoint != null)
            {
                _waypointsPanel.DeleteWaypoint(_editedWaypoint);
            }
            Exit();
        }

        private void Exit()
        {
            // Cleared so a later confirm or delete without a new EditWaypoint call leaves the
            // previous waypoint untouched.
            _editedWaypoint = null;
            _waypointsPanel.ExitWaypointEdit();
        }
    }
}
