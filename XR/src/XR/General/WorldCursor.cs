using UnityEngine;

namespace XR.General
{
    /// <summary>
    /// Places the cursor at the gaze hit point and shows the cursor matching what the gaze is on.
    /// </summary>
    public class WorldCursor : MonoBehaviour
    {
        [Tooltip("The cursor to show when over a hologram.")]
        [SerializeField]
        private GameObject hologramCursor;

        [Tooltip("The cursor to show when not interacting with anything.")]
        [SerializeField]
        private GameObject viewCursor;

        private GazeManagerDesktop _gazeManager;

        private ViewFocus _currentFocus;
        private enum ViewFocus
        {
            None,
            UI,
            Hologram
        }
        /// <summary>
        /// Description:  Called when the script instance is being loaded and will initialize all objects
        ///               to their default start state.
        ///               
        /// Assumptions:  - The ApplicationManager is available.
        ///               - Registers this cursor with the ApplicationManager.
        /// </summary>
        private void Awake()
        {
            hologramCursor.SetActive(false);
            viewCursor.SetActive(false);
            // Registered in Awake so other scripts can find the cursor from Start onward.
            ApplicationManager.Instance.WorldCursor = transform;
        }

        ///////////////////////////////////////////////////////////////////////////////////////////////////////////
        /// OnDestroy use to unsubscribe from Action(s).
        /// <remarks> 
        /// Called when the object is destroyed.
        /// </remarks>
        ///////////////////////////////////////////////////////////////////////////////////////////////////////////
        private void OnDestroy()
        {
            // Assumes ApplicationManager.Instance still exists at destroy time.
            ApplicationManager.Instance.WorldCursor = null;
        }

        /// <summary>
        /// Description:   Called on the frame when a script is enabled just before
        ///                any of the Update methods are called the first time.
        ///                
        /// Assumptions:   - Cursor gameobjects are instantiated.
        /// </summary>
        private void Start()
        {
            _gazeManager = BaseGazeManager.Instance;

            _currentFocus = ViewFocus.None;

            viewCursor.SetActive(true);
            hologramCursor.SetActive(false);
        }

        /// <summary>
        /// Description:   Called every frame, if the MonoBehaviour is enabled.
        /// </summary>
        private void Update()
        {
            transform.position = _gazeManager.Position;
            // Aligns the cursor with the surface normal at the hit point.
            transform.up = _gazeManager.Normal;

            // Check if Gaze is in UI layer
            if (_gazeManager.IsOnUI)
            {
                // Set appropriate focus
                if (_currentFocus != ViewFocus.UI)
                {
                    hologramCursor.SetActive(false);
                    viewCursor.SetActive(false);
                    _currentFocus = ViewFocus.UI;
                }
            }
            else if (_gazeManager.IsOnHologram)
            {
                //Set apppropriate focus
                if (_currentFocus != ViewFocus.Hologram)
                {
                    viewCursor.SetActive(false);
                    hologramCursor.SetActive(true);
                    _currentFocus = ViewFocus.Hologram;
                }
            }
            //If we ARENT interacting
            else
            {
                if (_currentFocus != ViewFocus.None)
                {
                    hologramCursor.SetActive(false);
                    viewCursor.SetActive(true);
                    _currentFocus = ViewFocus.None;
                }
            }
        }
    }
}
