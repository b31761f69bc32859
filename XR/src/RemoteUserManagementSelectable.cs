/*
 * Shows, hides or disables one management control according to local host status and the device
 * platform.
 */
using UnityEngine;
using XRServer;

[RequireComponent(typeof(ButtonBehaviour))]
[RequireComponent(typeof(TooltipBehaviour))]
public class RemoteUserManagementSelectable : MonoBehaviour
{
	[SerializeField] protected ButtonBehaviour _buttonBehaviour = default;
	[SerializeField] protected TooltipBehaviour _tooltipBehaviour = default;

	[Header("Availability Checks")]
	[SerializeField] private bool _fullyHideButton = true;
	[SerializeField] private bool _isHostOnly = false;
	[SerializeField] private bool _requiresHostControl = false;

	[Header("Selectable Platform Availability")]
	[SerializeField] private DeviceManager.PlatformType _availablePlatformTypes = default;

	public void HostStateChanged(bool isHost)
	{
		if(_isHostOnly && !isHost)
		{
			SetSelectableVisibility(false);
			return;
		}

		DeviceManager.PlatformType? devicePlatformType = DeviceManager.Instance.GetDevicePlatformType();
		if(devicePlatformType != null)
		{
			// The device's platform bits must all be set in the allowed flags. With allowed A|B
			// and device B, the AND gives B, so the control stays visible. An unknown platform
			// skips this check.
			if((_availablePlatformTypes & (DeviceManager.PlatformType)devicePlatformType) != devicePlatformType)
			{
				SetSelectableVisibility(false);
				return;
			}
		}

		SetSelectableVisibility(true);
	}

	private void SetSelectableVisibility(bool visible)
    {
		// Fully hidden controls are deactivated; otherwise they stay visible but non-interactable.
		if (_fullyHideButton)
		{
			gameObject.SetActive(visible);
		}
		else
		{
			_buttonBehaviour.interactable = visible;
		}
    }
}
