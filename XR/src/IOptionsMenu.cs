using System;

/// <summary>
/// Interface for the main options menu
/// </summary>
public interface IOptionsMenu
{   
    /// <summary>
    /// Allows menu to hide itself from an outside class
    /// </summary>
    void HideOptionsMenu();

    /// <summary>
    /// Alerts Navigate page to activate or deactivate respective elements
    /// </summary>
    void SetVisualisationState(bool hasVisualisation, bool hasAnimations = false, bool hasManipulation = true, bool isMultiUser = false);

    /// <summary>
    /// Allows any outside class to make the menu visible
    /// </summary>
    void ShowOptionsMenu();

    /// <summary>
    /// Show model menus
    /// </summary>
    void ShowModelMenus();

    void EndGesture();

    /// <summary>
    /// The bool actions report the new state of the material, section and comments toggles.
    /// </summary>
    void SetNavigateActions(Action resetScale, Action zoom, Action revolve, Action rotate, Action follow, Action<bool> materialChange, Action<bool> sectionChange, Action<bool> commentsChange, Action end);

    /// <summary>
    /// One action per fixed camera view direction.
    /// </summary>
    void SetViewActions(Action front, Action back, Action left, Action right, Action top, Action bottom);

    void SetAssemblyActions(Action explode, Action zoom, Action revolve, Action follow, Action top, Action up, Action view, Action end);
}
