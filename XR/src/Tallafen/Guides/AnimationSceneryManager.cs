/*
 * Toggles between the full scene and a stripped-down view for watching guide animations, behind a
 * one-second fade to black. The button or SetHideSceneryStateOn starts a hide or show coroutine.
 * Each one fades out (through IRFade in VR, otherwise through the gaze manager's fade image) and
 * waits a second. It then switches root objects, component children, the skybox and non-animated
 * guide objects off or on, fades back in and re-enables the button. IsHidingScenery records the
 * target state, and the hidden children of BaseComponentManager are kept in a list so the show
 * routine restores that exact set.
 */
using System.Collections;
using System.Collections.Generic;
using Tallafen.Guides.Utility;
using Tallafen.ProductionLayout;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using XR.General;

namespace Tallafen.Guides
{
    public class AnimationSceneryManager : MonoBehaviour
    {
        [SerializeField] private Button _hideShowSceneryButton;
        [SerializeField] private Material _alternativeSkybox;

        private Material _defaultSkybox;
        private Image _fadeCanvas;
        private List<GameObject> _hiddenObjects = new List<GameObject>();
        
        public static AnimationSceneryManager Instance { get; private set; }
        public bool IsHidingScenery { get; private set; }


        /// <summary>
        /// Acts only on a real change of state, so repeated calls with the same value do nothing.
        /// The button is disabled in both branches and is re-enabled only at the end of the
        /// coroutine, so no second toggle can start while a fade is running.
        /// </summary>
        public void SetHideSceneryStateOn(bool isOn)
        {
            if (isOn && !IsHidingScenery)
            {
                IsHidingScenery = true;
                StartCoroutine(HideSceneryRoutine());
                _hideShowSceneryButton.enabled = false;
            }
            else if (!isOn && IsHidingScenery)
            {
                StartCoroutine(ShowSceneryRoutine());
                IsHidingScenery = false;
                _hideShowSceneryButton.enabled = false;
            }
        }

        /// <summary>
        /// If the panel closes while the scenery is hidden, the scene is brought back.
        /// </summary>
        public void OnAnimationPanelClosed()
        {
            if (IsHidingScenery)
            {
                SetHideSceneryStateOn(false);
            }
        }

        private IEnumerator HideSceneryRoutine()
        {
            if (PlatformHandler.IsVR)
            {
                IRFade.Instance.FadeToColorOverTime(Color.black, 1f);
            }
            else
            {
                // The fade coroutine is started without being awaited, so it runs alongside the
                // one-second wait below and objects are switched off once the image is opaque.
                StartCoroutine(FadeFromTo(0f, 1f,1f));
                BaseGazeManager.Instance.SetFadeCanvasState(true);
            }

            yield return new WaitForSeconds(1f);
            
            // Deactivate the experience
            Scene currentScene = SceneManager.GetActiveScene();

            foreach (var rootGameObject in currentScene.GetRootGameObjects())
            {
                // Roots with these four names are left alone. ShowSceneryRoutine skips the same
                // names, so neither routine toggles them.
                if (rootGameObject.name != "Light Probe Group" && 
                    rootGameObject.name != "SceneManager" && 
                    rootGameObject.name != "Teleport" &&
                    rootGameObject.name != "OvrAvatarSDKManager")
                {
                    rootGameObject.SetActive(false);
                }
            }

            // this is a bit crazy, but for some reason transform root serialization fails in game - this is a catch all to remove all root objects
            foreach (Transform t in BaseComponentManager.Instance.transform)
            {
                // Only these children are recorded, because the show routine reactivates exactly
                // this set and then clears the list.
                _hiddenObjects.Add(t.gameObject);
                t.gameObject.SetActive(false);
               
            }
            
            
            RenderSettings.skybox = _alternativeSkybox;

            // Animated models stay visible. Every other loaded guide object is hidden here and
            // shown again by the same type test in the show routine.
            foreach (var obj in GuideModelsManager.Instance.LoadedObjects)
            {
                if (obj.ObjectType != GuideObjectType.AnimatedModel)
                {
                    obj.gameObject.SetActive(false);
                }
            }

            if (PlatformHandler.IsVR)
            {
                Color transparentBlack = new Color(0,0,0,0);
                IRFade.Instance.FadeToColorOverTime(transparentBlack, 1f);
            }
            else
            {
                // Here the routine waits until the image is transparent before turning its canvas
                // off and re-enabling the button.
                yield return StartCoroutine(FadeFromTo(1f, 0f, 1f));
                BaseGazeManager.Instance.SetFadeCanvasState(false);
            }

            _hideShowSceneryButton.enabled = true;
        }
        
