/*
 * Linearly maps a float from one range to another.
 */
namespace XR.Utility
{
    public static class FloatExtensions
    {
        public static float Remap(this float value, float inputMin, float inputMax, float outputMin, float outputMax)
        {
            // No clamping: 5 in [0, 10] maps to 50 in [0, 100], and 15 maps to 150.
            return (((value - inputMin) / (inputMax - inputMin)) * (outputMax - outputMin)) + outputMin;
        }
    }
}
