/*
 * Holds an RGB color read from a native handle, with a generic base that fixes the three channels
 * and two subclasses for byte and float channels.
 */
using System.Runtime.InteropServices;
using System;

namespace Caldedor.Data
{
    /// <summary>
    /// The channel setters are protected, so only subclasses fill them; the parameterless
    /// constructor leaves each channel at default(T), which is 0 for byte and float.
    /// </summary>
    public class Color<T>
    {
        public T red { get; protected set; }
        public T green { get; protected set; }
        public T blue { get; protected set; }

        public Color() {}
    }

    /// <summary>
    /// Byte channels cover 0 to 255 and come from the uint8_t native getters.
    /// </summary>
    public class ColorByte : Color<byte>
    {
        [DllImport("caldedor_sdk_c_api.dll")] private static extern byte Color_uint8_t_red(IntPtr color);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern byte Color_uint8_t_green(IntPtr color);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern byte Color_uint8_t_blue(IntPtr color);

        public ColorByte(IntPtr color)
        {
            red = Color_uint8_t_red(color);
            green = Color_uint8_t_green(color);
            blue = Color_uint8_t_blue(color);
        }
    }

    public class ColorFloat : Color<float>
    {
        /// <summary>
        /// DllImport binds by entry-point name, so the declaration order here does not matter: each
        /// channel below is read from its own getter.
        /// </summary>
        [DllImport("caldedor_sdk_c_api.dll")] private static extern float Color_float_red(IntPtr color);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern float Color_float_blue(IntPtr color);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern float Color_float_green(IntPtr color);

        public ColorFloat(IntPtr color)
        {
            red = Color_float_red(color);
            green = Color_float_green(color);
            blue = Color_float_blue(color);
        }
    }
}