        /// <summary>
        /// Fades the image's alpha from startValue to endValue over time seconds and keeps its RGB.
        /// t grows by Time.deltaTime / time each frame, so with time 1 at 60 frames per second it
        /// steps about 0.0167 and takes about 60 frames. The last assignment sets the exact end
        /// value, which the loop stops short of.
        /// </summary>
        private IEnumerator FadeFromTo(float startValue, float endValue, float time)
        {
            _fadeCanvas.color = new Color(_fadeCanvas.color.r, _fadeCanvas.color.g, _fadeCanvas.color.b, startValue);
            float alpha = _fadeCanvas.color.a;
            
            for (var t = 0f; t < 1; t += Time.deltaTime / time)
            {
                _fadeCanvas.color = new Color(_fadeCanvas.color.r, _fadeCanvas.color.g, _fadeCanvas.color.b, Mathf.Lerp(alpha, endValue, t));
                yield return null;
            }
            _fadeCanvas.color = new Color(_fadeCanvas.color.r, _fadeCanvas.color.g, _fadeCanvas.color.b, endValue);
        }
        
        private IEnumerator ShowSceneryRoutine()
        {
            if (PlatformHandler.IsVR)
            {
                IRFade.Instance.FadeToColorOverTime(Color.black, 1f);
            }
            else
            {
                StartCoroutine(FadeFromTo(0f, 1f,1f));
                BaseGazeManager.Instance.SetFadeCanvasState(true);
            }

            yield return new WaitForSeconds(1f);
            
            // Reactivate the experience
            Scene currentScene = SceneManager.GetActiveScene();
            
            foreach (var rootGameObject in currentScene.GetRootGameObjects())
            {
                if (rootGameObject.name != "Light Probe Group" && 
                    rootGameObject.name != "SceneManager" && 
                    rootGameObject.name != "Teleport" &&
                    rootGameObject.name != "OvrAvatarSDKManager")
                {
                    rootGameObject.SetActive(true);
                }

            }
            
            // Restores the component children recorded by the hide routine, then empties the list
            // so the next hide starts fresh.
            foreach (GameObject obj in _hiddenObjects)
            {
                obj.gameObject.SetActive(true);
            }
            _hiddenObjects.Clear();
            RenderSettings.skybox = _defaultSkybox;

            foreach (var obj in GuideModelsManager.Instance.LoadedObjects)
            {
                if (obj.ObjectType != GuideObjectType.AnimatedModel)
                {
                    obj.gameObject.SetActive(true);
                }
            }

            if (PlatformHandler.IsVR)
            {
                Color transparentBlack = new Color(0,0,0,0);
                IRFade.Instance.FadeToColorOverTime(transparentBlack, 1f);
            }
            else
            {
                yield return StartCoroutine(FadeFromTo(1f, 0f, 1f));
                BaseGazeManager.Instance.SetFadeCanvasState(false);
                // The image is left opaque while its canvas is off. FadeFromTo sets its own
                // starting alpha, so the next fade does not depend on this value.
                _fadeCanvas.color = new Color(_fadeCanvas.color.r, _fadeCanvas.color.g, _fadeCanvas.color.b, 1f);
            }
            
            _hideShowSceneryButton.enabled = true;
        }

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            IsHidingScenery = false;
            _defaultSkybox = RenderSettings.skybox;

            _hideShowSceneryButton.onClick.AddListener(() => SetHideSceneryStateOn(!IsHidingScenery));

            // _fadeCanvas is looked up only outside VR, which matches the routines' use of it only
            // in their non-VR branches.
            if (!PlatformHandler.IsVR)
            {
                _fadeCanvas = BaseGazeManager.Instance.FadeCanvas.GetComponentInChildren<Image>();
            }
        }
    }
}
