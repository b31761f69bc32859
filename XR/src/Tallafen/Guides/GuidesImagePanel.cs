/*
 * Base class for panels that show one guide image. Initialise stores the sprite and media item for
 * subclasses, shows the sprite with its aspect kept, and sets the item's name as the title.
 * Subclasses supply Maximise and size the image from isLarge.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Threading.Tasks;

namespace Tallafen.Guides
{
    public abstract class GuidesImagePanel : PanelBehaviour
    {
        [Header("Image Panel")]
        [SerializeField] protected Image _image;
        [SerializeField] private TMP_Text _titleText;

        protected Sprite _sprite;
        protected GuidesMediaItem _mediaItem;

        public abstract void Maximise();

        public virtual Task Initialise(Sprite sprite, GuidesMediaItem mediaItem, bool isLarge)
        {
            _mediaItem = mediaItem;
            _sprite = sprite;
            _image.sprite = sprite;
            _image.preserveAspect = true;
            _titleText.text = mediaItem.Name;

            // Completes at once; the Task return type lets subclasses with async set-up override
            // it.
            return Task.FromResult(true);
        }
    }
}
