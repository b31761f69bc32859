/*
 * Lets one axis handle of the gizmo report hover and select events, tagged with its configured
 * axis type, to the AxesBehaviour on itself or on a parent.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using XR.General;

namespace XR.Utils
{
    public class AxesDirectionalAxis : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectionHandler
    {
        [SerializeField]
        private AxisType _axisType;

        private AxesBehaviour _axesBehaviour;

        public void OnSelect(IGazeRay gazeRay = null)
        {
            _axesBehaviour.OnAxisClick(_axisType, true);
            // OnRelease unsubscribes itself, so each select is paired with one release call.
            BaseGestureManager.Instance.PointerTriggerReleased += OnRelease;
        }

        public void OnRelease()
        {
            _axesBehaviour.OnAxisClick(_axisType, false);
            BaseGestureManager.Instance.PointerTriggerReleased -= OnRelease;
        }

        public void OnPointerEnter(PointerEventData eventData) => _axesBehaviour.OnAxisHover(_axisType, true);
        public void OnPointerExit(PointerEventData eventData) => _axesBehaviour.OnAxisHover(_axisType, false);

        private void Awake() => _axesBehaviour = GetComponentInParent<AxesBehaviour>();
    }
}
