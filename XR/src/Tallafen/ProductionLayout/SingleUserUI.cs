/*
 * A hand menu that appears a fixed distance in front of the main camera, fades in and out, and
 * keeps turning to face the camera. Enabling the object shows it automatically. Choosing a new
 * model closes it and disables Toggle for good.
 */
using System.Collections;
using UnityEngine;

namespace Tallafen.ProductionLayout
{
    public class SingleUserUI : MonoBehaviour, IToggleable
    {
        [SerializeField] private float menuOffset = 0.3f;
        [SerializeField] private CanvasGroup canvasGroup;

        public bool IsShowing { get; private set; }

        /// <summary>
        /// Set to false by CloseUI, after which Toggle does nothing.
        /// </summary>
        private bool _isMenuAvailable = true;

        private AnimationMode _animationMode = AnimationMode.None;
        private bool _isDisplayingMenu;
        private Transform _camera;

        private enum AnimationMode
        {
            None = 0,
            FadeIn,
            FadeOut
        }

        public void Toggle()
        {
            if (_isMenuAvailable == false)
            {
                return;
            }


            if (IsShowing)
            {
                IsShowing = false;
                StartCoroutine(FadeOut());
            }
            else
            {
                IsShowing = true;

                // Set the position & rotation
                transform.position = _camera.position + _camera.forward * menuOffset;
                transform.LookAt(_camera.position, Vector3.up);

                canvasGroup.alpha = 0f;
                gameObject.SetActive(true);
                StartCoroutine(FadeIn());
            }
        }

        public void ChooseModel()
        {
            if (ApplicationManager.Instance.HasChooseModelCheck == true)
            {
                // When a choose-model check exists, CloseUI is passed to it as the callback;
                // otherwise the menu closes at once.
                ApplicationManager.Instance.ChooseModelCheck(CloseUI);
            }
            else
            {
                CloseUI();
            }
        }

        private void CloseUI()
        {
            IsShowing = false;
            StartCoroutine(FadeOut());
            _isMenuAvailable = false;
            ApplicationManager.Instance.SetCurrentBaseCADFile(null);
            ApplicationManager.Instance.ShowModelSelection();
        }

        /// <summary>
        /// Starting a fade sets _animationMode, so an earlier fade coroutine sees the change on its
        /// next frame and exits. t grows by twice deltaTime, so a fade lasts about half a second.
        /// At t = 0.5, alpha is 1 − cos(π/4) ≈ 0.29. Lerp clamps values past t = 1.
        /// </summary>
        private IEnumerator FadeIn()
        {
            _animationMode = AnimationMode.FadeIn;
            float t = 0f;

            do
            {
                yield return null;

                if (_animationMode != AnimationMode.FadeIn)
                {
                    yield break;
                }

                t += Time.deltaTime * 2f;
                canvasGroup.alpha = Mathf.Lerp(0f, 1f, 1f - Mathf.Cos(t * Mathf.PI / 2));
            }
            while (t < 1f);

            _animationMode = AnimationMode.None;
        }

        private IEnumerator FadeOut()
        {
            _animationMode = AnimationMode.FadeOut;
            float t = 0f;

            do
            {
                yield return null;

                if (_animationMode != AnimationMode.FadeOut)
                {
                    yield break;
                }

                t += Time.deltaTime * 2f;
                // Alpha is 1 − sin(tπ/2), falling quickly at first. The object is deactivated when
                // the loop ends.
                canvasGroup.alpha = Mathf.Lerp(1f, 0f, Mathf.Sin(t * Mathf.PI / 2));
            }
            while (t < 1f);

            _animationMode = AnimationMode.None;
            gameObject.SetActive(false);
        }

        private void Awake()
        {
            _camera = Camera.main.transform;
        }

        /// <summary>
        /// Shows the menu whenever the object is enabled while not already showing.
        /// </summary>
        private void OnEnable()
        {
            if (IsShowing == false)
            {
                Toggle();
            }
        }

        private void Update()
        {
            // Eases the rotation toward facing the camera each frame, at a rate of five times
            // deltaTime.
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation((_camera.position - transform.position).normalized), Time.deltaTime * 5f);
        }
    }
}
