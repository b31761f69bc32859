/*
 * Glove tool that is worn rather than animated. Equipping it always requests that the hand be
 * disabled, it starts no cast, and its activation coroutine ends after one frame.
 */
using System.Collections;
using UnityEngine;

namespace Tallafen.Guides
{
    public class Glove : Tool
    {
        public readonly Vector3 ACTIVATOR_OFFSET = new Vector3(0, 0, 0); 
        private readonly Vector3 POSITION_OFFSET = new Vector3(0.0214f, 0, 0.0188f);
        private readonly Vector3 ROTATION_OFFSET = new Vector3(11.6f, 48, 44);
        private readonly float CAST_RADIUS = 0.1f;

        /// <summary>
        /// Ignores the caller's disableHand and passes true to the base equip logic.
        /// </summary>
        public override void SetEquippedState(bool equipped, bool disableHand = false)
        {
            base.SetEquippedState(equipped, true);
        }

        protected override void StartCasting()
        {
            return;
        }

        protected override void ApplyOffset()
        {
            if (Equipped)
            {
                ToolObj.transform.localPosition = POSITION_OFFSET;
                ToolObj.transform.localEulerAngles = ROTATION_OFFSET;
            }
        }

        protected override IEnumerator ManageAnimation(ToolActivator activator)
        {
            yield return null;
        }
    }
}
