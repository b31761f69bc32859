/*
 * Exposes an inspector-assigned camera and the object that contains it as read-only properties for
 * other code to look up.
 */
using UnityEngine;

namespace Solrelia.PathAnalysis
{
    public class AlternativeVideoViewIndicator : MonoBehaviour
    {
        [SerializeField] private Camera _camera;
        [SerializeField] private GameObject _cameraContainer;

        public Camera Camera => _camera;

        public GameObject CameraContainer => _cameraContainer;
    }
}
