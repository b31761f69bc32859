using UnityEngine;
using XR.General;

namespace XR.RoomTransition
{
    public class TransitionHandler : BaseTransitionHandler
    {
        bool _hasGripEvent;
        int _modelCount;

        // Parent surrounds sphere to player, unsparent, calculate boundings box that will contain all separate meshes. Parent to bottom up canvas and using a basic shader project onto quad surface.

        public override void Initialise(Bounds ModelBounds, Material boxMaterial, GameObject modelRoot, bool baseScenery)
        {
            base.Initialise(ModelBounds, boxMaterial, modelRoot, baseScenery);
            _modelCount++;
            // Subscribes only once, however many models are initialised.
            if (_hasGripEvent == false)
            {
                BaseGestureManager.Instance.ShowAllButtonPressed += ToggleBoxContainer;
                _hasGripEvent = true;
            }
        }

        /// <summary>
        /// Calls the base method to remove the holder and manager from the collections; the
        /// gesture subscription is removed once no models remain.
        /// </summary>
        protected override void Destroy(GameObject quadTreeHolder)
        {
            base.Destroy(quadTreeHolder);
            if (_modelCount > 0)
            {
                _modelCount--;
            }
            if (_hasGripEvent && _modelCount == 0)
            {
                BaseGestureManager.Instance.ShowAllButtonPressed -= ToggleBoxContainer;
                _hasGripEvent = false;
            }
        }
    }
}
