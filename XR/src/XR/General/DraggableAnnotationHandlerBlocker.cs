/*
 * While it is gazed at, this component flags the linked DraggableAnnotationHandler as blocked so
 * that drag starts are ignored. The flag is cleared on gaze exit or when this component is
 * disabled. With no handler assigned, nothing happens and _draggableBlocked keeps its value.
 */
using UnityEngine;

namespace XR.General
{
    public class DraggableAnnotationHandlerBlocker : MonoBehaviour, IGazeEnterExitHandler
    {
        [SerializeField]
        private DraggableAnnotationHandler _draggableAnnotationHandler;


        public bool _draggableBlocked = false;

        public string GetName() => null;

        public void OnGazeEnter(IGazeRay gazeRay)
        {
            SetDraggableBlockedState(draggableBlocked: true);
        }

        public void OnGazeExit(IGazeRay gazeRay)
        {
            SetDraggableBlockedState(draggableBlocked: false);
        }

        private void SetDraggableBlockedState(bool draggableBlocked)
        {
            if (_draggableAnnotationHandler != null)
            {
                _draggableBlocked = draggableBlocked;
                _draggableAnnotationHandler.SetDraggableBlockedState(_draggableBlocked);
            }
        }

        private void OnDisable()
        {
            // Disabling this component while it is blocking releases the handler, so the handler
            // does not stay blocked.
            if (_draggableBlocked)
            {
                SetDraggableBlockedState(false);
            }

        }
    }
}
