/*
 * Reads one point-cloud vertex from a native handle. Position is always read; color, intensity and
 * normal are read only when their native pointer is non-zero and are otherwise left null. Callers
 * must null-check color, normal and intensity before use.
 */
using System.Runtime.InteropServices;
using System;
using Caldedor.Utils;

namespace Caldedor.Data
{
    public class Vertex
    {
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Vertex_position(IntPtr vertex);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Vertex_color(IntPtr vertex);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Vertex_intensity(IntPtr vertex);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Vertex_normal(IntPtr vertex);

        /// <summary>
        /// Takes the intensity handle from Vertex_intensity, not the vertex handle, so reading an
        /// intensity takes two native calls.
        /// </summary>
        [DllImport("caldedor_sdk_c_api.dll")] private static extern UInt16 Vertex_intensity_value(IntPtr intensity);

        public Position position { get; private set; }
        public Color<byte> color { get; private set; }
        public UInt16? intensity { get; private set; }
        public Normal normal { get; private set; }

        public Vertex(IntPtr vertex)
        {
            position = new Position(Vertex_position(vertex));
            IntPtr vertexColor = Vertex_color(vertex);
            color = vertexColor == IntPtr.Zero ? null : new ColorByte(vertexColor);
            IntPtr vertexIntensity = Vertex_intensity(vertex);
            // The ternary yields UInt16?, so a zero pointer gives null and a valid one gives the
            // native value, for example 512.
            intensity = vertexIntensity == IntPtr.Zero ? null : Vertex_intensity_value(vertexIntensity);
            IntPtr vertexNormal = Vertex_normal(vertex);
            normal = vertexNormal == IntPtr.Zero ? null : new Normal(vertexNormal);
        }
    }
}
