/*
 * Registers its panel as experience UI on Start, then docks it.
 */
using XR.General;

public class ToolSelector : PanelBehaviour
{
    private void Start()
    {
        ApplicationManager.Instance.AddExperienceUI(gameObject);
        ForceDockPanel();
    }
}
