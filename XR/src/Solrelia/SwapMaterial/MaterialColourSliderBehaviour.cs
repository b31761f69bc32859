/*
 * Passes a slider's value, expected on a 0–255 scale, to MaterialCreationBehaviour together with
 * the property this slider is set to control.
 */
using UnityEngine;

namespace Solrelia.SwapMaterial
{
    public class MaterialColourSliderBehaviour : MonoBehaviour
    {
        [SerializeField]
        private MaterialCreationBehaviour.MaterialPropertyType _propertyType;

        [SerializeField]
        private MaterialCreationBehaviour _materialCreationBehaviour;

        public void OnSliderChanged(float value)
        {
            _materialCreationBehaviour.ChangeColourValues(_propertyType, value);
        }
    }
}
