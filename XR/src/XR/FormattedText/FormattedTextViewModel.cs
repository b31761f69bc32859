using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.General;

namespace XR.FormattedText
{
    /// <summary>
    /// Renders a list of text parts into its content: a heading text or an image per part, made
    /// from the prefabs. Images are read from the package zip given to Initialise.
    /// </summary>
    public class FormattedTextViewModel : MonoBehaviour
    {
        [SerializeField] private Transform _content = null;
        [SerializeField] private TextMeshProUGUI _headerOnePrefab = null;
        [SerializeField] private Image _imagePrefab = null;

        private readonly List<GameObject> _renderedParts = new List<GameObject>();
        private string _zipFileName;

        public void Initialise(string zipFileName)
        {
            _zipFileName = zipFileName;
        }

        /// <summary>
        /// Replaces the shown parts with these; parts of other kinds are skipped.
        /// </summary>
        public void RenderText(List<TextPart> parts)
        {
            Clear();
            Transform content = _content != null ? _content : transform;
            foreach (var part in parts)
            {
                if (part is TextPartHeaderOne header && _headerOnePrefab != null)
                {
                    var text = Instantiate(_headerOnePrefab, content);
                    text.text = header.Text;
                    _renderedParts.Add(text.gameObject);
                }
                else if (part is TextPartImage imagePart && _imagePrefab != null)
                {
                    var image = Instantiate(_imagePrefab, content);
                    image.sprite = ZipUtilities.ImageToSprite(_zipFileName, imagePart.FileName);
                    image.rectTransform.sizeDelta = new Vector2(image.rectTransform.sizeDelta.x, imagePart.Height);
                    _renderedParts.Add(image.gameObject);
                }
            }
        }

        public void Clear()
        {
            foreach (var part in _renderedParts)
            {
                Destroy(part);
            }
            _renderedParts.Clear();
        }
    }
}
