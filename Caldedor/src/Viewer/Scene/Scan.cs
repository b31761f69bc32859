/*
 * Extends the mesh wrapper with the scan's panoramic image, read through the same native handle
 * after the base Mesh constructor has run.
 */
using System;
using System.Runtime.InteropServices;
using Caldedor.Data;

namespace Caldedor.Viewer.Scene
{
    public class Scan : Mesh
    {

        // ------------------
        // NATIVE INTERFACE
        // ------------------

        // Get the panoramic image of the scan
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Scan_panoramic_image(IntPtr mesh);

        public PanoramicImage panoramicImage { get; private set; }

        public Scan(IntPtr scan) : base(scan)
        {
            // PanoramicImage reads its size, azimuth and elevation values from this pointer right
            // away.
            this.panoramicImage = new PanoramicImage(Scan_panoramic_image(scan));
        }

    }
}
