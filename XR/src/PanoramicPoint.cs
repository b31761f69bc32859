/*
 * One parsed CSV row; on failure, FilePath holds error text and SuccessfullyRead is false.
 */
using UnityEngine;


[System.Serializable]
public class PanoramicPoint
{
    public Vector3 Position;
    public Vector3 Rotation;
    public string Name;
    public MediaType Type;
    public string FilePath;
    public bool SuccessfullyRead;

    public enum MediaType
    {
        Image,
        Video
    }
}
