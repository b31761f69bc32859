/*
 * Dims or restores one indicator through its CanvasGroup alpha: 1 when active and
 * _inactiveStateValue otherwise. Nothing happens when no CanvasGroup is assigned.
 */
using UnityEngine;

namespace Solrelia.GraphicsSettings
{
    public class StateIndicatorGraphicHandler : MonoBehaviour
    {
        [SerializeField]
        CanvasGroup _canvasGroup;
        [SerializeField]
        private float _inactiveStateValue = 0.3f;

        public void SetState(bool active)
        {
            if (_canvasGroup == null)
            {
                return;
            }
            _canvasGroup.alpha = (active ? 1 : _inactiveStateValue);
        }
    }
}
