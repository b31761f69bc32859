/*
 * Extends the capture contract with encoder, muxer and transcode completion callbacks and access
 * to its encoder.
 */
namespace Evereal.VideoCapture
{
    public interface IVideoCapture : ICapture
    {
        void OnEncoderComplete(string path);

        void OnMuxerComplete(string path);

        void OnMuxerError();

        void OnTranscodeComplete(string path);

        EncoderBase GetEncoder();
    }
}
