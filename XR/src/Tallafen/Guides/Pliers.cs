/*
 * Pliers tool that, when activated, plays Open and Close triggers on its Animator and pulls itself
 * 0.03 units along its negative up axis. It then fades out, returns to its equip pose and disables
 * the Animator again.
 */
using System.Collections;
using UnityEngine;

namespace Tallafen.Guides
{
    public class Pliers : Tool
    {
        /// <summary>
        /// Enabled only while an activation runs; the Animator needs Open and Close triggers.
        /// </summary>
        [SerializeField] private Animator _animator;

        private readonly float CAST_RADIUS = 0.1f;
        private readonly Vector3 POSITION_OFFSET = new Vector3(0.076f, 0.0006f, 0.033f);
        private readonly Vector3 ROTATION_OFFSET = new Vector3(6.54f, 61.221f, 25.648f);
        private const float ROTATE_TIME = 3f;
        private const float MOVE_SPEED = 0.1f;
        private const float ROTATE_SPEED = 3;

        protected override void ApplyOffset()
        {
            if (Equipped)
            {
                ToolObj.transform.localPosition = POSITION_OFFSET;
                ToolObj.transform.localEulerAngles = ROTATION_OFFSET;
            }
        }

        protected override void StartCasting()
        {
            if (Equipped)
            {
                StartCoroutine(Cast(CAST_RADIUS));
            }
        }

        protected override IEnumerator ManageAnimation(ToolActivator activator)
        {
            _animator.enabled = true;
            _animator.SetTrigger("Open");
            // The two waits give 0.883 seconds after Open before Close is set, then 0.56 seconds
            // more before the pull.
            yield return new WaitForSeconds(0.633f);

            yield return new WaitForSeconds(0.25f);

            _animator.SetTrigger("Close");
            yield return new WaitForSeconds(0.56f);

            Vector3 pulledPosition = ToolObj.transform.position - ToolObj.transform.up * 0.03f;

            do
            {
                // Keeps the current rotation by using a rotate speed of 0 and moves at 0.05 units
                // per second, so the 0.03 pull takes about 0.4 seconds to get within 0.01.
                MoveTo(ToolObj.transform, pulledPosition, ToolObj.transform.rotation, 0.05f, 0);
                yield return null;
            }
            while (Vector3.Distance(ToolObj.transform.position, pulledPosition) > 0.01f);

            yield return StartCoroutine(FadeToolOut());
            ToolObj.transform.parent = this.transform;
            ToolObj.transform.localPosition = POSITION_OFFSET;
            ToolObj.transform.localEulerAngles = ROTATION_OFFSET;
            AnimationPlaying = false;
            _animator.enabled = false;

            ResetMaterialTransparency();
        }
    }
}
