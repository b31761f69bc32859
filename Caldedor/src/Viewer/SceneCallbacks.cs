/*
 * Lists the events that a scene caller implements: a mesh part update, a failure, and the workzone
 * having opened.
 */
namespace Caldedor.Viewer
{
    public interface SceneCallbacks
    {
        void updateMeshPart(Scene.MeshPart meshPart);
        void onError(Error errorType, string errorDescription);
        void onWorkzoneOpened();
    }
}
