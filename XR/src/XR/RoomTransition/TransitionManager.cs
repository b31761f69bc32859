/*
 * A scene-level singleton that fronts one serialized TransitionHandler, passing model
 * registration, sphere radii and quad tree visibility calls through to it along with the
 * configured box material. On Awake it replaces any earlier instance and registers itself with
 * TransitionInterfaceManager, which must already be initialised. When destroyed, it takes the
 * handler's GameObject with it and unlinks itself only if it is still the current instance.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace XR.RoomTransition
{
    public class TransitionManager : MonoBehaviour
    {
        #region Singleton
        public static TransitionManager Instance { get; private set; }
        #endregion

        [FormerlySerializedAs("transitionHandler")]
        [SerializeField] private TransitionHandler _transitionHandler = null;

        [FormerlySerializedAs("transitionerBoxMaterial")]
        [SerializeField]
        private Material _transitionerBoxMaterial = null;

        public void ActivateQuadTrees()
        {
            // Unlike most forwarders here, this one and GetTransitionHandlerTransform have no null
            // check, so a handler must be assigned.
            _transitionHandler.ActivateQuadTrees();
        }

        public void Initialise(Bounds ModelBounds, GameObject modelRoot, bool baseScenery = false)
        {
            if(_transitionHandler != null)
            {
                _transitionHandler.Initialise(ModelBounds, _transitionerBoxMaterial,modelRoot, baseScenery);
            }
        }

        public void InitialiseBoundingBox(GameObject box)
        {
            if (_transitionHandler != null)
            {
                _transitionHandler.InitialiseBoundingBox(box);
            }
        }

        public void UpdateSpheres(float InnerSphereRadius, float OuterSphereRadius)
        {
            if(_transitionHandler != null)
            {
                _transitionHandler.UpdateSpheres(InnerSphereRadius, OuterSphereRadius);
            }
        }

        public void DisableQuadTrees()
        {
            if (_transitionHandler != null)
            {
                _transitionHandler.DisableQuadTrees();
            }
        }

        public void EnableQuadTrees()
        {
            if (_transitionHandler != null)
            {
                _transitionHandler.EnableQuadTrees();
            }
        }

        public Transform GetTransitionHandlerTransform()
        {
            return _transitionHandler.transform;
        }

        private void Awake()
        {
            if(Instance != null)
            {
                // This destroys the earlier component, not its GameObject. Unity defers the
                // destruction, so the old instance's OnDestroy runs after Instance already points
                // here.
                Destroy(Instance);
            }

            Instance = this;
            TransitionInterfaceManager.Instance.SetLinkedTransitionManager(this);
        }

        private void OnDestroy()
        {
            if (_transitionHandler != null)
            {
                Destroy(_transitionHandler.gameObject);
            }

            // Only the current instance unlinks itself, so an older one destroyed from Awake does
            // not clear the newer link.
            if (Instance == this)
            {
                Instance = null;
                TransitionInterfaceManager.Instance.ClearLinkedTransitionManager();
            }
        }
    }
}
