using System.Runtime.InteropServices;
using System;
using Caldedor.Utils;

namespace Caldedor.Data
{
    public partial class Material
    {
        /// <summary>
        /// A null pointer means the material has no such colour; otherwise it is a native float colour.
        /// </summary>
        private static Option<Color<float>> readColor(IntPtr color)
        {
            if (color == IntPtr.Zero)
                return new Option<Color<float>>();

            return new ColorFloat(color);
        }

        /// <summary>
        /// A null pointer means the value is absent; otherwise it points to a single float.
        /// </summary>
        private static Option<float> readFloat(IntPtr value)
        {
            if (value == IntPtr.Zero)
                return new Option<float>();

            return Marshal.PtrToStructure<float>(value);
        }
    }
}
