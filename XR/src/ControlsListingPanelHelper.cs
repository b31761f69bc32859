/*
 * Builds the fixed help listing of input controls as four named categories of action and key text
 * pairs, in the order movement, interaction, layouts, then 3D. GatherAllControlInformation
 * rebuilds the whole list on every call by invoking each Populate method once, stores it in a
 * static field and returns it. A caller holding an earlier result keeps its own separate list. The
 * strings are display text only and nothing here reads or binds input, so any change to a real key
 * binding must be matched by editing the text here by hand.
 */
using System.Collections.Generic;
 
//Class for the control categories list 
public class ControlCategory
{
    /// <summary>
    /// Public fields let the panel read the title and rows directly without accessors.
    /// </summary>
    public string _categoryName;
    public List<ActionKeyPairing> _controlsForCategory = new List<ActionKeyPairing>();

    /// <summary>
    /// Keeps the passed list itself rather than a copy, replacing the empty list from the field
    /// initialiser. Later edits to the caller's list therefore show up in this category.
    /// </summary>
    public ControlCategory( string categoryName, List<ActionKeyPairing> controlsForCategory)
    {
        this._categoryName = categoryName;
        this._controlsForCategory = controlsForCategory;
    }
}

//Control categories panel
public static class ControlsListingPanelHelper
{
    //Control Category list
    private static List<ControlCategory> _categoriesList; 

    //Return control categories list
    public static List<ControlCategory> GatherAllControlInformation()
    {
        // A new list on every call means repeated calls never pile up duplicate categories.
        _categoriesList = new List<ControlCategory>();
        // The order of these Add calls is the category order of the returned list.
        _categoriesList.Add(PopulateMovementControls());
        _categoriesList.Add(PopulateInteractionControls());
        _categoriesList.Add(PopulateLayoutsControls());
        _categoriesList.Add(Populate3DControls());
        return _categoriesList;
    }

    //Return movement controls category
    public static ControlCategory PopulateMovementControls()
    {
        string categoryName = "Movement";
        List<ActionKeyPairing> controlsForCategory = new List<ActionKeyPairing>();
        // Row order within a category follows the Add order. Each call creates fresh pairing
        // objects, so editing a returned category never changes what later calls produce.
        controlsForCategory.Add(new ActionKeyPairing("Move Forward", "W"));
        controlsForCategory.Add(new ActionKeyPairing("Move Back", "S"));
        controlsForCategory.Add(new ActionKeyPairing("Move Left", "A"));
        controlsForCategory.Add(new ActionKeyPairing("Move Right", "D"));
        controlsForCategory.Add(new ActionKeyPairing("Rotate View", "Mouse Movement"));
        controlsForCategory.Add(new ActionKeyPairing("Move Faster (Hold)", "Left Shift"));
        controlsForCategory.Add(new ActionKeyPairing("Toggle Fly Mode", "Middle Mouse Click"));
        controlsForCategory.Add(new ActionKeyPairing("Fly Up", "Space"));
        controlsForCategory.Add(new ActionKeyPairing("Fly Down", "Left Ctrl"));
        controlsForCategory.Add(new ActionKeyPairing("Return To The Floor", "B"));
        return new ControlCategory(categoryName, controlsForCategory);
    }

