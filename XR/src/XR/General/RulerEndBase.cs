using UnityEngine;

namespace XR.General
{
    /// <summary>
    /// Default ruler end with no attachment point; subclasses override the members to supply
    /// behaviour.
    /// </summary>
    public class RulerEndBase : MonoBehaviour
    {

        public virtual Transform AttachmentPoint => null;

        public virtual bool AttachedToOriginalComponent { get; set; }

        //it is the __attachment point__ parent, not the root ruler element
        public GameObject AttachmentPointParent => AttachmentPoint.parent.gameObject;



        public virtual void CanModify(bool isSelectable)
        {
        }

        public virtual void SetCollidable(bool isCollidable)
        {

        }
    }
}
