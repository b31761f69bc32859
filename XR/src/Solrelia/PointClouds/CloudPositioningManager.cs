/*
 * Places a loaded point cloud inside a scaled container and keeps that container tracking an
 * anchor transform. When OnPointCloudRenderComplete reports that rendering is done, the cloud is
 * offset so its bounds center sits at the container origin. The container is scaled to the bounds
 * size, and the anchor is moved out along z. From then on, Update moves the container to the
 * anchor each frame and eases it to the anchor's yaw. This continues until the first primary click
 * after placement stops it.
 */
using UnityEngine;

namespace Solrelia.PointClouds
{
    public class CloudPositioningManager : MonoBehaviour
    {
        [SerializeField]
        private Transform _pc;
        [SerializeField]
        private GameObject _pcContainer;
        [SerializeField]
        private Transform _cameraAnchor;
        [SerializeField]
        private Vector3 _pointCloudStartingRotation = Vector3.zero;

        private PointCloudManager _PCM;
        private bool _cloudPlaced;
        private bool _isFollowingHead;
        private bool _pointCloudIsReady = false;
        private float _rotateVelocity;
        private bool _isParticle;

        public static CloudPositioningManager Instance { get; private set; }

        /// <summary>
        /// Reads bounds from PointCloudManager, so every mesh must already have been folded into
        /// PCBounds; isParticles decides whether the cloud's own scale is reset to one.
        /// </summary>
        public void OnPointCloudRenderComplete(bool isParticles)
        {
            _PCM = PointCloudManager.Instance;
            _pcContainer.GetComponent<Renderer>().enabled = true;
            _isParticle = isParticles;
            PositionPointCloudInContainer();
        }

        /// <summary>
        /// Acts only once: clicks before placement is ready or after the first accepted click are
        /// ignored. Placement sets following to true, so the toggle turns following off and hides
        /// the container renderer where the cloud last stood.
        /// </summary>
        private void OnPrimaryClick()
        {
            if (_pointCloudIsReady == false || _cloudPlaced)
            {
                return;
            }

            _cloudPlaced = true;
            _isFollowingHead = !_isFollowingHead;
            if (_pcContainer)
            {
                _pcContainer.GetComponent<Renderer>().enabled = _isFollowingHead;
            }
        }

        private void PositionPointCloudInContainer()
        {
            // Position
            _cameraAnchor.transform.position = new Vector3(0, 0, _PCM.PCBounds.size.z);
            // The anchor sits at world z equal to the bounds depth, e.g. a cloud 4 units deep puts
            // it at (0, 0, 4). The container then takes the bounds size as its scale, and the
            // cloud is offset by the negated bounds center before reparenting; assigning parent
            // keeps the world position.
            _pcContainer.transform.localScale = _PCM.PCBounds.size;
            _pc.localPosition = -_PCM.PCBounds.center;
            _pc.parent = _pcContainer.transform;
            if (_isParticle)
            {
                // Particle System Only
                _pc.localScale = Vector3.one;
            }
            _pcContainer.transform.localRotation =
                Quaternion.Euler(_pointCloudStartingRotation);
            _pointCloudIsReady = true;
            _isFollowingHead = true;
        }

        /// <summary>
        /// Zeroes position and rotation in parent space and sets a zero scale, which collapses the
        /// object to a point.
        /// </summary>
        private void ResetTransform(Transform transf)
        {
            transf.localPosition = Vector3.zero;
            transf.localRotation = Quaternion.Euler(Vector3.zero);
            transf.localScale = Vector3.zero;
        }

        #region Unity Functions

        /// <summary>
        /// The container stays hidden until a cloud has been positioned; each Awake overwrites
        /// Instance.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            _pcContainer.GetComponent<Renderer>().enabled = false;
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Mouse0))
            {
                OnPrimaryClick();
            }

            // Yaw eases toward the anchor's yaw over roughly 0.2 seconds along the shorter way
            // round, and SmoothDampAngle keeps its speed in _rotateVelocity between frames. Pitch
            // and roll come only from the starting rotation, which is added as Euler angles.
            if (_isFollowingHead)
            {
                _pcContainer.transform.position = _cameraAnchor.transform.position;

                // Make point cloud face the camera anchor (not orientation container)
                float point_cloud_y_angle = Mathf.SmoothDampAngle(_pcContainer.transform.eulerAngles.y,
                    _cameraAnchor.transform.eulerAngles.y, ref _rotateVelocity, 0.2f);
                Vector3 point_cloud_angle = new Vector3(0.0f, point_cloud_y_angle, 0.0f);
                _pcContainer.transform.rotation = Quaternion.Euler(point_cloud_angle + _pointCloudStartingRotation);
            }
        }

        #endregion
    }
}
