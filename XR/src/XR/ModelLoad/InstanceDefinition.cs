/*
 * Reads one instance record from a binary stream: the object name, a property byte, then optional
 * rotation, position and scale fields, exposed through read-only accessors. Fields whose flag is
 * clear take identity rotation, zero position and unit scale, and nothing is read for them. The
 * reads must follow the stream layout: transform vectors, position, uniform scale, then per-axis
 * scales.
 */
using System.IO;
using UnityEngine;

namespace XR.ModelLoad
{
    /// <summary>Data class holding instance definition</summary>
    internal class InstanceDefinition
    {
        /// <summary>
        /// Bit flags tested against the property byte; any combination may be set.
        /// </summary>
        [System.Flags]
        private enum Properties
        {
            None = 0,
            HasPosition = 1,
            HasScale = 2,
            HasTransform = 4,
            HasScales = 8
        }

        private readonly string _name;
        private readonly Quaternion _rotation;
        private readonly Vector3 _position;
        private readonly Vector3 _scale;

        /// <summary>Constructor reading values from supplied stream</summary>
        /// <param name="reader">Stream (file) containing values to read</param>
        /// <param name="units">Conversion platform units</param>
        public InstanceDefinition(BinaryReader reader, float units)
        {
            _name = reader.ReadText();
            byte props = reader.ReadByte();
            if ((props & (byte)Properties.HasTransform) == (byte)Properties.HasTransform)
            {
                Vector3 up = new Vector3(
                    reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                Vector3 forward = new Vector3(
                    reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                // The up vector is read before the forward vector, but LookRotation takes forward
                // first.
                _rotation = Quaternion.LookRotation(forward, up);
            }
            else
            {
                _rotation = Quaternion.identity;
            }

            if ((props & (byte)Properties.HasPosition) == (byte)Properties.HasPosition)
            {
                // AssemblyDefinition passes its units divided by 1000, so units 1 and a stored x
                // of 250 give 0.25.
                _position = new Vector3(
                    reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()) * units;
            }
            else
            {
                _position = Vector3.zero;
            }

            if ((props & (byte)Properties.HasScale) == (byte)Properties.HasScale)
            {
                _scale = Vector3.one * reader.ReadSingle();
            }
            else
            {
                _scale = Vector3.one;
            }

            // With both scale flags set, the uniform value is read and then overwritten by these
            // three values.
            if ((props & (byte)Properties.HasScales) == (byte)Properties.HasScales)
            {
                _scale = new Vector3(
                    reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }
        }

        /// <summary>Public accessor to object name</summary>
        public string ObjectName => _name;

        /// <summary>Public accessor to instance rotation</summary>
        public Quaternion Rotation => _rotation;

        /// <summary>Public accessor to instance position</summary>
        public Vector3 Position => _position;

        /// <summary>Public accessor instance scale</summary>
        public Vector3 Scale => _scale;
    }
}
