using System;

/// <summary>
/// Interface for a structure component that can be hidden or shown
/// </summary>
public interface IHideShowControl
{
    /// <summary>
    /// The end action runs when the hide or show interaction finishes.
    /// </summary>
    void SetComponentActions(Action hide, Action show, Action showAll, Action end);
}
