/// <summary>
/// Indexes colour channels: R, G, B, A at 0–3, then hue, saturation, value.
/// </summary>
public enum ColorValues
{
    R = 0,
    G = 1,
    B = 2,
    A = 3,
    Hue = 4,
    Saturation = 5,
    Value = 6,
}
