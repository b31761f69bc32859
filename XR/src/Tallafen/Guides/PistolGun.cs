/*
 * Pistol gun tool that, when activated, jabs 0.01 units along its negative right axis over 0.25
 * seconds and back over another 0.25. It then fades out and returns under this component with its
 * equip pose.
 */
using System.Collections;
using UnityEngine;

namespace Tallafen.Guides
{
    public class PistolGun : Tool
    {
        private readonly float CAST_RADIUS = 0.02f;
        private readonly Vector3 POSITION_OFFSET = new Vector3(0.013f, -0.032f, -0.036f);
        private readonly Vector3 ROTATION_OFFSET = new Vector3(-90, 0f, 90);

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
            float t = 0;
            float lerpDuration = 0.25f;
            Vector3 startPos = ToolObj.transform.position;
            // The compound assignment moves the tool at once and returns the new position as
            // endPos; the first loop frame, at t 0, puts it back at startPos.
            Vector3 endPos = ToolObj.transform.position -= ToolObj.transform.right * 0.01f;

            while (t < lerpDuration)
            {
                ToolObj.transform.position = Vector3.Lerp(startPos, endPos, t / lerpDuration);
                t += Time.deltaTime;
                yield return null;
            }

            // Snaps exactly to endPos, since the last loop frame stops short of t equal to
            // lerpDuration.
            ToolObj.transform.position = endPos;
            t = 0;

            while (t < lerpDuration)
            {
                // Lerps back from endPos to startPos; FadeToolOut starts from wherever the last
                // frame leaves the tool.
                ToolObj.transform.position = Vector3.Lerp(endPos, startPos, t / lerpDuration);
                t += Time.deltaTime;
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
