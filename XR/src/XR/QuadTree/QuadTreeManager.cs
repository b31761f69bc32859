using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace XR.QuadTree
{
    /// <summary>
    /// Logic class to handle the creation of Quad Tree Holders
    /// </summary>
    public class QuadTreeManager : MonoBehaviour
    {
        float _quadTreeWidth = 2f;

        float _quadTreeDepth = 2f;

        float _quadTreeHeight = 2f;

        public float QuadTreeWidth { get => _quadTreeWidth; set => _quadTreeWidth = value; }

        public float QuadTreeDepth { get => _quadTreeDepth; set => _quadTreeDepth = value; }

        public float QuadTreeHeight { get => _quadTreeHeight; set => _quadTreeHeight = value; }

        GameObject _quadTreePrefab;

        int _iCount;
        int _jCount;

        Action<GameObject> _destroyAction;

        GameObject _quadTreeHolder;

        GameObject _quadTreeStabilizer;

        /// <summary>
        /// Determines how many Quad Tree Holders should setup as well as its specific holder sizes and positions in relation to the collective Bounds
        /// </summary>
        /// <param name="ModelBounds">Collective bounds of all meshes</param>
        /// <param name="destroyAction">Early callback event for destroying Quad Tree Holder convenience</param>
        /// <param name="baseScenery">Property for placing a globally set up Quad Tree Holder at the model center</param>
        /// <param name="useLocalSetUp">Property for placing the Quad Tree Holder either locally or globally</param>
        /// <returns>Reference to the quad tree holder</returns>
        public GameObject Initialise(Bounds ModelBounds, Action<GameObject> destroyAction, bool baseScenery, bool useLocalSetUp = false)
        {
            _destroyAction = destroyAction;

            _quadTreePrefab = Resources.Load("QuadTree") as GameObject;

            var ModelBoundsInternal = ModelBounds;
            Debug.Log(ModelBoundsInternal);

            // Both corners are scaled by the X scale only, so uniform scale is assumed. The grid
            // covers the full bounds diagonal on both axes, so it stays large enough whatever the
            // model's rotation.
            float distMagnitude = Vector3.Distance(ModelBoundsInternal.min * gameObject.transform.lossyScale.x, ModelBoundsInternal.max * gameObject.transform.lossyScale.x);
            float totalXDist = distMagnitude / _quadTreeWidth;
            float totalZDist = distMagnitude / _quadTreeDepth;

            // The cell count is rounded up so the grid is never smaller than the diagonal.
            // Example: a diagonal of 9 with 2-unit cells gives 5 cells and a 10-unit span.
            _iCount = Mathf.CeilToInt(totalXDist);
            _jCount = Mathf.CeilToInt(totalZDist);

            // The grid is centred on the holder. Example: 5 cells of 2 units start at -5.
            float startX = -(_iCount*_quadTreeWidth)/2;
            float startZ = -(_jCount*_quadTreeDepth)/2;

            _quadTreeHolder = new GameObject("QuadTreeHolder");
            _quadTreeHolder.AddComponent<QuadTreeStabilizer>();
            if (useLocalSetUp)
            {
                _quadTreeHolder.transform.SetParent(this.transform);
                _quadTreeHolder.transform.localPosition = ModelBoundsInternal.center;
            }
            else
            {
                _quadTreeHolder.transform.position = ModelBoundsInternal.center;
            }
            for (int i = 0; i < _iCount; i++)
            {
                for (int j = 0; j < _jCount; j++)
                {
                    var quadTreeInstance = Instantiate(_quadTreePrefab, _quadTreeHolder.transform).GetComponent<QuadTree>();
                    float xPos = startX + i * _quadTreeWidth;

                    float yPos = 0; 
                    float zPos = startZ + j * _quadTreeDepth;
                    // Every cell is as tall as the whole diagonal, so users at any height fall
                    // inside it.
                    quadTreeInstance.InitializeQuadTreeNew(xPos, yPos, zPos, _quadTreeWidth, distMagnitude, _quadTreeDepth, this.transform);
                }
            }


            if (!useLocalSetUp)
            {
                // The holder is moved to the origin before reparenting with world position kept.
                _quadTreeHolder.transform.position = Vector3.zero;
                _quadTreeHolder.transform.SetParent(this.transform, true);
            }
            _quadTreeHolder.transform.localRotation = Quaternion.identity;
            if(!useLocalSetUp && baseScenery)
            {
                _quadTreeHolder.transform.localPosition = ModelBoundsInternal.center;
            }
            return _quadTreeHolder;
        }

        public void RepositionAsBaseScenery(Bounds bounds)
        {
            _quadTreeHolder.transform.localPosition = bounds.center;
        }

        void OnDestroy()
        {
            _destroyAction?.Invoke(_quadTreeHolder);
        }
    }
}
