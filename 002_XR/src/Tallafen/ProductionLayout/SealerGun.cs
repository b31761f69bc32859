using UnityEngine;

namespace Tallafen.ProductionLayout
{
    public class SealerGun : LayoutTool
    {
        /// <summary>
        /// Grip offset in metres relative to the tool slot; rotation in Euler degrees.
        /// </summary>
        private readonly Vector3 POSITION_OFFSET = new Vector3(0.007f, -0.054f, -0.097f);
        private readonly Vector3 ROTATION_OFFSET = new Vector3(270, 180, 0);

        private const string NAME = "Sealer Gun";

        private void Start()
        {
            SetValues(NAME, POSITION_OFFSET, ROTATION_OFFSET);
        }
    }
}
