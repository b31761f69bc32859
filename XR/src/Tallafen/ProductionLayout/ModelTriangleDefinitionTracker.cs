/*
 * Keeps one model's triangle and instanced-triangle counts in the shared TriangleCountManager
 * totals only while the model is marked in use. Initialize adds them, switching the in-use state
 * removes or re-adds them, and destruction removes them if they are still counted. Initialize must
 * run before the other calls, because it fetches the manager.
 */
using UnityEngine;

namespace Tallafen.ProductionLayout
{
    public class ModelTriangleDefinitionTracker : MonoBehaviour
    {
        private TriangleCountManager _triangleCountManager;
        private bool _inUse = true;
        private int _triangleCount;
        private int _instancedTriangleCount;

        public void Initialize(int triangleCount, int instancedTriangleCount)
        {
            _triangleCountManager = TriangleCountManager.Instance;

            _triangleCount = triangleCount;
            _instancedTriangleCount = instancedTriangleCount;
            _triangleCountManager.AddTriangleValues(_triangleCount, _instancedTriangleCount);
        }

        public void ChangeCountIndicatorState(bool inUse)
        {
            // A call with the current state returns early, so the counts are never added or
            // removed twice.
            if (_inUse == inUse)
            {
                return;
            }

            if (_inUse)
            {
                _triangleCountManager.RemoveTriangleValues(_triangleCount, _instancedTriangleCount);
            }
            else
            {
                _triangleCountManager.AddTriangleValues(_triangleCount, _instancedTriangleCount);
            }

            _inUse = inUse;
        }

        private void OnDestroy()
        {
            if (_inUse)
            {
                _triangleCountManager.RemoveTriangleValues(_triangleCount, _instancedTriangleCount);
            }
        }
    }
}
