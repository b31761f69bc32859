using UnityEngine;

namespace Tallafen.ProductionLayout
{
    /// <summary>
    /// Helps reference ruler from the attachment point.
    /// The end result is that when removing attachment point,
    /// the ruler is also removed
    /// </summary>
    public class RulerAttachPoint : MonoBehaviour
    {
        RulerLine _ruler;

        /// <summary>
        /// The ruler is looked up once here so that destroying this point, even after it is moved
        /// out of the hierarchy, still reaches the same ruler.
        /// </summary>
        void Awake()
        {
            _ruler = this.GetComponentInParent<RulerLine>();
        }

        private void OnDestroy()
        {
            _ruler.Remove();
        }
    }
}
