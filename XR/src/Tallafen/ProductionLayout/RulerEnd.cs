using UnityEngine;
using XR.General;

namespace Tallafen.ProductionLayout
{
    /// <summary>
    /// One end of a ruler: the node that holds the attachment point the ruler measures from. The
    /// attachment point is reparented onto whatever the end is attached to.
    /// </summary>
    public class RulerEnd : RulerEndBase
    {
        [SerializeField] private Transform _attachmentPoint;
        [SerializeField] private Collider _collider;

        public override Transform AttachmentPoint => _attachmentPoint;

        public override void SetCollidable(bool isCollidable)
        {
            if (_collider != null)
            {
                _collider.enabled = isCollidable;
            }
        }
    }
}
