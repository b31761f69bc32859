/*
 * Fades a CanvasGroup through four timed stages driven by Update: a delay, a SmoothStep fade-in, a
 * hold and a fade-out. At the end it deactivates itself and raises OnCompleted. SetFadeOut(false)
 * keeps the splash fully visible in the hold stage until fade-out is allowed again.
 */
using UnityEngine;
using UnityEngine.Events;

namespace XR.StartUp
{
    [RequireComponent(typeof(CanvasGroup))]
    public class SplashViewModel : MonoBehaviour
    {
        [SerializeField] float delayTime = 0.5f;
        [SerializeField] float inTime = 0.5f;
        [SerializeField] float pauseTime = 1f;
        [SerializeField] float outTime = 1f;

        CanvasGroup _canvasGroup;

        /// <summary>
        /// Stage 0 is the delay, 1 the fade-in, 2 the hold and 3 the fade-out; _value is the
        /// elapsed fraction of the current stage.
        /// </summary>
        int _stage;
        float _baseTime;
        float _value;

        bool _canFadeOut = true;

        public System.Action OnCompleted;

        public void SetFadeOut(bool canFadeOut)
        {
            _canFadeOut = canFadeOut;
        }

        void Awake()
        {
            _canvasGroup = GetComponent<CanvasGroup>();
        }

        void Start()
        {
            _baseTime = Time.time;
            _stage = 0;
        }

        void Update()
        {
            switch (_stage)
            {
                case 0:
                    {
                        // Alpha is not written during the delay, so the CanvasGroup keeps its
                        // starting alpha.
                        _value = (Time.time - _baseTime) / delayTime;
                        if (_value >= 1f)
                        {
                            _baseTime = Time.time;
                            _stage++;
                        }
                        break;
                    }
                case 1:
                    {
                        _value = (Time.time - _baseTime) / inTime;
                        if (_value >= 1f)
                        {
                            _baseTime = Time.time;
                            // Clamped so the final fade-in frame sets alpha to exactly 1.
                            _value = 1f;
                            _stage++;
                        }
                        // SmoothStep eases the fade; for example, a _value of 0.25 gives an alpha
                        // of 0.15625.
                        _canvasGroup.alpha = Mathf.SmoothStep(0f, 1f, _value);
                        break;
                    }
                case 2:
                    {
                        _value = (Time.time - _baseTime) / pauseTime;
                        // The hold continues past pauseTime for as long as fading out is disabled.
                        if (_value >= 1f && _canFadeOut)
                        {
                            _baseTime = Time.time;
                            _stage++;
                        }
                        break;
                    }
                case 3:
                    {
                        _value = (Time.time - _baseTime) / outTime;
                        if (_value >= 1f)
                        {
                            // Deactivating stops further Update calls, so OnCompleted is raised
                            // once.
                            gameObject.SetActive(false);
                            if (OnCompleted != null)
                            {
                                OnCompleted();
                            }
                        }
                        else
                        {
                            _canvasGroup.alpha = Mathf.SmoothStep(1f, 0f, _value);
                        }
                        break;
                    }
                default:
                    break;
            }
        }
    }
}
