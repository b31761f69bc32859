/*
 * Panel behaviour with two optional hooks: a PanelShowing handler, when set, replaces the base
 * show and hide, and PanelDestroyed is raised after the base destroy has run.
 */
using System;
using UnityEngine;

namespace XR.Animation
{
public class AnimationInterfacePanelBehaviour : BasePanelBehaviour
{
	public Action PanelDestroyed;
	public Action<bool> PanelShowing;

	public void Initialise()
	{
		base.InitialisePanel();
	}

	public override void SetPanelIsShowing(bool enabled)
	{
		if (PanelShowing != null)
		{
			PanelShowing(enabled);
		}
		else
		{
			base.SetPanelIsShowing(enabled);
		}
	}
	
	public override void DestroyPanel()
	{
		base.DestroyPanel();

		PanelDestroyed?.Invoke();
	}
}
}
