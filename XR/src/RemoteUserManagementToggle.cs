/*
 * Selectable requiring a Toggle. SetToggleState changes its state without raising the
 * value-changed event, and OnTogglePressed does nothing.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Toggle))]
public class RemoteUserManagementToggle : RemoteUserManagementSelectable
{
	[Header("Toggle")]
	[SerializeField] private Toggle _toggle = default;

	public void OnTogglePressed(bool toggleState)
	{

	}

	public void SetToggleState(bool toggleState)
	{
		_toggle.SetIsOnWithoutNotify(toggleState);
	}
}
