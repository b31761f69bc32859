/// <summary>
/// Four phases of a fade: in, fully visible, out, fully hidden.
/// </summary>
public enum FadeState
{
    FadingIn,
    FullyVisible,
    FadingOut,
    FullyHidden
}
