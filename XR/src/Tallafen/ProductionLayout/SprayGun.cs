/*
 * Spray gun tool with nothing beyond LayoutTool; its Start only registers its name and the
 * position and rotation offsets for the tool slot.
 */
using UnityEngine;

namespace Tallafen.ProductionLayout
{
    public class SprayGun : LayoutTool
    {
        private readonly Vector3 POSITION_OFFSET = new Vector3(0.015f, -0.044f, -0.045f);
        private readonly Vector3 ROTATION_OFFSET = new Vector3(235.510f, 181.500f, -0.851f);

        private const string NAME = "Spray Gun";

        private void Start()
        {
            SetValues(NAME, POSITION_OFFSET, ROTATION_OFFSET);
        }
    }
}