    //Return interactions controls category
    public static ControlCategory PopulateInteractionControls()
    {
        string categoryName = "Interaction";
        List<ActionKeyPairing> controlsForCategory = new List<ActionKeyPairing>();
        // Several keys carry different meanings in different categories: Q, E and R here and again
        // under layouts, and Left Mouse Click here and twice under layouts. Nothing checks for or
        // merges such repeats.
        controlsForCategory.Add(new ActionKeyPairing("Select", "Left Mouse Click"));
        controlsForCategory.Add(new ActionKeyPairing("Toggle Mouse Lock", "Tab"));
        controlsForCategory.Add(new ActionKeyPairing("Next Scene", "F"));
        controlsForCategory.Add(new ActionKeyPairing("Hide Component", "Q"));
        controlsForCategory.Add(new ActionKeyPairing("Show Component", "E"));
        controlsForCategory.Add(new ActionKeyPairing("Show All Components", "R"));
        controlsForCategory.Add(new ActionKeyPairing("Drop To Floor", "V"));
        // Text in parentheses, such as the hold note and the modes listed here, is part of the
        // displayed label rather than separate data.
        controlsForCategory.Add(new ActionKeyPairing("Model Follow (Hold) (In Placement or Move Mode)", "Right Mouse Click"));
        controlsForCategory.Add(new ActionKeyPairing("Model Follow Pull In", "Mouse Scroll Down / Down Arrow"));
        controlsForCategory.Add(new ActionKeyPairing("Model Follow Push Away", "Mouse Scroll Up / Up Arrow"));
        controlsForCategory.Add(new ActionKeyPairing("Model Rotate Up (Rotate or Manipulation Box)", "Up Arrow"));
        controlsForCategory.Add(new ActionKeyPairing("Model Rotate Down (Rotate or Manipulation Box)", "Down Arrow"));
        controlsForCategory.Add(new ActionKeyPairing("Model Rotate Left (Rotate, Revolve or Manipulation Box)", "Left Arrow"));
        controlsForCategory.Add(new ActionKeyPairing("Model Rotate Right (Rotate, Revolve or Manipulation Box)", "Right Arrow"));
        // Zoom shares the scroll wheel and the up and down arrows with the model follow and rotate
        // rows above, and the key label says so in one combined string.
        controlsForCategory.Add(new ActionKeyPairing("Zoom", "Mouse Scroll / Up and Down Arrow Keys"));
        controlsForCategory.Add(new ActionKeyPairing("Open / Close Overlay Menu", "Escape"));
        controlsForCategory.Add(new ActionKeyPairing("Toggle Fullscreen", "F11 / Alt + Enter"));
        return new ControlCategory(categoryName, controlsForCategory);
    }

    //Return interactions - layouts controls category
    public static ControlCategory PopulateLayoutsControls()
    {
        string categoryName = "Interaction - Layouts";
        List<ActionKeyPairing> controlsForCategory = new List<ActionKeyPairing>();
        // Layout rows describe modes in which left mouse, right mouse, scroll and Q, E, R take
        // meanings that differ from the general interaction list.
        controlsForCategory.Add(new ActionKeyPairing("Grab Mode - Locked Orientation Move (Hold)", "Left Mouse Click"));
        controlsForCategory.Add(new ActionKeyPairing("Grab Mode - Free Orientation Move (Hold)", "Right Mouse Click"));
        controlsForCategory.Add(new ActionKeyPairing("Grab Mode - Product Structure Traversal", "Mouse Scroll / Arrow Keys"));
        controlsForCategory.Add(new ActionKeyPairing("Measure - Create Point-to-Point Ruler (Hold)", "Left Mouse Click"));
        controlsForCategory.Add(new ActionKeyPairing("Undo Last Action", "Q"));
        controlsForCategory.Add(new ActionKeyPairing("Undo All", "R"));
        controlsForCategory.Add(new ActionKeyPairing("Redo", "E"));
        return new ControlCategory(categoryName, controlsForCategory);
    }

    //Return 3D controls category
    public static ControlCategory Populate3DControls()
    {
        string categoryName = "3D";
        List<ActionKeyPairing> controlsForCategory = new List<ActionKeyPairing>();
        // The key label is the digit character 3, not a function key.
        controlsForCategory.Add(new ActionKeyPairing("Toggle 3D Enabled", "3"));
        controlsForCategory.Add(new ActionKeyPairing("Decrease Eye Separation", "O"));
        controlsForCategory.Add(new ActionKeyPairing("Increase Eye Separation", "P"));
        controlsForCategory.Add(new ActionKeyPairing("Decrease Focal Distance", "K"));
        controlsForCategory.Add(new ActionKeyPairing("Increase Focal Distance", "L"));
        return new ControlCategory(categoryName, controlsForCategory);
    }
}
