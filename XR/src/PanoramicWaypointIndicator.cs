using UnityEngine;
using Solrelia.Waypoints;
using Solrelia.Minimap;

/// <summary>
/// Shows a panoramic waypoint as an indicator. Its definition must be a PanoramicWaypoint, and
/// selecting it on the minimap opens that waypoint's panoramic content through PanoramicManager.
/// </summary>
public class PanoramicWaypointIndicator : WaypointIndicator
{
	public PanoramicPointBehaviour PanoramicPointBehaviour;

	/// <summary>
	/// This hides the base Initialise. It only caches the MinimapElement, once per instance.
	/// </summary>
	new private void Initialise()
	{
		if (!_hasInitialised)
		{
			_minimapElement = GetComponent<MinimapElement>();
			_hasInitialised = true;
		}
	}

	public void UpdateVisuals(PanoramicPointBehaviour panoramicPointBehaviour, bool updatePosition = true)
	{
		Initialise();

		PanoramicPointBehaviour = panoramicPointBehaviour;

		if (updatePosition)
		{
			// The position and rotation come from the stored waypoint definition, so
			// SetWaypointDefinition must run before this method.
			transform.localPosition = _waypointDefinition.WaypointPosition;
		}

		// Only the yaw is applied, taken from ViewRotation. For example, 90 turns the indicator to
		// face along world +X.
		transform.rotation = Quaternion.Euler(new Vector3(0, _waypointDefinition.ViewRotation, 0));

		if (Label != null)
		{
			Label.SetLabel(_waypointDefinition);
		}

		//Set the action that will run when the reticle is selected.
		if (_minimapElement != null)
		{
			_minimapElement.SetElementTooltip("Panoramic Waypoint", _waypointDefinition.Name);
			// The lambda captures the parameter, so a later call with another behaviour replaces
			// this action.
			_minimapElement.SetOnSelectedAction(() => PanoramicManager.Instance.DisplayPanoramicContent(panoramicPointBehaviour));
		}

		UpdateIndicatorType();
	}

	public override void SetWaypointDefinition(Waypoint waypoint)
	{
		// Anything that is not a PanoramicWaypoint is logged and ignored, and the indicator is
		// left unchanged.
		if(!(waypoint is PanoramicWaypoint))
		{
			Debug.LogError("In PanoramicWaypointIndicator SetWaypointDefinition, normal Waypoint was passed as argument.");
			return;
		}

		// The definition and the indicator are linked both ways before UpdateVisuals runs, because
		// UpdateVisuals reads _waypointDefinition.
		_waypointDefinition = waypoint;
		waypoint.LinkedIndicator = this;
		
		//Proceed with existing logic for panoramic waypoint.
		UpdateVisuals((waypoint as PanoramicWaypoint).LinkedPanoImage);

		// set enabled
		gameObject.SetActive(true);
    }


}
