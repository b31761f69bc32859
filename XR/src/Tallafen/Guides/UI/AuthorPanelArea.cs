using UnityEngine;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// Represents an area or otherwise of the UI, that can be inactive even if it contains child selectables that are inactive.
    /// </summary>
    public class AuthorPanelArea : MonoBehaviour, IAuthorPanelElement
    {
        public bool IsVisible { get; private set; }

        private AuthorPanelSelectable[] childSelectables;

        protected GuidesObject _lastHighlightedObject;

        public void NewObjectHighlighted(GuidesObject guidesObject, CADNode cadNode)
        {

        }

        /// <summary>
        /// Hides the whole area when none of its selectables is visible. Needs Start to have run;
        /// before that it only warns.
        /// </summary>
        public virtual void LateNewObjectHighlighted(GuidesObject guidesObject, CADNode cadNode)
        {
            if (childSelectables == null)
            {
                Debug.LogWarning("No child selectables found! GameObject: " + gameObject.name);
                return;
            }

            // Determine if at least one of the children is visible, if not then hide the panel entirely
            bool isVisible = false;
            // Relies on children having set IsVisible in the earlier NewObjectHighlighted pass.
            foreach (var childSelectable in childSelectables)
            {
                if (childSelectable.IsVisible)
                {
                    isVisible = true;
                    break;
                }
            }

            _lastHighlightedObject = guidesObject;

            SetAreaActiveState(isVisible);
        }

        private void SetAreaActiveState(bool active)
        {
            IsVisible = active;
            gameObject.SetActive(active);
        }

        protected virtual void Start()
        {
            childSelectables = GetComponentsInChildren<AuthorPanelSelectable>(true);
        }
    }
}
