using UnityEngine;
using XR.General;

namespace XR.RoomTransition
{
    public class TransitionHandler : BaseTransitionHandler
    {
        bool _hasGripEvent;

        // Parent surrounds sphere to player, unsparent, calculate boundings box that will contain all separate meshes. Parent to bottom up canvas and using a basic shader project onto quad surface.

        public override void Initialise(Bounds ModelBounds, Material boxMaterial, GameObject modelRoot, bool baseScenery)
        {
            base.Initialise(ModelBounds, boxMaterial, modelRoot, baseScenery);
            // Subscribes only once, however many models are initialised.
            if (_hasGripEvent == false)
            {
                BaseGestureManager.Instance.ShowAllButtonPressed += ToggleBoxContainer;
                _hasGripEvent = true;
            }
        }

        /// <summary>
        /// Does not call the base method, so the holder and manager stay in the collections; only
        /// the gesture subscription is removed.
        /// </summary>
        protected override void Destroy(GameObject quadTreeHolder)
        {
            if (_hasGripEvent)
            {
                BaseGestureManager.Instance.ShowAllButtonPressed -= ToggleBoxContainer;
                _hasGripEvent = false;
            }
        }
    }
}
