/*
 * Reads a surface material's optional colors and scalar parameters from a native handle into
 * Option-typed properties. Each native getter returns a pointer, which readColor or readFloat
 * converts into an Option. Callers must test hasValue, or use the Option directly as a condition,
 * before reading value, because reading an empty Option throws InvalidOperationException.
 */
using System.Runtime.InteropServices;
using System;
using Caldedor.Utils;

namespace Caldedor.Data
{
    public partial class Material
    {
        /// <summary>
        /// These getters return pointers rather than values; the constructor passes each result
        /// straight to readColor or readFloat.
        /// </summary>
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Material_ambient_color(IntPtr material);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Material_diffuse_color(IntPtr material);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Material_specular_color(IntPtr material);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Material_specular_exponent(IntPtr material);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Material_shininess(IntPtr material);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Material_specular_roughness(IntPtr material);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Material_transparency(IntPtr material);

        public Option<Color<float>> ambientColor { get; private set; }
        public Option<Color<float>> diffuseColor { get; private set; }
        public Option<Color<float>> specularColor { get; private set; }
        public Option<float> specularExponent { get; private set; }
        public Option<float> shininess { get; private set; }
        public Option<float> specularRoughness { get; private set; }
        public Option<float> transparency { get; private set; }

        /// <summary>
        /// Reads three colors and then four floats from the same material handle, which must stay
        /// live until the constructor returns.
        /// </summary>
        public Material(IntPtr material)
        {
            ambientColor = readColor(Material_ambient_color(material));
            diffuseColor = readColor(Material_diffuse_color(material));
            specularColor = readColor(Material_specular_color(material));
            specularExponent = readFloat(Material_specular_exponent(material));
            shininess = readFloat(Material_shininess(material));
            specularRoughness = readFloat(Material_specular_roughness(material));
            transparency = readFloat(Material_transparency(material));
        }
    }
}
