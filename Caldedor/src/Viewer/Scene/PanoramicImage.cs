using System;
using System.Runtime.InteropServices;

namespace Caldedor.Viewer.Scene
{

    /// <summary>
    /// Holds the size and angular extent of the panoramic image of a scan.
    /// </summary>
    public class PanoramicImage
    {
        // ------------------------------------
        // NATIVE INTERFACE
        // ------------------------------------

        // Get the height of the panoramic image
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern uint Panoramic_image_height(IntPtr panormamicImage);

        // Get the width of the panoramic image
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern uint Panoramic_image_width(IntPtr panormamicImage);

        // Get the left azimuth of the panoramic image
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern float Panoramic_image_azimuth_left(IntPtr panormamicImage);

        // Get the right azimuth of the panoramic image 
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern float Panoramic_image_azimuth_right(IntPtr panormamicImage);

        // Get the bottom elevation of the panoramic image
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern float Panoramic_image_elevation_bottom(IntPtr panormamicImage);

        // Get the top elevation of the panoramic image
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern float Panoramic_image_elevation_top(IntPtr panormamicImage);


        /// <summary>
        /// Height and width are read as unsigned pixel counts; zero is passed through unchanged.
        /// </summary>
        public uint height { get; private set; }

        public uint width { get; private set; }

        /// <summary>
        /// The left and right azimuths bound the horizontal span of the image and are stored as
        /// returned, with no check that left is less than right.
        /// </summary>
        public float azimuthLeft { get; private set; }

        public float azimuthRight { get; private set; }

        /// <summary>
        /// The bottom and top elevations bound the vertical span and are stored without reordering
        /// or range checks.
        /// </summary>
        public float elevationBottom { get; private set; }

        public float elevationTop { get; private set; }

        // Construct a panormamic image from a native panoramic image
        public PanoramicImage(IntPtr panormamicImage)
        {
            // Read the height
            this.height = PanoramicImage.Panoramic_image_height(panormamicImage);

            // Read the width
            this.width = PanoramicImage.Panoramic_image_width(panormamicImage);

            // Read azimuth left
            this.azimuthLeft = PanoramicImage.Panoramic_image_azimuth_left(panormamicImage);

            // Read azimuth right
            this.azimuthRight = PanoramicImage.Panoramic_image_azimuth_right(panormamicImage);

            // Read elevation bottom
            this.elevationBottom = PanoramicImage.Panoramic_image_elevation_bottom(panormamicImage);

            // Read elevation top
            this.elevationTop = PanoramicImage.Panoramic_image_elevation_top(panormamicImage);
        }
    }
}
