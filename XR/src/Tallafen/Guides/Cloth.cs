/*
 * Cloth tool whose activation glides it onto the activator's target pose. It then wipes round in a
 * circle in the target's plane, fades out and is re-parented under this component. Equipping gives
 * it a fixed local pose and starts a cast of radius 0.1.
 */
using System.Collections;
using UnityEngine;

namespace Tallafen.Guides
{
    public class Cloth : Tool
    {
        private const float CLOTH_ANIMATION_TIME = 3f;
        private const float CLOTH_ANIMATION_RADIUS = 0.05f;
        private const float MOVE_SPEED = 0.2f;
        private const float ROTATE_SPEED = 3;  

        public readonly Vector3 ACTIVATOR_OFFSET = new Vector3(0, 0, 0); 
        private readonly float CAST_RADIUS = 0.1f;
        private readonly Vector3 POSITION_OFFSET = new Vector3(-0.0388f, 0.0084f, -0.0268f);
        private readonly Vector3 ROTATION_OFFSET = new Vector3(0, 154.4f, 0);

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

            // Moves until the tool is within 5 millimetres and the rotation passes Approximately.
            // MoveTo steps position by MOVE_SPEED times the frame time, so at 0.2 units per second
            // and 60 frames per second each step is about 0.0033.
            while (Vector3.Distance(ToolObj.transform.position, activator.ActiveTransform.position) > 0.005f || !Approximately(ToolObj.transform.rotation, activator.ActiveTransform.rotation, 1f))
            {
                MoveTo(ToolObj.transform, activator.ActiveTransform.position, activator.ActiveTransform.rotation, MOVE_SPEED, ROTATE_SPEED);
                yield return null;
            }

            float time = 0;
            float angle = 0;
            // The centre is read once, so the circle stays in place while the orbit uses the
            // activator's right and up axes as they are each frame.
            Vector3 circleCentre = activator.ActiveTransform.position;

            while (time < CLOTH_ANIMATION_TIME)
            {
                float speed = 5;
                // At 5 radians per second over 3 seconds the angle reaches 15 radians, about 2.4
                // turns of radius 0.05.
                angle += speed * Time.deltaTime; 

                float offsetXDistance = Mathf.Cos(angle) * CLOTH_ANIMATION_RADIUS;
                float offsetYDistance = Mathf.Sin(angle) * CLOTH_ANIMATION_RADIUS;

                ToolObj.transform.position = circleCentre + activator.ActiveTransform.right * offsetXDistance + activator.ActiveTransform.up * offsetYDistance;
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
