/*
 * Keeps this object on the gaze hit point each frame, facing along the surface normal, and hides
 * its children while the gaze is over the UI. _isOn records the current state so children are
 * switched only when that state changes, not every frame.
 */
using UnityEngine;

using XR.General;

namespace Tallafen.ProductionLayout
{
    public class FollowPointer : MonoBehaviour
    {
        private GazeManagerDesktop _gazeManager;
        private bool _isOn = true;

        private void Start()
        {
            // Cached once in Start, so the gaze manager must exist by then for LateUpdate to work.
            _gazeManager = BaseGazeManager.Instance;
        }

        private void LateUpdate()
        {
            if (_gazeManager.IsOnUI)
            {
                if (_isOn)
                {
                    foreach (Transform child in transform)
                    {
                        child.gameObject.SetActive(false);
                    }

                    _isOn = false;
                }
            }
            else
            {
                if (!_isOn)
                {
                    foreach (Transform child in transform)
                    {
                        child.gameObject.SetActive(true);
                    }

                    _isOn = true;
                }

                // Position and direction are only updated off the UI, so the object keeps its last
                // pose while hidden.
                transform.position = _gazeManager.Position;
                transform.forward = _gazeManager.Normal;
            }
        }
    }
}
