/*
 * Holds the single DXGI texture format used here, 8-bit RGBA unorm, with its DXGI value 28.
 */
namespace uNvEncoder
{
    public enum DXGI_FORMAT
    {
        
        DXGI_FORMAT_R8G8B8A8_UNORM = 28,
    }
}
