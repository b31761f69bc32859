using Solrelia.Minimap;
using TMPro;
using UnityEngine;

namespace Solrelia.Waypoints
{
    /// <summary>
    /// Shows one waypoint in the scene at its position and view rotation, with the visual of its
    /// type, its name label and its minimap element, which teleports to it when selected.
    /// </summary>
    public class WaypointIndicator : MonoBehaviour
    {
        [SerializeField] private GameObject _viewPositionVisual = null;
        [SerializeField] private GameObject _feetPositionVisual = null;
        [SerializeField] private WaypointLabel _label = null;

        protected bool _hasInitialised;
        protected MinimapElement _minimapElement;
        protected Waypoint _waypointDefinition;
        private bool _isVisible = true;

        public WaypointLabel Label => _label;

        public Waypoint WaypointDefinition => _waypointDefinition;

        protected void Initialise()
        {
            if (!_hasInitialised)
            {
                _minimapElement = GetComponent<MinimapElement>();
                _hasInitialised = true;
            }
        }

        public virtual void SetWaypointDefinition(Waypoint waypoint)
        {
            _waypointDefinition = waypoint;
            waypoint.LinkedIndicator = this;
            UpdateVisuals();
            gameObject.SetActive(_isVisible);
        }

        /// <summary>
        /// Places the indicator and refreshes its type, label and minimap element from the waypoint;
        /// its visuals are its child objects, so they follow.
        /// </summary>
        public void UpdateVisuals(bool updateChildModel = false)
        {
            Initialise();
            _waypointDefinition.Initialise();
            transform.localPosition = _waypointDefinition.WaypointPosition;
            transform.rotation = Quaternion.Euler(0, _waypointDefinition.ViewRotation, 0);

            if (Label != null)
            {
                Label.SetLabel(_waypointDefinition);
            }

            if (_minimapElement != null)
            {
                Waypoint waypoint = _waypointDefinition;
                _minimapElement.SetElementTooltip("Waypoint", waypoint.Name);
                _minimapElement.SetOnSelectedAction(() => WaypointsManager.Instance.TeleportToWaypoint(waypoint));
            }

            UpdateIndicatorType();
        }

        protected void UpdateIndicatorType()
        {
            WaypointType type = _waypointDefinition != null ? _waypointDefinition.Type : WaypointType.Undefined;
            if (_viewPositionVisual != null)
                _viewPositionVisual.SetActive(type == WaypointType.ViewPosition);
            if (_feetPositionVisual != null)
                _feetPositionVisual.SetActive(type == WaypointType.FeetPosition);
        }

        /// <summary>
        /// Shows or hides the indicator; one without a waypoint stays hidden.
        /// </summary>
        public void SetVisible(bool visible)
        {
            _isVisible = visible;
            gameObject.SetActive(visible && _waypointDefinition != null);
        }

        /// <summary>
        /// Unlinks the indicator from its waypoint and hides it, for reuse.
        /// </summary>
        public void Disable()
        {
            _waypointDefinition = null;
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// The name shown over a waypoint indicator.
    /// </summary>
    public class WaypointLabel : MonoBehaviour
    {
        [SerializeField] private TMP_Text _nameText = null;

        public void SetLabel(Waypoint waypoint)
        {
            if (_nameText != null)
                _nameText.text = waypoint.Name;
        }
    }
}
