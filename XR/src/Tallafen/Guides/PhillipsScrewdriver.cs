/*
 * Phillips screwdriver tool with the same pose, cast radius and timings as the flat screwdriver.
 * On activation it moves onto the activator's target and turns about its local z axis for one
 * second. It then fades out and is re-parented under this component with its equip pose restored.
 */
using System.Collections;
using UnityEngine;

namespace Tallafen.Guides
{
    public class PhillipsScrewdriver : Tool
    {
        public readonly Vector3 ACTIVATOR_OFFSET = new Vector3(0, 0f, -0.1455f);
        private readonly float CAST_RADIUS = 0.02f;
        private readonly Vector3 POSITION_OFFSET = new Vector3(0.014f, -0.029f, -0.0323f);
        private readonly Vector3 ROTATION_OFFSET = new Vector3(-44.864f, 1.81f, 2.393f);
        private const float ROTATE_TIME = 1f;
        private const float MOVE_SPEED = 0.2f;
        private const float ROTATE_SPEED = 3;

        protected override void StartCasting()
        {
            if (Equipped)
            {
                StartCoroutine(Cast(CAST_RADIUS));
            }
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
            activator.SetActiveState(false);

            // Each frame moves at most MOVE_SPEED times the frame time and turns at most
            // ROTATE_SPEED degrees towards the target. This repeats until position is within 5
            // millimetres and the angle test is under 0.01.
            while (Vector3.Distance(ToolObj.transform.position, activator.ActiveTransform.position) > 0.005f || Vector3.Angle(ToolObj.transform.eulerAngles, activator.ActiveTransform.eulerAngles) >= 0.01f)
            {
                MoveTo(ToolObj.transform, activator.ActiveTransform.position, activator.ActiveTransform.rotation, MOVE_SPEED, ROTATE_SPEED);
                yield return null;
            }

            float time = 0;
            // Only PhillipsScrewdriverClockwise turns negative; the anticlockwise type and any
            // other value turn positive.
            float rotateSpeed = activator.Type == ActivatorType.PhillipsScrewdriverClockwise ? -ROTATE_SPEED : ROTATE_SPEED; ;

            while (time < ROTATE_TIME)
            {
                // The step is per frame, so total rotation depends on frame rate: 3 degrees times
                // about 60 frames gives roughly 180.
                ToolObj.transform.rotation *= Quaternion.Euler(0, 0, rotateSpeed);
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
