/*
 * Shows and hides the tool selection panel with a fade of its CanvasGroup. When showing, it clears
 * the button listeners, wires only the close button and fades in after activating the panel. When
 * hiding, it dismisses tooltips and fades out, deactivating the panel once the fade ends. Start
 * hides the panel at the outset.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

namespace Tallafen.Guides
{
    public class ToolSelectionPanel : MonoBehaviour
    {
        [SerializeField] private GameObject _toolSelectionPanel;
        [SerializeField] private CanvasGroup _canvasGroup;

        // Animations
        [SerializeField] private AnimationCurve _fadeInCurve;
        [SerializeField] private AnimationCurve _fadeOutCurve;

        // Hand tool selection
        [Header("Buttons")]
        [SerializeField] private Button _closeToolPanelButton;
        [SerializeField] private Button _handButton;
        [SerializeField] private Button _tweezersButton;
        [SerializeField] private Button _glueGunButton;

        private GestureManagerDesktop _gestureManager;

        /// <summary>
        /// Follows the GameObject's active state, which FadeIn sets at its start and FadeOut clears
        /// at its end.
        /// </summary>
        private bool _panelActive => _toolSelectionPanel.activeSelf;

        public void SetToolSelectionPanelActiveState(bool active)
        {
            if (_gestureManager == null)
            {
                // Looked up lazily on the first call rather than in Start.
                _gestureManager = XR.General.BaseGestureManager.Instance;
            }
            if (active)
            {
                AddButtonListeners();
                StartCoroutine(FadeIn());
            }
            else if (!active)
            {
                TooltipManagerDesktop.Instance.HideTooltip();
                StartCoroutine(FadeOut());
            }
        }

        private void AddButtonListeners()
        {
            // All four buttons are cleared before re-adding, so repeated shows do not stack the
            // close listener. The hand, tweezers and glue gun buttons end up with no listeners
            // here.
            _closeToolPanelButton.onClick.RemoveAllListeners();
            _handButton.onClick.RemoveAllListeners();
            _tweezersButton.onClick.RemoveAllListeners();
            _glueGunButton.onClick.RemoveAllListeners();
            // Closing goes through the same method, so it also hides tooltips and fades out.
            _closeToolPanelButton.onClick.AddListener(() => { SetToolSelectionPanelActiveState(false); });
        }

        private IEnumerator FadeIn()
        {
            float currentValue = _canvasGroup.alpha;
            float timeInc = 0f;
            float incTimeNeeded = 0.5f;

            _toolSelectionPanel.SetActive(true);

            do
            {
                // timeInc grows at 1.5 times real time, so reaching 0.5 takes about a third of a
                // second. The curve is sampled from near 0 up to 1 or just past it.
                timeInc += Time.deltaTime * 1.5f;
                _canvasGroup.alpha = Mathf.Lerp(0f, 1f, _fadeInCurve.Evaluate(timeInc / incTimeNeeded));
                yield return null;
            } while (timeInc < incTimeNeeded);

            // Forces the exact end alpha whatever value the curve gave on its last sample.
            _canvasGroup.alpha = 1f;
            _hidden = false;
        }

        private IEnumerator FadeOut()
        {
            float currentValue = _canvasGroup.alpha;
            float timeInc = 0f;
            float incTimeNeeded = 0.5f;

            do
            {
                timeInc += Time.deltaTime * 1.5f;
                // The fade-out curve's output is used directly as alpha, so it has to fall from 1
                // to 0 for the panel to fade out smoothly before the snap to 0.
                _canvasGroup.alpha = Mathf.Lerp(0f, 1f, _fadeOutCurve.Evaluate(timeInc / incTimeNeeded));
                yield return null;
            } while (timeInc < incTimeNeeded);

            _canvasGroup.alpha = 0f;
            TooltipManagerDesktop.Instance.HideTooltip(); // Hide any tooltips if they are present
            // Deactivating only after the fade keeps the panel visible while it fades.
            _toolSelectionPanel.SetActive(false);
        }

        private void Start()
        {
            // The panel starts hidden whatever its state in the scene.
            _toolSelectionPanel.SetActive(false);
        }

        private void Update()
        {
        }

        private bool _hidden = true;
    }
}
