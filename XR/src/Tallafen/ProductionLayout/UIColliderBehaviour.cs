/*
 * Keeps a BoxCollider sized to its RectTransform's rect, with a depth of 1, so the UI element can
 * be hit by physics. The collider is resized when the component is enabled, on request, and
 * optionally every frame when the rect size changes.
 */
using UnityEngine;

namespace Tallafen.ProductionLayout
{
    [RequireComponent(typeof(RectTransform), typeof(BoxCollider))]
    public class UIColliderBehaviour : MonoBehaviour
    {
        [SerializeField] private bool _monitorForSizeChangesOnUpdate;
        private Vector2 _currentRectSizeForCollider = Vector2.zero;

        private RectTransform _rectTrans;
        private BoxCollider _collider;
        private bool _hasInitialised;

        /// <summary>
        /// Zero or negative widths and heights are ignored, and the previous collider size is kept.
        /// With monitoring on, a zero-sized rect therefore triggers ReSize every frame until it
        /// grows.
        /// </summary>
        public void ReSize()
        {
            Initialise();
            
            if (_rectTrans.rect.width > 0)
            {
                if (_rectTrans.rect.height > 0)
                {
                    _currentRectSizeForCollider = _rectTrans.rect.size;
                    _collider.size = new Vector3(_rectTrans.rect.width, _rectTrans.rect.height, 1);
                }
            }
        }

        public void SetCollidable(bool isCollidable)
        {
            _collider.enabled = isCollidable;
        }

        /// <summary>
        /// The guard lets ReSize or OnEnable run before Awake without fetching the components
        /// twice.
        /// </summary>
        private void Initialise()
        {
            if (_hasInitialised == false)
            {
                _collider = GetComponent<BoxCollider>(); 
                _rectTrans = GetComponent<RectTransform>();
                _hasInitialised = true;
            }
        }

        private void Awake()
        {
            Initialise();
        }

        private void Update()
        {
            if (_monitorForSizeChangesOnUpdate)
            {
                if (_currentRectSizeForCollider != _rectTrans.rect.size)
                {
                    ReSize();
                }                
            }
        }

        private void OnEnable()
        {
            Initialise();
            ReSize();
        }

        private void OnDisable()
        {

        }
    }
}
