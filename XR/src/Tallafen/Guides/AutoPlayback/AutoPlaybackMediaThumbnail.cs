/*
 * Thumbnail for one media item: clicking it opens the item full size, and a hover image shows
 * while the pointer is over it. OnPointerEnter and OnPointerExit take BaseEventData so they can be
 * bound as EventTrigger entries.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tallafen.Guides.AutoPlayback
{
    public class AutoPlaybackMediaThumbnail : MonoBehaviour
    {
        [SerializeField]
        private GameObject _thumbnailObject;

        [SerializeField]
        private EventTrigger _buttonEventTrigger;

        [SerializeField]
        private Button _thumbnailButton;

        [SerializeField]
        private Image _thumbnailImage;

        [SerializeField]
        private GameObject _onHoverImage;

        /// <summary>
        /// Each call adds another click listener, so it should run only once per thumbnail; the
        /// thumbnail starts hidden.
        /// </summary>
        public void InitialiseThumbnail(GuidesMediaItem media)
        {
            _thumbnailImage.sprite = media.Thumbnail;
            _thumbnailImage.preserveAspect = true;

            _thumbnailButton.onClick.AddListener(() =>
            {
                media.Maximise();
            });

            SetThumbnailActiveState(false);
        }

        public void SetThumbnailActiveState(bool active)
        {
            _thumbnailObject.SetActive(active);
        }
        
        public void OnPointerEnter(BaseEventData eventData)
        {
            _onHoverImage.SetActive(true);
        }

        public void OnPointerExit(BaseEventData eventData)
        {
            _onHoverImage.SetActive(false);
        }
    }
}
