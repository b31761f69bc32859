using UnityEngine;

namespace Tallafen.Guides.GuideData
{
    public partial class Data
    {
        /// <summary>
        /// Holds lock and limit settings for the X, Y and Z axes, in that order, converting to and
        /// from TransformConstraints. Each lock array has three entries and the limits form a 3×2
        /// array of {min, max} per axis.
        /// </summary>
        public class Constraints
        {
            #region Private variables

            /// <summary>
            /// The parent frame of reference
            /// </summary>
            private Transform _parentTransform;

            /// <summary>
            /// The original position of the game object
            /// </summary>
            private Vector3 _originalPosition;

            /// <summary>
            /// The original rotation of the game object
            /// </summary>
            private Quaternion _originalRotation;

            /// <summary>
            /// The original local position of the game object
            /// </summary>
            private Vector3 _localOriginalPosition;

            /// <summary>
            /// The original local rotation of the game object
            /// </summary>
            private Quaternion _localOriginalRotation;

            /// <summary>
            /// The translation lock state
            /// </summary>
            private bool[] _manipulationLocks;

            /// <summary>
            /// The rotation lock state of the x, y and z axis
            /// </summary>
            private bool[] _rotationLocks;

            /// <summary>
            /// The rotation limits of the x, y and z axis
            /// </summary>
            private float[,] _rotationLimits;

            #endregion

            #region Constructors

            /// <summary>
            /// Constructor that acquires constraints data from the scene. Use when saving data.
            /// </summary>
            /// <param name="cs"></param> The constraints component in the scene to get data from.
            public Constraints(TransformConstraints cs)
            {
                // From the scene, the parent transform is copied along with the rest. The XML path
                // leaves it null until SetParentTransform is called.
                _parentTransform = cs.Parent;
                _originalPosition = cs.OriginalPosition;
                _originalRotation = cs.OriginalRotation;
                _localOriginalPosition = cs.LocalOriginalPosition;
                _localOriginalRotation = cs.LocalOriginalRotation;

                _manipulationLocks = new[]
                {
                    cs.LockManipulationInX, cs.LockManipulationInY, cs.LockManipulationInZ
                };

                _rotationLocks = new[]
                {
                    cs.LockRotationInX, cs.LockRotationInY, cs.LockRotationInZ
                };

                // Row order is X, Y, Z. Column 0 is the minimum and column 1 the maximum.
                _rotationLimits = new[,]
                {
                    {cs.LocalMinXRotation, cs.LocalMaxXRotation}, {cs.LocalMinYRotation, cs.LocalMaxYRotation}, {cs.LocalMinZRotation, cs.LocalMaxZRotation}
                };

            }

            /// <summary>
            /// Constructor that acquires constraints data from guide xml. Use when loading.
            /// </summary>
            /// <param name="xml"></param> The xml data from which to get constraints information.
            public Constraints(XML.GuideXML.Constraints xml)
            {
                _originalPosition = GuidesHelpers.GetV3(xml.OriginalPosition);
                // Rotations are stored as quaternions, unlike the euler Vector3 rotations used
                // elsewhere.
                _originalRotation = GuidesHelpers.GetQuaternion(xml.OriginalRotation);
                _localOriginalPosition = GuidesHelpers.GetV3(xml.OriginalLocalPosition);
                _localOriginalRotation = GuidesHelpers.GetQuaternion(xml.OriginalLocalRotation);

                _manipulationLocks = new[]
                {
                    xml.lockmX, xml.lockmY, xml.lockmZ
                };

                _rotationLocks = new[]
                {
                    xml.lockrX, xml.lockrY, xml.lockrZ
                };

                _rotationLimits = new[,]
                {
                    {GuidesHelpers.GetFloat(xml.limRxMin), GuidesHelpers.GetFloat(xml.limRxMax)},
                    {GuidesHelpers.GetFloat(xml.limRyMin), GuidesHelpers.GetFloat(xml.limRyMax)},
                    {GuidesHelpers.GetFloat(xml.limRzMin), GuidesHelpers.GetFloat(xml.limRzMax)}
                };
            }

            #endregion

            /// <summary>
            /// Sets the parent frame of reference.
            /// </summary>
            /// <param name="parentTransform"></param> The transform of the parent object.
            public void SetParentTransform(Transform parentTransform)
            {
                _parentTransform = parentTransform;
            }

            /// <summary>
            /// Given data, return a constraints component.
            /// </summary>
            /// <returns>
            /// A constraints component with the necessary data added.
            /// </returns>
            public TransformConstraints GetConstraints()
            {
                // Each call builds a new TransformConstraints. Set the parent transform
                // beforehand, because loaded data leaves it null.
                var constraints=new TransformConstraints(_originalPosition, _originalRotation, _parentTransform, _localOriginalPosition, _localOriginalRotation);

                // Set the locks
                constraints.LockManipulation(_manipulationLocks[0], _manipulationLocks[1], _manipulationLocks[2]);
                constraints.LockRotation(_rotationLocks[0], _rotationLocks[1], _rotationLocks[2]);

                // Set the limits
                constraints.SetXAxisMinLimit(_rotationLimits[0, 0]);
                constraints.SetXAxisMaxLimit(_rotationLimits[0, 1]);

                constraints.SetYAxisMinLimit(_rotationLimits[1, 0]);
                constraints.SetYAxisMaxLimit(_rotationLimits[1, 1]);

                constraints.SetZAxisMinLimit(_rotationLimits[2, 0]);
                constraints.SetZAxisMaxLimit(_rotationLimits[2, 1]);

                return constraints;
            }
        }
    }
}
