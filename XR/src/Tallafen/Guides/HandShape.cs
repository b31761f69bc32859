/*
 * Sets a hand guide shape's pose. The stored hand type is reapplied after data setup, and
 * SetHandShape records and persists the type, then fires the animator trigger named after it.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace Tallafen.Guides
{
    public class HandShape : GuideShape
    {
        public override Task InitialiseFromData(string name, int shapeInstancesIndex)
        {
            base.InitialiseFromData(name, shapeInstancesIndex);

            SetHandShape(DataManager.GetShapeHandType(this));

            return Task.CompletedTask;
        }

        public override Task InitialiseAsNew(string name, Shape shape)
        {
            return base.InitialiseAsNew(name, shape);
        }

        public void SetHandShape(HandType handType)
        {
            HandType = handType;

            DataManager.SetShapeHandType(this, handType);

            Animator.enabled = true;

            // All triggers are reset first so an earlier pose's trigger cannot fire after this
            // one; the trigger set is "Start" followed by the type name.
            foreach (AnimatorControllerParameter parameter in Animator.parameters)
            {
                if (parameter.type == AnimatorControllerParameterType.Trigger)
                {
                    Animator.ResetTrigger(parameter.name);
                }
            }

            Animator.SetTrigger("Start" + HandType);
        }
    }
}
