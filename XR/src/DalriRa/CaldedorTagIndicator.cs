/*
 * A scene marker for one tag that is selected by gazing at it and pressing the trigger. It listens
 * to the trigger only while it is being gazed at, so a press selects the marker under the gaze.
 * Clear removes the listener and destroys the marker.
 */
using XR.General;
using UnityEngine;

namespace DalriRa
{
    public class CaldedorTagIndicator : MonoBehaviour, IGazeEnterExitHandler
    {
        [SerializeField] private MeshRenderer _meshRenderer;

        private CaldedorTag _caldedorTag;

        public void OnGazeEnter(IGazeRay gazeRay)
        {
            BaseGestureManager.Instance.PointerTriggerPressed += OnSelect;
        }
        public void OnGazeExit(IGazeRay gazeRay)
        {
            BaseGestureManager.Instance.PointerTriggerPressed -= OnSelect;
        }

        public string GetName()
        {
            // Throws if no tag has been set yet.
            return _caldedorTag.ID;
        }

        public void SetCaldedorTag(CaldedorTag caldedorTag)
        {
            _caldedorTag = caldedorTag;
        }

        public void SetMaterial(Material material)
        {
            _meshRenderer.material = material;
        }

        public void SetVisibility(bool visibility)
        {
            gameObject.SetActive(visibility);
        }

        public void OnSelect()
        {
            // Ignored when no tag is set, or when the gaze is on UI, so a UI click does not also
            // select a tag behind it.
            if (_caldedorTag == null)
                return;
            if (BaseGazeManager.Instance.IsOnUI)
                return;

            _caldedorTag.OnTagSelected();
        }

        public void Clear()
        {
            // Unsubscribing first means a marker destroyed while still gazed at does not keep
            // receiving trigger presses.
            BaseGestureManager.Instance.PointerTriggerPressed -= OnSelect;
            Destroy(gameObject);
        }

    }
}
