/*
 * Shows and hides a placed comment's canvas on hover when its visibility is VisibleOnHover.
 * Entering starts a 0.2 second countdown before the canvas shows, and leaving starts a 0.5 second
 * countdown before it hides. While the pointer is over the draggable annotation panel, opening
 * skips its wait and closing stops: OnPointerExit is subscribed to the panel's exit event, so
 * leaving the panel starts the close countdown again.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using XR.General;

namespace Comments
{
    public class PlacedCommentPopUpHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField]
        private BasePlacedComment _placedComment;

        [SerializeField]
        private DraggableAnnotationHandler _draggableAnnotationHandler;

        private const float TOTAL_POP_UP_TIME = 0.2f;
        private const float POP_UP_REMAIN_OPEN_TIME = 0.5f;
        
        private bool _popUpActive;
        private bool _isSubscribedToOnPointerExit;
        private float _timeUntilPopUpOpens;
        private float _timeUntilPopUpCloses;

        public bool IsHovered;

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Repeated enters are ignored, and nothing starts while the component is inactive,
            // since a coroutine cannot be started then.
            if (!IsHovered && isActiveAndEnabled)
            {
                IsHovered = true;
                _timeUntilPopUpOpens = TOTAL_POP_UP_TIME;
                StartCoroutine(OpenPopUpCountdown());
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (_isSubscribedToOnPointerExit)
            {
                _draggableAnnotationHandler.PointerExitedPanel -= OnPointerExit;
                _isSubscribedToOnPointerExit = false;
            }

            IsHovered = false;

            // If the canvas never opened, clearing IsHovered is enough to end the open countdown.
            if (_popUpActive == true)
            {
                _timeUntilPopUpCloses = POP_UP_REMAIN_OPEN_TIME;
                StartCoroutine(ClosePopUpCountdown());
            }
        }
        
        private IEnumerator OpenPopUpCountdown()
        {
            while (IsHovered && !_popUpActive)
            {
                // Counts down once per frame, about 12 frames at 60 fps; hovering the annotation
                // panel skips the rest of the wait.
                if (_timeUntilPopUpOpens > 0 && !_draggableAnnotationHandler.IsHoveredOver)
                {
                    _timeUntilPopUpOpens -= Time.deltaTime;
                    yield return null;
                    continue;
                }

                // Under any other mode the loop keeps waiting while hovered, so a switch to
                // VisibleOnHover mid-hover still opens the canvas.
                if (_placedComment.CurrentVisibilitySetting == PlacedCommentsVisibility.VisibleOnHover)
                {
                    _placedComment.DisplayCanvas(true);
                    _popUpActive = true;
                    continue;
                }

                yield return null;
            }
        }

        private IEnumerator ClosePopUpCountdown()
        {
            while (!IsHovered && _popUpActive)
            {
                // The coroutine ends with the canvas still open; the flag stops a second
                // subscription, and OnPointerExit removes it.
                if (_draggableAnnotationHandler.IsHoveredOver && !_isSubscribedToOnPointerExit)
                {
                    _draggableAnnotationHandler.PointerExitedPanel += OnPointerExit;
                    _isSubscribedToOnPointerExit = true;
                    yield break;
                }

                if (_timeUntilPopUpCloses > 0)
                {
                    _timeUntilPopUpCloses -= Time.deltaTime;
                    yield return null;
                    continue;
                }

                // As when opening, other modes leave the canvas alone and the loop keeps waiting
                // until the pointer returns.
                if (_placedComment.CurrentVisibilitySetting == PlacedCommentsVisibility.VisibleOnHover)
                {
                    _placedComment.DisplayCanvas(false);
                    _popUpActive = false;
                    continue;
                }

                yield return null;
            }
        }
    }
}
