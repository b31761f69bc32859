using System.Collections.Generic;
using UnityEngine;
using XR.General;

namespace Tallafen.Guides.Ghosts
{
    public class GhostMatHandler : MonoBehaviour
    {
        public float PULSE_SPEED = 0.2f;
        private Dictionary<Renderer, Material> _materialsDict = new Dictionary<Renderer, Material>();
        //The timer that drives the pulse. Only applied to the materials when visuals are enabled.
        private float _updateTime;
        //The current value of the timer as it is transformed on the animation curve
        private float _currentPulseValue;

        /// <summary>
        /// A colour times 1.5 makes HDR emission, with channels above 1.
        /// </summary>
        private Color _emissionColor = new Color(0f, 1f, 1f) * 1.5f;

        private GhostVisuals _ghostVisuals;
        private AnimationCurve _pulseCurve;
        //The matrerial pulses between 0.01 and 0.15

        private const float ALPHA_MIN = 0.01f;
        private const float ALPHA_MAX = 0.15f;
        //The emission pulses from 1 to 0.3
        private const float EMISSION_MIN = 1f;
        /// <summary>
        /// MIN is larger than MAX, so the glow fades as alpha rises; a pulse value of 1 gives
        /// emission 0.3 and alpha 0.15.
        /// </summary>
        private const float EMISSION_MAX = 0.3f;

        private bool _useGlowPulse;

        public void Initialise(GhostVisuals visuals, bool useGlowPulse)
        {
            _ghostVisuals = visuals;
            _pulseCurve = BaseGlobalMaterialsManager.Instance.PulseCurve;
            _useGlowPulse = useGlowPulse;
            PrepareRenderers();
        }
        //Changes all of the renderers to have the correct blend mode, enables emission, and then sets up the 
        //system of pulses
        private void PrepareRenderers()
        {
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                //Avoid AxisHandles children, but if the object is already on the layer its part of, keep it on the layer
                if (renderer.gameObject.layer == LayerMask.NameToLayer("CADModel"))
                {
                    foreach (Material mat in renderer.materials)
                    {
                        // Each material is copied, so the shared originals are never changed by
                        // the pulse.
                        Material newMat = new Material(mat);
                        if(_useGlowPulse)
                        {
                            //Render mode 3 is transparent
                            newMat.SetFloat("_Mode", 3);
                            //SrcBlend is SrcAlpha
                            newMat.SetInt("_SrcBlend", 5);
                            //DstBlend is OneMinusSrcAlpha
                            newMat.SetInt("_DstBlend", 10);
                            newMat.renderQueue = 3000;
                            newMat.SetColor("_Color", newMat.GetColor("_Color") * 1.5f);
                            newMat.EnableKeyword("_EMISSION");
                        }
                        // The dictionary is keyed by renderer, so Add throws if a CADModel
                        // renderer has more than one material or if this method runs twice on the
                        // same object.
                        _materialsDict.Add(renderer, newMat);
                        renderer.material = newMat;
                        renderer.UpdateGIMaterials();
                    }
                }
            }
        }

        private void Update()
        {
            // The timer keeps running while the visuals are off, so the pulse picks up mid-cycle
            // when they come back on.
            _updateTime += Time.deltaTime * PULSE_SPEED;
            //We travel along the pulse curve using the time instead of trying to create a look that way
            _currentPulseValue = _pulseCurve.Evaluate(_updateTime);
            if (_ghostVisuals.VisualsEnabled)
            {
                foreach (var keyValuePair in _materialsDict)
                {
                    //The object being edited
                    Material mat = keyValuePair.Value;
                    Color color = mat.GetColor("_Color");
                    //Alpha between 0.15 and 0.01, and then we set
                    mat.SetColor("_Color", new Color(color.r, color.g, color.b, GetAlphaValueForPulse()));
                            
                    if (_useGlowPulse)
                    {
                        //We need to multiply colors by float, not vice versa
                        Color emissiveColorForPulse = new Color(_emissionColor.r, _emissionColor.g, _emissionColor.b) * GetEmissionValueForPulse();
                        mat.SetColor("_EmissionColor", emissiveColorForPulse);
                    }
                }
            }
        }

        private float GetAlphaValueForPulse()
        {
            return Mathf.Lerp(ALPHA_MIN, ALPHA_MAX, _currentPulseValue);
        }

        private float GetEmissionValueForPulse()
        {
            return Mathf.Lerp(EMISSION_MIN, EMISSION_MAX, _currentPulseValue);
        }
    }
}
