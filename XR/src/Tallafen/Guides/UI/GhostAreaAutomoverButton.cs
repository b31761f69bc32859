using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// Assigns the GuideNode's GhostType to the assigned GhostType.
    /// Attached to the buttons that appear after the automover Toggle
    /// is selected in a GhostRow
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class GhostAreaAutomoverButton : MonoBehaviour
    {
        [SerializeField] private GhostType _automoverType;
        private GhostArea _ghostArea;

        /// <summary>
        /// Acts on the ghost stored by the row that opened these buttons, then clears it and hides
        /// the buttons.
        /// </summary>
        private void SetGhostAsAutomover(GhostType automoverType)
        {
            _ghostArea.TargetGhost.SetType(automoverType, true);
            _ghostArea.SetAutoMoverButtonsActive(null, false);
            TooltipHandler.HideTooltip();
        }

        #region Monobehaviour functions
        private void Awake()
        {
            // The ghost area is found from the hierarchy once, so the button must sit beneath a
            // GhostArea.
            _ghostArea = GetComponentInParent<GhostArea>();
            GetComponent<Button>().onClick.AddListener(() => SetGhostAsAutomover(_automoverType));
        }
        #endregion
    }
}
