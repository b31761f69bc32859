/*
 * Labels a video's controls and routes the play, pause, rewind and fast-forward buttons to
 * whichever GuidesVideoPanel was last passed to Show.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides
{
    public class REVideoButtons : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _title;
        [SerializeField] private Button _play;
        [SerializeField] private Button _pause;
        [SerializeField] private Button _rewind;
        [SerializeField] private Button _fastForward;

        /// <summary>
        /// Until the first call this script adds no listeners; each lambda captures panel, so that
        /// panel stays referenced until the next Show replaces the listeners.
        /// </summary>
        public void Show(string name, GuidesVideoPanel panel)
        {
            _title.text = name;
            // Listeners are cleared before adding, so each button calls only the latest panel.
            _play.onClick.RemoveAllListeners();
            _pause.onClick.RemoveAllListeners();
            _rewind.onClick.RemoveAllListeners();
            _fastForward.onClick.RemoveAllListeners();
            _play.onClick.AddListener(() => panel.PlayVideo());
            _pause.onClick.AddListener(() => panel.PauseVideo());
            _rewind.onClick.AddListener(() => panel.RewindVideo());
            _fastForward.onClick.AddListener(() => panel.FastForwardVideo());
        }
    }
}
