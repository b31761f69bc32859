using UnityEngine;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// The operator's settings panel; the step panel offers its button when the panel has settings
    /// to show.
    /// </summary>
    public class SettingsPanel : GuidesBasePanel
    {
        public static SettingsPanel Instance { get; private set; }

        [SerializeField] private bool _showSettingsPanelButton = true;

        public bool ShouldShowSettingsPanelButton => _showSettingsPanelButton;

        protected override void Awake()
        {
            base.Awake();
            Instance = this;
            Initialise();
        }
    }
}
