/*
 * Image panel variant whose button opens the stored sprite and name in MediaViewer.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides
{
    public class GuidesImagePanelRE : GuidesImagePanel
    {
        [Header("RE")]
        [SerializeField] private Button _maximiseButton;

        public override Task Initialise(Sprite sprite, GuidesMediaItem mediaItem, bool isLarge)
        {
            base.Initialise(sprite, mediaItem, isLarge);

            _maximiseButton.onClick.AddListener(() => Maximise());
            // Large panels use the sprite's pixel size. Others get a fixed width of 500 and keep
            // the sprite height, so a 1024x768 sprite becomes 500x768.
            _image.GetComponent<RectTransform>().sizeDelta = isLarge ? sprite.rect.size : new Vector2(500, sprite.rect.size.y);
            return Task.FromResult(true);
        }

        public override void Maximise()
        {
            MediaViewer.Instance.ShowImage(_sprite, _mediaItem.Name);
        }
    }
}
