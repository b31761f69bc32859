using System;
using Tallafen.Guides.XML;
using UnityEngine;

namespace Tallafen.Guides.GuideData
{
    public partial class Data
    {
        /// <summary> Where we store playback position information.</summary>
        public class PlaybackPosition
        {
            #region Public Properties

            /// <summary> Gets the identifier of the step.</summary>
            /// <value> The identifier of the step.</value>
            public Guid StepId
            {
                get { return _stepId; }
            }
            private Guid _stepId;

            /// <summary> Gets the position in the world.</summary>
            /// <value> The position.</value>
            public UnityEngine.Vector3 Position
            {
                get { return _position; }
            }
            private Vector3 _position;

            /// <summary> Gets the transform rotation.</summary>
            /// <value> The transform rotation.</value>
            public UnityEngine.Vector3 Rotation
            {
                get { return _rotation; }
            }
            private Vector3 _rotation;

            #endregion
            #region Constructors

            /// <summary>  
            /// 
            /// This constructor loads data from a GuideXML playback position.
            /// The data is loaded into a Data.PlaybackPosition strurecture.
            /// 
            /// </summary>
            /// <param name="playbackPos"></param>
            public PlaybackPosition(XML.GuideXML.PlaybackPosition playbackPos)
            {
                _stepId = playbackPos.StepId;
                // Position and rotation are parsed from their string form by GuidesHelpers.
                _position = GuidesHelpers.GetV3(playbackPos.Position);
                _rotation = GuidesHelpers.GetV3(playbackPos.Rotation);
            }
            /// <summary> Overloaded constructor to allow setting the field values on call.</summary>
            /// <param name="stepId">Specifies the GUID of a step.</param>
            /// <param name="position">Sets the initial position.</param>
            /// <param name="rotation">Sets the initial rotation.</param>
            public PlaybackPosition(Guid stepId, Vector3 position, Vector3 rotation)
            {
                _stepId = stepId;
                _position = position;
                _rotation = rotation;
            }

            #endregion

            #region Public Methods

            /// <summary> Updates the playback position.</summary>
            /// <param name="position">The position.</param>
            /// <param name="eulerAngles">The euler angles.</param>
            public void UpdatePlaybackPosition(Vector3 position, Vector3 eulerAngles)
            {
                _position = position;
                _rotation = eulerAngles;
            }
            #endregion

        }
    }
}
