using XR.External;
using XR.UI;
using System;
using TMPro;
using UnityEngine.UI;
using UnityEngine;

namespace Solrelia.SwapComponent
{
    /// <summary>
    /// The component used by a singular entry in the alternative model selection panel. Contains an image and text to help identify the model.
    /// </summary>
    public class SwapComponentAlternativeModelEntry : MonoBehaviour
    {
        [SerializeField]
        private GameObject _alternateModelBackingImage;
        [SerializeField]
        private Image _alternateModelImage;
        [SerializeField]
        private TextMeshProUGUI _alternateModelNameText;
        [SerializeField]
        private GameObject _outlineGraphic;

        private FileCacheManager _cacheManager;

        private CADFile _alternativeModelCADFile;

        private int _alternativeModelIndex;

        private Action<CADFile, int> _onAlternativeSelectedCallback;

        /// <summary>
        /// Sets the properties of an alternative model entry to be used if it is selected.
        /// </summary>
        /// <param name="cadFile"></param>
        /// <param name="index"></param>
        /// <param name="alternativeSelectedCallback"></param>
        public void SetAlternativeModelProperties(CADFile cadFile, int index, Action<CADFile, int> alternativeSelectedCallback)
        {
            _alternativeModelCADFile = cadFile;
            // The UI is filled right after the CAD file is stored, since SetUIElements reads it.
            SetUIElements();

            if (_cacheManager == null)
                _cacheManager = XR.General.Managers.Get<FileCacheManager>();

            // Queries the cache status when the entry is set; the result is not used here.
            _cacheManager.GetFileCachedStatus(cadFile);
            _alternativeModelIndex = index;
            _onAlternativeSelectedCallback = alternativeSelectedCallback;
        }

        /// <summary>
        /// Performs actions associated with if an alternative is selected.
        /// </summary>
        public void AlternativeModelSelected()
        {
            // Throws if selected before SetAlternativeModelProperties has given a callback.
            _onAlternativeSelectedCallback.Invoke(_alternativeModelCADFile, _alternativeModelIndex);
        }

        /// <summary>
        /// Shows or hides the outline graphic, indicating if the alternative model is currently being shown in the layout or not.
        /// </summary>
        /// <param name="visibility"></param>
        public void SetOutlineGraphicVisibility(bool visibility)
        {
            _outlineGraphic.SetActive(visibility);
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
        }
    }
}
