using System;
using UnityEngine;

namespace XR.External
{
    /// <summary>
    /// Comment record shared between collaboration sessions; data holds the payload bytes, and
    /// ToString logs only their length.
    /// </summary>
    public class CommentData
    {
        public string sessionName;
        public string author;
        public Guid commentId;

        // to identify the model to which the comment applies
        public Guid modelId;

        // to identify the component to which the comment applies
        public string componentInstance;

        // to identify the type of the comment
        public string type;
        public string fileExtension;
        public string text;
        public byte[] data;
        // position data converted to string to make serialisation/deserialisation simpler
        public string userPosition;
        public string userRotation;
        public string modelPosition;
        public string displayOffset;
        public string experienceName;
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string PlacementType = string.Empty;
        public override string ToString()
        {
            return $"session={sessionName}, author={author}, comment={commentId}, " +
                $"model={modelId}, component={componentInstance}, " +
                $"type={type}, ext={fileExtension}, text={text}, data={data?.Length ?? 0}, " +
                $"user=" + userPosition + "/" + userRotation + ", model=" + modelPosition +
                ", tallafen=" + experienceName + ", placement=" + PlacementType;
        }
    }
}
