/// <summary>
/// Reports whether the app runs in VR; this always returns false.
/// </summary>
public static class PlatformHandler
{
	public static bool IsVR { get { return false; } }
}
