/*
 * Adds a hidden material and a pulse curve, set in the Inspector, to the base materials manager.
 */
using UnityEngine;

namespace XR.General
{
    public class GlobalMaterialsManager : BaseGlobalMaterialsManager
    {
        [SerializeField]
        public Material HiddenMat;
        [Header("Curves")]
        [SerializeField]
        public AnimationCurve PulseCurve;
    }
}
