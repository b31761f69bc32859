/*
 * Restricts the manipulation box to one axis while an animation position is set. The first handle
 * grabbed records its type and hides the position handles of the other two axes. Further grabs do
 * not change the axis until DisableManipulationBox or ResetHandleGrabbed clears the record.
 */
using Solrelia.ModelManipulation;

namespace Solrelia.PathAnalysis.OrthogonalAnimation
{
    public class OrthogonalAnimationManipulationHandler : ManipulationHandler
    {
        private ManipulationHandle.HandleType _currentHandleType;
        /// <summary>
        /// A latch so that only the first grab picks the axis.
        /// </summary>
        private bool _handleGrabbed;

        protected override void Awake()
        {
            base.Awake();
            _handleGrabbed = false;
        }

        public override void HandleManipulationBegun(ManipulationHandle.HandleType handleType, ManipulationHandle handle)
        {
            // The base handling runs on every grab; only the axis choice is latched.
            base.HandleManipulationBegun(handleType, handle);

            if (!_handleGrabbed)
            {
                _currentHandleType = handleType;
                _handleGrabbed = true;
                HideNonSelectedHandles();
            }
        }

        public override void DisableManipulationBox(UnityEngine.Transform defaultParentTransform = null)
        {
            base.DisableManipulationBox(defaultParentTransform);

            // Clears the record without touching handle visibility, so the next box starts
            // unrestricted.
            _handleGrabbed = false;
            _currentHandleType = ManipulationHandle.HandleType.None;
        }

        public void ResetHandleGrabbed()
        {
            _handleGrabbed = false;
            _currentHandleType = ManipulationHandle.HandleType.None;
            // Shows all three axes again, since the type is now None.
            HideNonSelectedHandles();
        }

        /// <summary>
        /// None shows every axis, and each axis type shows only its own handles. Any other type
        /// leaves all three flags false, which hides every orthogonal position handle.
        /// </summary>
        private void HideNonSelectedHandles()
        {
            //Set handled as active based on what was selected
            bool isXActive = false;
            bool isYActive = false;
            bool isZActive = false;

            switch (_currentHandleType)
            {
                case ManipulationHandle.HandleType.OrthPositionX:
                    isXActive = true;
                    break;
                case ManipulationHandle.HandleType.OrthPositionY:
                    isYActive = true;
                    break;
                case ManipulationHandle.HandleType.OrthPositionZ:
                    isZActive = true;
                    break;
                case ManipulationHandle.HandleType.None:
                    isXActive = true;
                    isYActive = true;
                    isZActive = true;
                    break;
            }

            foreach (UnityEngine.Transform xTrans in OrthogonalPosXHandles)
            {
                xTrans.gameObject.SetActive(isXActive);
            }

            foreach (UnityEngine.Transform yTrans in OrthogonalPosYHandles)
            {
                yTrans.gameObject.SetActive(isYActive);
            }

            foreach (UnityEngine.Transform zTrans in OrthogonalPosZHandles)
            {
                zTrans.gameObject.SetActive(isZActive);
            }
        }
    }
}
