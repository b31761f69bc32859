/*
 * Links an indicator object to its point, skybox material, list index and media path.
 */
using Solrelia.Waypoints;
using UnityEngine;

public class PanoramicPointBehaviour : MonoBehaviour
{
    public PanoramicPoint PanoramicPoint;
    public Material PanoramicImage;
    public int Index;

    public string ImagePath;

    public Texture2D _panoramicImage;
}
