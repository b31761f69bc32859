/*
 * Flat screwdriver tool that, when activated, slides onto the activator's target pose and spins
 * about its own z axis in a direction chosen by the activator type. It then fades out and returns
 * under this component.
 */
using System.Collections;
using UnityEngine;

namespace Tallafen.Guides
{
    public class FlatScrewdriver : Tool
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

            // Loops until the tool is within 5 millimetres of the target and the angle check falls
            // below 0.01; each pass is one MoveTo step of one frame.
            while (Vector3.Distance(ToolObj.transform.position, activator.ActiveTransform.position) > 0.005f || Vector3.Angle(ToolObj.transform.eulerAngles, activator.ActiveTransform.eulerAngles) >= 0.01f)
            {
                MoveTo(ToolObj.transform, activator.ActiveTransform.position, activator.ActiveTransform.rotation, MOVE_SPEED, ROTATE_SPEED);
                yield return null;
            }

            float time = 0;
            // FlatScrewdriverClockwise gives a negative z step; every other activator type turns
            // the positive way.
            float rotateSpeed = activator.Type == ActivatorType.FlatScrewdriverClockwise ? -ROTATE_SPEED : ROTATE_SPEED; ;

            while (time < ROTATE_TIME)
            {
                // Right-multiplying applies the step in local space at 3 degrees per frame for one
                // second, so roughly 180 degrees at 60 frames per second.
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
