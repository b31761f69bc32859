using UnityEngine;
using Solrelia.Waypoints;
using XR.Utility;

public class PanoramicWaypoint : Waypoint
{
	//This is the Waypoint containing the panoramic image, it contains a link to the PanoramicImage script, which has
	//the source for the panoramic image.
	public PanoramicPointBehaviour LinkedPanoImage;

	public PanoramicWaypoint(string name, string description, WaypointType type, Vector3 position, float rotation, PanoramicPointBehaviour panoImage)
	{
		Name = name;
		Description = description;
		Type = type;
		Position = position.ToFullString();
		ViewRotation = rotation;
		LinkedIndicator = null;
		LinkedPanoImage = panoImage;

		// LinkedIndicator starts null; PanoramicWaypointIndicator.SetWaypointDefinition assigns
		// itself there when it accepts this waypoint.
		Initialise();
	}

}
