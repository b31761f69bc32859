/*
 * Marks a single path node in the scene. It is placed at the node's world pose and shows either a
 * component sphere or a user head marker, a sphere with an arrow head. Each is scaled from
 * inspector settings. PathDisplay positions these indicators and gives all of them one shared
 * material.
 */
using UnityEngine;

namespace Solrelia.PathAnalysis
{
    public class PathNodeIndicator : MonoBehaviour
    {
        [SerializeField] private GameObject _componentVisualsContainer;
        [SerializeField] private GameObject _userVisualsContainer;

        [Header("User Head Position settings")]
        [SerializeField] private float _userHeadPositionScale = 1.0f;
        
        [Header("Component settings")]
        [SerializeField] private float _componentScale = 0.5f;
        
        [Header("Materials")]
        [SerializeField] private MeshRenderer _componentSphereMeshRenderer;
        [SerializeField] private MeshRenderer _userSphereMeshRenderer;
        [SerializeField] private MeshRenderer _userArrowHeadMeshRenderer;

        /// <summary>
        /// Only User and Component paths switch containers; other tracked types leave both
        /// containers as they were.
        /// </summary>
        public void SetLinkedPathNode(PathNode pathNode, Path path)
        {
            transform.position = pathNode.Position;
            transform.rotation = pathNode.Rotation;

            switch (path.TrackedObjectType)
            {
                case TrackedObjectType.User:
                    _userVisualsContainer.SetActive(true);
                    _componentVisualsContainer.SetActive(false);
                    // The scale is applied every time, so a pooled indicator switching between
                    // types always gets the right size.
                    _userVisualsContainer.transform.localScale = Vector3.one * _userHeadPositionScale;

                    break;
                
                case TrackedObjectType.Component:
                    _componentVisualsContainer.SetActive(true);
                    _userVisualsContainer.SetActive(false);
                    _componentVisualsContainer.transform.localScale = Vector3.one * _componentScale;
                    
                    break;
            }
        }

        /// <summary>
        /// One material goes on all three renderers, including the hidden ones. Passing the
        /// display's shared copy means recolouring that copy affects every indicator of the path.
        /// </summary>
        public void SetMaterial(Material material)
        {
            _userSphereMeshRenderer.material = material;
            _userArrowHeadMeshRenderer.material = material;
            _componentSphereMeshRenderer.material = material;
        }
    }
}
