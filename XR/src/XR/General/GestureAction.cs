/*
 * Gesture kinds; None is 0 and the rest count up from there, so Tap is 1 and Hold is 13.
 */
namespace XR.General
{
    public enum GestureAction
    {
        None = 0,
        Tap,
        Zoom,
        Move,
        TranslateX,
        TranslateY,
        TranslateZ,
        RotateHV,
        RotateAboutX,
        RotateAboutY,
        RotateAboutZ,
        Position,
        Follow,
        Hold
    }
}
