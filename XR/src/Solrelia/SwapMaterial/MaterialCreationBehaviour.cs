/*
 * Drives the material editor: sliders and a colour picker feed ChangeColourValues, which keeps an
 * opaque and a transparent preview material in step and shows whichever one matches the current
 * alpha. SaveMaterial copies the shown preview into CustomMaterialsBehaviour under the typed name
 * and briefly blocks the UI with a confirmation. EditCustomMaterial loads a copy of a stored
 * material into the preview and syncs the picker and sliders to it. Setup runs once, in Start or
 * on the first edit, whichever comes first.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

using XR.External;
using XR.General;

namespace Solrelia.SwapMaterial
{
    public class MaterialCreationBehaviour : MonoBehaviour
    {
        //Enum for slider properties to makes changing the material easier
        public enum MaterialPropertyType
        { 
            ColourR,
            ColourG,
            ColourB,
            ColourA,
            Metallic,
            Smoothness
        }

        [SerializeField]
        private ColorPicker _colorPicker;

        [SerializeField]
        private CustomMaterialsBehaviour _customMaterialsBehaviour;

        [SerializeField]
        private MeshRenderer _exampleMaterialRenderer;

        [SerializeField]
        private GameObject _saveButton;
        
        [Header("UI Elements")]
        [SerializeField]
        private TMP_InputField _materialName;
        [SerializeField]
        private Slider _metallicSlider;
        [SerializeField]
        private Slider _smoothnessSlider;
        [SerializeField]
        private CanvasGroup _mainUICanvasGroup;
        [Header("Blocking Panel")]
        [SerializeField]
        private GameObject _blockingPanel;
        [SerializeField]
        private TextMeshProUGUI _blockingPanelMessageText;
        [SerializeField]
        private float _savedMessageDisplayTime = 1.25f;

        /// <summary>
        /// ChangeColourValues applies every change to both previews, so swapping between them when
        /// alpha changes keeps the other settings.
        /// </summary>
        private Material _currentExampleOpaqueMaterial;
        private Material _currentExampleTransparentMaterial;

        private Color _currentMaterialColour = Color.white;
        /// <summary>
        /// True while alpha is not exactly 1; decides which preview is shown and which one
        /// SaveMaterial copies.
        /// </summary>
        private bool _isTransparentMaterial = false;

        /// <summary>
        /// Guards InitializeDefaultProperties so the colour picker listener is added only once.
        /// </summary>
        private bool _initialized = false;

        private Coroutine _savedMessageCoroutine;

        /// <summary>
        /// Called from <see cref="MaterialColourSliderBehaviour"/>, changes the value of the property type associated with the slider the changed
        /// </summary>
        /// <param name="property">The property associated with the slider that was changed</param>
        /// <param name="value">The value of the slider</param>
        public void ChangeColourValues(MaterialPropertyType property, float value)
        {
            // Sliders report values from 0 to 255, so 178 becomes about 0.698;
            // OnColorPickerValueChanged multiplies by 255 before calling so its values fit this
            // scale.
            value /= 255.0f;
            switch (property)
            {
                case MaterialPropertyType.ColourR:
                    _currentMaterialColour.r = value;
                    break;
                case MaterialPropertyType.ColourG:
                    _currentMaterialColour.g = value;
                    break;
                case MaterialPropertyType.ColourB:
                    _currentMaterialColour.b = value;
                    break;
                case MaterialPropertyType.ColourA:
                    // Only exactly 1 counts as opaque. Moving alpha from 255 to 254 (0.996)
                    // switches the renderer to the transparent preview, and moving it back to 255
                    // switches it back.
                    if (_isTransparentMaterial && value == 1)
                    {
                        _isTransparentMaterial = false;
                        _exampleMaterialRenderer.sharedMaterial = _currentExampleOpaqueMaterial;
                    }
                    else if (!_isTransparentMaterial && value != 1)
                    {
                        _isTransparentMaterial = true;
                        _exampleMaterialRenderer.sharedMaterial = _currentExampleTransparentMaterial;
                    }
                    _currentMaterialColour.a = value;
                    break;
                case MaterialPropertyType.Metallic:
                    // Set on both previews so the value survives a later swap between opaque and
                    // transparent.
                    _currentExampleOpaqueMaterial.SetFloat("_Metallic", value);
                    _currentExampleTransparentMaterial.SetFloat("_Metallic", value);
                    break;
                case MaterialPropertyType.Smoothness:
                    // A shader may call smoothness _Glossiness or _Smoothness; every one of these
                    // names a preview has is set.
                    if(_currentExampleOpaqueMaterial.HasProperty("_Glossiness"))
                    {
                        _currentExampleOpaqueMaterial.SetFloat("_Glossiness", value);
                    }
                    if (_currentExampleTransparentMaterial.HasProperty("_Glossiness"))
                    {
                        _currentExampleTransparentMaterial.SetFloat("_Glossiness", value);
                    }
                    if (_currentExampleOpaqueMaterial.HasProperty("_Smoothness"))
                    {
                        _currentExampleOpaqueMaterial.SetFloat("_Smoothness", value);
                    }
                    if (_currentExampleTransparentMaterial.HasProperty("_Smoothness"))
                    {
                        _currentExampleTransparentMaterial.SetFloat("_Smoothness", value);
                    }
                    break;
            }

            // The full colour is written again after every property change, to _BaseColor if the
            // shader has it and to _Color otherwise.
            if (_currentExampleOpaqueMaterial.HasProperty("_BaseColor"))
            {
                _currentExampleOpaqueMaterial.SetColor("_BaseColor", _currentMaterialColour);
            }
            else
            {
                _currentExampleOpaqueMaterial.SetColor("_Color", _currentMaterialColour);
            }

            if (_currentExampleTransparentMaterial.HasProperty("_BaseColor"))
            {
                _currentExampleTransparentMaterial.SetColor("_BaseColor", _currentMaterialColour);
            }
            else
            {
                _currentExampleTransparentMaterial.SetColor("_Color", _currentMaterialColour);
            }
        }

        /// <summary>
        /// Called from the save button inside of <see cref="MaterialCreationBehaviour"/>, adds and saves the new custom material to the local store
        /// </summary>
        public void SaveMaterial()
        {
            Debug.LogWarning("Saving Custom Material");
            string materialName = _materialName.text;
            //Create a new material with the name entered for ease and safety
            Material copyMaterial = new Material(_isTransparentMaterial ? _currentExampleTransparentMaterial : _currentExampleOpaqueMaterial);
            copyMaterial.name = materialName;
            // AddCustomMaterial returns true when the name already existed, which chooses the
            // overwritten message. The preview stays editable because what was stored is a
            // separate copy.
            if (_customMaterialsBehaviour.AddCustomMaterial(materialName, copyMaterial))
            {
                ShowSavedMessage(string.Format("Custom Material Overwritten\n<b>{0}</b>", materialName));
            }
            else
            {
                ShowSavedMessage(string.Format("New Custom Material Saved\n<b>{0}</b>", materialName));
            }
        }

        public void CustomMaterialNameChanged()
        {
            // Both previews take the typed name so either one can be shown under it.
            _currentExampleOpaqueMaterial.name = _materialName.text;
            _currentExampleTransparentMaterial.name = _materialName.text;
        }

        public void SetSaveStatus(bool savePossible)
        {
            _saveButton.SetActive(savePossible);
        }

        public void EditCustomMaterial(Material customMaterial)
        {
            // Setup must come first so both previews and the picker listener exist; otherwise the
            // preview for the other alpha kind would be missing.
            if (!_initialized)
            {
                InitializeDefaultProperties();
            }

            _currentMaterialColour = customMaterial.color;
            // Only the preview matching the material's alpha is replaced with a copy; the other
            // preview keeps its earlier settings.
            if (customMaterial.color.a == 1)
            {
                _currentExampleOpaqueMaterial = new Material(customMaterial);
                _exampleMaterialRenderer.sharedMaterial = _currentExampleOpaqueMaterial;
                _isTransparentMaterial = false;
            }
            else
            {
                _currentExampleTransparentMaterial = new Material(customMaterial);
                _exampleMaterialRenderer.sharedMaterial = _currentExampleTransparentMaterial;
                _isTransparentMaterial = true;
            }

            // The colour is stored before the picker is updated, so if setting CurrentColor raises
            // onValueChanged, OnColorPickerValueChanged finds no channel that differs and changes
            // nothing.
            _colorPicker.CurrentColor = _currentMaterialColour;

            _materialName.text = _exampleMaterialRenderer.sharedMaterial.name;
            // Stored values run from 0 to 1 and the sliders from 0 to 255, so a metallic value of
            // 0.5 shows as 127.5.
            _metallicSlider.value = _exampleMaterialRenderer.sharedMaterial.GetFloat("_Metallic") * 255.0f;
            _smoothnessSlider.value = _exampleMaterialRenderer.sharedMaterial.GetFloat(_exampleMaterialRenderer.sharedMaterial.HasProperty("_Glossiness") ? "_Glossiness" : "_Smoothness") * 255.0f;
        }

        /// <summary>
        /// Initializes the default properties of the example material
        /// This should be called on Start, or before setting the example material
        /// </summary>
        private void InitializeDefaultProperties()
        {
            _currentExampleOpaqueMaterial = new Material(SwapMaterialManager.Instance.GetOpaqueMaterial);
            _currentExampleOpaqueMaterial.name = _materialName.text;

            _currentExampleTransparentMaterial = new Material(SwapMaterialManager.Instance.GetTransparentMaterial);
            _currentExampleTransparentMaterial.name = _materialName.text;

            _exampleMaterialRenderer.sharedMaterial = _currentExampleOpaqueMaterial;
            _currentExampleOpaqueMaterial.SetColor("_Color", _currentMaterialColour);
            // 0.69803921568 is 178 / 255, which matches the slider positions set below; these
            // defaults go only to the opaque preview.
            _currentExampleOpaqueMaterial.SetFloat("_Metallic", 0.69803921568f);
            _currentExampleOpaqueMaterial.SetFloat("_Glossiness", 0.69803921568f);

            _metallicSlider.value = 178;
            _smoothnessSlider.value = 178;

            // Adding the listener and then calling it with the picker's current colour brings
            // _currentMaterialColour and both previews in line with the picker.
            _colorPicker.onValueChanged.AddListener(OnColorPickerValueChanged);
            OnColorPickerValueChanged(_colorPicker.CurrentColor);
            _initialized = true;
        }

        private void OnColorPickerValueChanged(Color newColor)
        {
            // Only channels that changed are passed on, each multiplied by 255 because
            // ChangeColourValues divides by 255.
            if(_currentMaterialColour.r != newColor.r)
            {
                ChangeColourValues(MaterialPropertyType.ColourR, newColor.r * 255);
            }
            if (_currentMaterialColour.g != newColor.g)
            {
                ChangeColourValues(MaterialPropertyType.ColourG, newColor.g * 255);
            }
            if (_currentMaterialColour.b != newColor.b)
            {
                ChangeColourValues(MaterialPropertyType.ColourB, newColor.b * 255);
            }
            if (_currentMaterialColour.a != newColor.a)
            {
                ChangeColourValues(MaterialPropertyType.ColourA, newColor.a * 255);
            }
        }

        private void ShowSavedMessage(string message)
        {
            SetBlockingUIState(true);
            _blockingPanelMessageText.text = message;
            // Stopping a running timer keeps an earlier message's delay from hiding this new
            // message too soon.
            if(_savedMessageCoroutine != null)
            {
                StopCoroutine(_savedMessageCoroutine);
            }
            _savedMessageCoroutine = StartCoroutine(HideSavedMessageAfterDelay(_savedMessageDisplayTime));
        }

        private IEnumerator HideSavedMessageAfterDelay(float delayInSeconds)
        {
            yield return new WaitForSeconds(delayInSeconds);
            SetBlockingUIState(false);
            // Clearing the handle tells ShowSavedMessage and OnDisable that there is nothing left
            // to stop.
            _savedMessageCoroutine = null;
        }

        private void SetBlockingUIState(bool blocking)
        {
            _blockingPanel.SetActive(blocking);
            _mainUICanvasGroup.interactable = !blocking;
            // While blocked, the main UI is dimmed to half opacity and ignores input.
            _mainUICanvasGroup.alpha = blocking ? 0.5f : 1;
        }

        private void Start()
        {
            // EditCustomMaterial may already have run setup before Start is called.
            if(!_initialized)
            {
                InitializeDefaultProperties();
            }
        }
        
        private void OnEnable()
        {
            SetBlockingUIState(false);
        }

        private void OnDisable()
        {
            // Stopping the timer and unblocking here means that disabling the editor in the middle
            // of a message doesn't leave the UI dimmed and locked when it is enabled again.
            if (_savedMessageCoroutine != null)
            {
                StopCoroutine(_savedMessageCoroutine);
            }
            _savedMessageCoroutine = null;
            SetBlockingUIState(false);
        }
    }
}
