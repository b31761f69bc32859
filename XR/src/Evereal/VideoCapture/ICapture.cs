/*
 * Capture contract: start, stop and cancel each return bool, and status is readable.
 */
namespace Evereal.VideoCapture
{
    public interface ICapture
    {
        CaptureStatus status { get; }

        bool StartCapture();

        bool StopCapture();

        bool CancelCapture();
    }
}
