/*
 * Wrench tool that holds a fixed pose in the toolbox once equipped. When activated, it swings
 * about a pivot, fades out and returns to that pose. Tool drives the calls: SetEquippedState uses
 * ApplyOffset and StartCasting, and StartAnimation runs ManageAnimation and waits for
 * AnimationPlaying to drop.
 */
using System.Collections;
using UnityEngine;

namespace Tallafen.Guides
{
    public class AdjustableWrench : Tool
    {
        /// <summary>
        /// Pivot for the swing; it must be assigned, because ManageAnimation reads its position
        /// every frame.
        /// </summary>
        [SerializeField] private Transform _rotateAroundPoint;

        private readonly float CAST_RADIUS = 0.02f;
        private readonly Vector3 POSITION_OFFSET = new Vector3(0, 0.00f, 0.00f);
        private readonly Vector3 ROTATION_OFFSET = new Vector3(-2.86f, 102.5f, 30.547f);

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
            float lerpDuration = 1.5f;

            // Turns at 25 degrees per second about the tool's own forward axis, so 1.5 seconds
            // gives about 37.5 degrees in total.
            while (t < lerpDuration)
            {
                ToolObj.transform.RotateAround(_rotateAroundPoint.position, ToolObj.transform.forward, 25 * Time.deltaTime);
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
