using System;
using Object = UnityEngine.Object;
// ReSharper disable once CheckNamespace

/// <summary>
/// Enumeration for a toggleable objects toggle type.
/// </summary>
public enum ToggleType
{
    /// <summary>
    /// Toggles the outline state of the toggle.
    /// </summary>
    Outline = 0,

    /// <summary>
    /// Toggles the object to use the secondary asset
    /// </summary>
    SpriteSwap = 1,

    /// <summary>
    /// Toggles the visible string between two strings.
    /// </summary>
    StringSwap = 2,

    /// <summary>
    /// Performs <see cref="SpriteSwap"/> and <see cref="StringSwap"/> at the same time.
    /// </summary>
    BothSwap = 3,
    /// <summary>
    /// Performs <see cref="SpriteSwap"/> and <see cref="Outline"/> and is used by the Access Manipulate button
    /// </summary>
    SpriteSwapOutline = 4
}
