/*
 * Sealer gun variant whose own Start passes its name and its slot position and rotation offsets to
 * SetValues.
 */
using UnityEngine;

namespace Tallafen.ProductionLayout
{
    public class PointedTipSealerGun : SealerGun
    {
        private readonly Vector3 POSITION_OFFSET = new Vector3(0.014f, -0.091f, -0.040f);
        private readonly Vector3 ROTATION_OFFSET = new Vector3(247f, 177f, 6.8f);

        private const string NAME = "Pointed Tip Sealer Gun";

        private void Start()
        {
            SetValues(NAME, POSITION_OFFSET, ROTATION_OFFSET);
        }
    }
}
