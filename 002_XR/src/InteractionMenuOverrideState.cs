public enum InteractionMenuOverrideState
{
    None,
    LayoutComponentManipulationAnalysis,
    ComponentAnimationSetup
}
