public enum InteractionMenuOverrideState
{
    None,
    LayoutComponentManipulationAnalysis,
    ComponentAnimationSetup,
    // The states below are the other ones the menu's panels and rows react to.
    InteractionMenuBackgroundVisible,
    BlockingConfirmationDialog,
    LayoutSaveOverwriteOverride,
    LayoutSaveCreateNewOverride,
    ShowPlayerSettings,
    ShowInfoPanel,
    Hybrid,
    Tabletop
}
