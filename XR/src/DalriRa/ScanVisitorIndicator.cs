/*
 * Represents one scan location as a scene marker. The user picks it either by gazing at it and
 * pressing the pointer trigger or through its minimap element, and both paths end in the callback
 * stored by SetDetails. SetDetails must run before any selection, since OnSelect invokes that
 * callback without a null check. TransitionUser teleports the user to the marker's own position
 * while keeping the user's current rotation.
 */
using UnityEngine;
using XR.General;
using Solrelia.Minimap;

namespace DalriRa
{
    public class ScanVisitorIndicator : MonoBehaviour, IGazeEnterExitHandler
    {
        //Minimap element of the scan.
        [SerializeField] private MinimapElement _minimapElement;

        private string _scanVisitorID = string.Empty;
        private string _scanVisitorName = string.Empty;
        private System.Action<ScanVisitorIndicator> _onSelectedAction = null;
        private PlayerManager _playerManager = null;

        public string ScanVisitorID { get { return _scanVisitorID; } }
        public string ScanVisitorName { get { return _scanVisitorName; } }

        public void OnGazeEnter(IGazeRay gazeRay)
        {
            // The trigger handler is attached only while the marker is gazed at and is removed on
            // gaze exit, so a trigger press selects only the marker under gaze.
            BaseGestureManager.Instance.PointerTriggerPressed += OnSelect;
        }

        public void OnGazeExit(IGazeRay gazeRay)
        {
            BaseGestureManager.Instance.PointerTriggerPressed -= OnSelect;
        }

        public string GetName()
        {
            return _scanVisitorName;
        }

        public void SetDetails(string scanVisitorID, string scanVisitorName, System.Action<ScanVisitorIndicator> onSelectedAction)
        {
            _scanVisitorID = scanVisitorID;
            _scanVisitorName = scanVisitorName;
            _onSelectedAction = onSelectedAction;

            _minimapElement.SetElementTooltip(scanVisitorName, "");
            // The minimap path reuses OnSelect, so both kinds of selection report this indicator
            // through the same callback.
            _minimapElement.SetOnSelectedAction(OnSelect);
        }

        public void OnSelect() 
        { 
            _onSelectedAction(this);
        }

        public void TransitionUser(Transform userTransform)
        {
            //Obtain the singleton player manager, if needed.               
            if (_playerManager == null)
            {
                // The singleton is cached after the first lookup so later teleports reuse it.
                _playerManager = PlayerManager.Instance;
            }

            //Call the player manager to teleport the user to the target position.
            var playerPositioningType = PlayerPositioningType.HeadPosition;
            _playerManager.TeleportToPoint(transform.position, userTransform.rotation, playerPositioningType, false);
        }

        public void DestroyScanIndicator()
        {
            // This detaches a handler that is still attached if a gaze began without an exit
            // before the object is destroyed; removing a handler that is not attached does
            // nothing.
            BaseGestureManager.Instance.PointerTriggerPressed -= OnSelect;
            Destroy(this.gameObject);
        }
    }        
}
