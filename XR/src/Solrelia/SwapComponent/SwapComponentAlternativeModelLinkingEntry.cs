using XR.External;
using XR.UI;
using System;
using TMPro;
using UnityEngine.UI;
using UnityEngine;

namespace Solrelia.SwapComponent
{
    /// <summary>
    /// The component used by a singular entry in the alternative model linking panel. Contains an image, text, and highlighting object to help identify if it's been linked.
    /// </summary>
    public class SwapComponentAlternativeModelLinkingEntry : MonoBehaviour
    {
        [SerializeField]
        private GameObject _alternateModelBackingImage;
        [SerializeField]
        private Image _alternateModelImage;
        [SerializeField]
        private TextMeshProUGUI _alternateModelNameText;
        [SerializeField]
        private GameObject _linkedAlternativeModelImage;

        private FileCacheManager _cacheManager;

        private CADFile _alternativeModelCADFile;

        private Action<CADFile, bool> _onAlternativeLinkingSelectedCallback;

        private bool _linked;

        /// <summary>
        /// Sets the properties of an alternative model entry to be used if it is selected.
        /// </summary>
        /// <param name="cadFile"></param>
        /// <param name="alternativeLinkingSelectedCallback"></param>
        /// <param name="isAlreadyLinked"></param>
        public void SetAlternativeModelLinkingProperties(CADFile cadFile, Action<CADFile, bool> alternativeLinkingSelectedCallback, bool isAlreadyLinked = false)
        {
            _alternativeModelCADFile = cadFile;
            _linked = isAlreadyLinked;
            SetUIElements();

            if (_cacheManager == null)
                _cacheManager = XR.General.Managers.Get<FileCacheManager>();

            _cacheManager.GetFileCachedStatus(cadFile);
            _onAlternativeLinkingSelectedCallback = alternativeLinkingSelectedCallback;
        }

        /// <summary>
        /// Performs actions associated with if an alternative linking is selected.
        /// </summary>
        public void AlternativeModelSelected()
        {
            // Each tap flips the link, and the indicator is updated before the callback so the
            // panel already shows the new state.
            _linked = !_linked;
            _linkedAlternativeModelImage.SetActive(_linked);
            _onAlternativeLinkingSelectedCallback.Invoke(_alternativeModelCADFile, _linked);
        }

        /// <summary>
        /// In the event that the graphic was not cached to show with the alternative, will show the backing placeholder graphic with the name instead.
        /// </summary>
        private void SetUIElements()
        {
            if (_alternativeModelCADFile.HasImage)
            {
                _alternateModelImage.sprite = _alternativeModelCADFile.ImageSprite;
                _alternateModelImage.gameObject.SetActive(true);
                _alternateModelBackingImage.SetActive(false);
            }
            else
            {
                _alternateModelBackingImage.SetActive(true);
                _alternateModelImage.gameObject.SetActive(false);
            }

            _alternateModelNameText.text = _alternativeModelCADFile.Name;
            // Shows the tick for entries created as already linked.
            _linkedAlternativeModelImage.SetActive(_linked);
        }
    }
}
