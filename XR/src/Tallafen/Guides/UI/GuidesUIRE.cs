/*
 * Variant of the guides interface with a fixed layout. On Awake it registers its main interface
 * elements with the interaction menu. Initialise unlocks the mouse. On exit it destroys those
 * elements and unloads the ExperienceGuides scene.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.SceneManagement;

namespace Tallafen.Guides.UI
{
    public class GuidesUIRE : GuidesUI
    {
        [Header("RE Specific")]
        [SerializeField] private List<Transform> _mainInterfaceElements;
        [SerializeField] private RectTransform _topLeftPos;

        public override RectTransform TopLeft { get { return _topLeftPos; } }
        public override Vector3 PanelSpawnPosition { get { return Vector3.zero; } } // NA - LH UI is fixed

        public override void Initialise()
        {
            base.Initialise();

            // An unlocked mouse is also what lets OperatorToolPanel open.
            PlayerManager.Instance.MouseLocked = false;
        }

        public override void OnExitGuides()
        {
            foreach (var item in _mainInterfaceElements)
            {
                Destroy(item.gameObject);
            }

            SceneManager.UnloadSceneAsync("ExperienceGuides");
        }
        
        protected override void Awake()
        {
            // Instance is set before base.Awake fills the static panel properties.
            Instance = this;
            foreach (var item in _mainInterfaceElements)
            {
                InteractionMenuManager.Instance.LinkNewGenericInterfaceElement(item);
            }
            base.Awake();
        }
    }
}
