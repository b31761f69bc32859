/*
 * Sets the scene lighting once at Start from the QualityManager registered in Managers, so later
 * quality changes don't affect it. A lower level index means higher quality; with a threshold of
 * 1, levels 0 and 1 enable the high-quality light as the sun and use flat ambient, and other
 * levels use trilight ambient.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace XR.General
{
    public class LightingManager : MonoBehaviour
    {

        [FormerlySerializedAs("HighQualityLights")]
        [SerializeField] private GameObject _highQualityLights;
        [FormerlySerializedAs("qualityLevel")]
        [SerializeField] private int _qualityLevel;

        [FormerlySerializedAs("ambientColour")]
        [SerializeField] private Color _ambientColour = Color.white;

        void Start()
        {
            if (Managers.Get<QualityManager>().Level <= _qualityLevel)
            {
                _highQualityLights.SetActive(true);
                RenderSettings.sun = _highQualityLights.GetComponent<Light>();
                RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
                RenderSettings.ambientLight = _ambientColour;
            }
            else
            {
                _highQualityLights.SetActive(false);
                RenderSettings.sun = null;
                RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
                RenderSettings.ambientSkyColor = Color.white;
            }
        }

    }
}
