// Stands in for the video-capture asset's screenshot component (Evereal.VideoCapture.ImageCapture):
// a plain stand-in holding the camera it would capture; the project takes its screenshots itself.
using UnityEngine;

namespace Evereal.VideoCapture
{
    public class ImageCapture : MonoBehaviour
    {
        public Camera regularCamera;
    }
}
