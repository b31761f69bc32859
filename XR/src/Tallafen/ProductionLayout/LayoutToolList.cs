/*
 * Serializable list of layout tools: a pen, two sealer guns and a spray gun.
 */
using System;

namespace Tallafen.ProductionLayout
{
    [Serializable]  
    public enum LayoutToolList
    {
        Pen,
        SealerGun,
        PointedTipSealerGun,
        SprayGun
    }
}
