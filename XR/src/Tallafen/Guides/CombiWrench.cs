/*
 * Combination wrench tool that, when activated, rotates twice about the ray origin with a fade out
 * and fade back in between. It then fades out and snaps back under this component in its equip
 * pose.
 */
using System.Collections;
using UnityEngine;

namespace Tallafen.Guides
{
    public class CombiWrench : Tool
    {
        private readonly float CAST_RADIUS = 0.1f;
        private readonly Vector3 POSITION_OFFSET = new Vector3(0.052f, 0.024f, -0.017f);
        private readonly Vector3 ROTATION_OFFSET = new Vector3(-0.018f, 77.23f, 38.48f);
        private const float ROTATE_TIME = 0.5f;
        private const float MOVE_SPEED = 0.3f;
        private const float ROTATE_SPEED = 2;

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
            activator.SetActiveState(false);
            // The start pose is saved so the second rotation replays from the same place after the
            // first fade.
            Vector3 startPos = ToolObj.transform.position;
            Quaternion startRot = ToolObj.transform.rotation;
            float time = 0;

            //rotate towards target
            while (time < ROTATE_TIME)
            {
                // ROTATE_SPEED is degrees per frame, not per second, so the 0.5 second turn covers
                // about 60 degrees at 60 frames per second.
                ToolObj.transform.RotateAround(RayOrigin.position, ToolObj.transform.forward, ROTATE_SPEED); 
                time += Time.deltaTime;
                yield return null;
            }

            // Passing false keeps the tool registered in the toolbox and leaves the material
            // transparent for the fade back in.
            yield return StartCoroutine(FadeToolOut(false));
            ToolObj.transform.position = startPos;
            ToolObj.transform.rotation = startRot;
            // FadeToolIn ends by calling Activate, which does nothing here because
            // AnimationPlaying is still true.
            yield return StartCoroutine(FadeToolIn(activator));

            time = 0;

            while (time < ROTATE_TIME)
            {
                ToolObj.transform.RotateAround(RayOrigin.position, ToolObj.transform.forward, ROTATE_SPEED);
                time += Time.deltaTime;
                yield return null;
            }

            yield return StartCoroutine(FadeToolOut());
            ToolObj.transform.parent = this.transform;
            ToolObj.transform.localPosition = POSITION_OFFSET;
            ToolObj.transform.localEulerAngles = ROTATION_OFFSET;
            AnimationPlaying = false;
            ResetMaterialTransparency();
        }
    }
}
