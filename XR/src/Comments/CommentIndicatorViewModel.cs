using UnityEngine;

namespace Comments
{
    /// <summary>
    /// View model for the comment indicator briefly created/modifed when commenting
    /// </summary>
    public class CommentIndicatorViewModel : MonoBehaviour
    {
        private GameObject _indicator;

        // Enable the indicator visual
        public void Show()
        {
            _indicator.SetActive(true);
        }

        // Disable the indicator visual
        public void Hide()
        {
            _indicator.SetActive(false);
        }

        private void Awake()
        {
            // The first child is taken as the indicator visual, so the prefab must keep it as
            // child 0.
            _indicator = transform.GetChild(0).gameObject;
            Hide();
        }
    }
}
