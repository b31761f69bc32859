/*
 * Selectable requiring a Button; it adds nothing to the base class.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public class RemoteUserManagementButton : RemoteUserManagementSelectable
{

}
