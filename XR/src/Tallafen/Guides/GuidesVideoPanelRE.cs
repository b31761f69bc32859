/*
 * Video panel variant that pauses playback, then opens the cached video file in MediaViewer.
 */
namespace Tallafen.Guides
{
    public class GuidesVideoPanelRE : GuidesVideoPanel
    {
        public override void Maximise()
        {
            ChangePlayState(PlayState.Paused);
            MediaViewer.Instance.MaximiseVideo(_videoURL, _mediaItem.Name);
        }
    }
}
