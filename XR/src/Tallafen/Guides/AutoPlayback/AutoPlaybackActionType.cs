/*
 * Categories of auto-playback actions: media, selection, tool and ghost.
 */
namespace Tallafen.Guides.AutoPlayback
{
    public enum AutoPlaybackActionType
    {
        Media,
        Selection,
        Tool,
        Ghost
    }
}
