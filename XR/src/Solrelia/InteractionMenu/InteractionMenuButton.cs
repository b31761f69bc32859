/*
 * A menu button that wraps a Unity Button on the same GameObject. Initialise caches the Button
 * once, and Awake calls Initialise. Interactable state is set on both the Button and the base
 * selectable. Presses are forwarded to the linked row when there is one, and listeners added
 * through AddNewOnClickMethod are also recorded in a list.
 */
namespace Solrelia.InteractionMenu { // open namespace

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class InteractionMenuButton : InteractionMenuSelectable
{
    private Button _button;
    private List<UnityAction> _addedMethods = new List<UnityAction>();

    public Button LinkedButton { get { return _button; } }

    public virtual void OnInteractionMenuButtonPressed()
    {
        if (_linkedRow != null)
        {
            _linkedRow.ChildButtonPressed(this);
        }
    }

    public override void Initialise()
    {
        if (!_hasInitialised)
        {
            base.Initialise();
            // Needs a Button on the same GameObject; the members below read it.
            _button = GetComponent<Button>();
        }
    }

    protected override void Awake()
    {
        Initialise();
    }

    public void SimulateButtonClick()
    {
        // Runs every onClick listener directly, whether or not the button is interactable.
        _button.onClick.Invoke();
    }

    public override void SetInteractable(bool interactable)
    {
        _button.interactable = interactable;
        base.SetInteractable(interactable);
    }

    public void AddNewOnClickMethod(UnityAction newOnClickMethod)
    {
        _button.onClick.AddListener(newOnClickMethod);
        _addedMethods.Add(newOnClickMethod);
    }
}
} // close namespace
