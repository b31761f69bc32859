/*
 * Gives other code access to the avatar ghost's head camera, which is assigned in the inspector.
 */
using UnityEngine;

namespace Solrelia.PathAnalysis
{
    public class UserPathGhostVisuals : MonoBehaviour
    {
        [SerializeField] private Camera _headCamera;

        public Camera HeadCamera => _headCamera;
    }
}
