/*
 * Recorder contract: a started check, start, stop, cancel, and the recorded audio as a string.
 */
namespace Evereal.VideoCapture
{
    public interface IRecorder
    {
        bool RecordStarted();

        bool StartRecord();

        bool StopRecord();

        bool CancelRecord();

        string GetRecordedAudio();
    }
}
