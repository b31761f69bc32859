namespace XR.ModelSelect
{
  /// <summary>
  /// The desktop settings panel: the base panel's options as they are.
  /// </summary>
  public class SettingsViewModel : BaseSettingsViewModel
  {
  }
}
