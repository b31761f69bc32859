using UnityEngine;
using XR.General;

namespace CT_Swap
{
    /// <summary>
    /// Performs moving, pinning and resizing functions in the Desktop build
    /// </summary>
    public class FloatingMenuBehaviour : MonoBehaviour
    {
        //Reference to the GestureManager in the scene 
        private GestureManagerDesktop _gestureManager;

        //The game objects that exist under this game object, used to perform the show/hide sequence of this menu
        private GameObject[] _children;

        //boolean to indicate whether this menu is temporarily removed from view
        private bool _isTempRemoved;

        //boolean to indicate whether this menu is pinned to the view
        private bool _isPinned;

        //Used when temporarily removing/adding game objects to keep track of which child objects are required to be added back in
        private int _hiddenChildrenMask;

        /// <summary>
        /// Components that move or resize the menu; pinning turns them off and unpinning turns them
        /// back on.
        /// </summary>
        [SerializeField]
        Behaviour[] moveScripts;

        /// <summary>
        /// Updates the pinning state of the floating UI - Returns true if the the value is changed
        /// </summary>
        /// <param name="isPinned"></param>
        public bool PinMenu(bool isPinned)
        {
            //If the calling script is trying to pin/unpin the floating UI when it's already pinned/unpinned, then drop out
            if (_isPinned == isPinned)
            {
                // Returning false tells the caller nothing changed, so it can skip any follow-up
                // for an unchanged pin state.
                return false;
            }

            //set the pin state
            _isPinned = isPinned;

            //iterate through the scripts that implement moving and enable/disable it
            for (var i = moveScripts.Length - 1; i >= 0; i--)
                moveScripts[i].enabled = !isPinned;

            // Only reached when the pin state actually flipped.
            return true;
        }

        private void Start()
        {        
            // Children are captured once here, so any children added after Start are not hidden or
            // restored by Update.
            _gestureManager = BaseGestureManager.Instance;

            //set up the list of child game objects and link them to the array
            _children = new GameObject[transform.childCount];
            for (var i = 0; i < _children.Length; i++)
            {
                _children[i] = transform.GetChild(i).gameObject;
            }

            _isTempRemoved = false;
        }

        /// <summary>
        /// Updates the position of the floating UI based on the gesture status being received from the GestureManager
        /// </summary>
        private void Update()
        {
            //If this UI has been pinned then dump a way as the following logic will be skipped
            if (_isPinned) return;

            //if the gesture manager is currently moving/resizing this floating UI, then if it's
            //not already temporarily removed, remove it
            if (_gestureManager.IsPositioning ||
                _gestureManager.IsFollowing)
            {
                // Children are already hidden, and re-reading them now would find them all
                // inactive and wipe the saved mask.
                if (_isTempRemoved) return;

                // Bit i of _hiddenChildrenMask marks child i as one this menu hid. The int holds 32
                // bits, so only the first 32 children are tracked correctly.
                _hiddenChildrenMask = 0;

                for (var i = 0; i < _children.Length; i++)
                {
                    // Children that were already hidden are left out of the mask, so they stay
                    // hidden when the menu comes back.
                    if (!_children[i].activeInHierarchy) continue;

                    _children[i].SetActive(false);
                    // Example: if children 0 and 2 were active, _hiddenChildrenMask becomes 0b101,
                    // which is 5.
                    _hiddenChildrenMask |= (1 << i);
                }

                _isTempRemoved = true;
            }
            //add the removed child object(s) back in
            else if (_isTempRemoved)
            {
                // Only children whose bit is set are re-enabled, so any child hidden before the
                // move stays hidden.
                _isTempRemoved = false;

                for (var i = 0; i < _children.Length; i++)
                {
                    if ((_hiddenChildrenMask & (1 << i)) > 0)
                    {
                        _children[i].SetActive(true);
                    }
                }
            }
        }
    }
}
