using TMPro;
using UnityEngine;

namespace Solrelia.Waypoints
{
    /// <summary>
    /// One row of the waypoints panel: the waypoint's name, a button to teleport to it and, while
    /// the user may author waypoints, buttons to edit or delete it.
    /// </summary>
    public class WaypointIdentifierRow : MonoBehaviour
    {
        [SerializeField] private TMP_Text _nameText = null;
        [SerializeField] private GameObject _authoringControls = null;

        private Waypoint _linkedWaypoint;

        public void SetLinkedDefinition(Waypoint waypoint)
        {
            _linkedWaypoint = waypoint;
            waypoint.LinkedRow = this;
            UpdateVisuals();
        }

        public void SetAuthoringModeState(bool canEdit)
        {
            if (_authoringControls != null)
                _authoringControls.SetActive(canEdit);
        }

        public void UpdateVisuals()
        {
            if (_nameText != null && _linkedWaypoint != null)
                _nameText.text = _linkedWaypoint.Name;
        }

        public void OnTeleportButtonPressed()
        {
            WaypointsManager.Instance.TeleportToWaypoint(_linkedWaypoint);
        }

        public void OnEditButtonPressed()
        {
            WaypointsManager.Instance.EditWaypoint(_linkedWaypoint);
        }

        public void OnDeleteButtonPressed()
        {
            WaypointsManager.Instance.DeleteWaypoint(_linkedWaypoint);
        }
    }
}
