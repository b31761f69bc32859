/*
 * Defines the error kinds and the events that a project-level caller implements to receive fetched
 * projects, an opened workzone, tag lists and tags, or failures.
 */
using System.Collections.Generic;

namespace Caldedor.Viewer
{
    /// <summary>
    /// Members take the values 0 to 10 in declaration order, for example Unknown is 3, so inserting
    /// or reordering members changes the numbers of every later member.
    /// </summary>
    public enum Error
    {
        ProjectReadingError,
        MeshDecodingError,
        WorkzoneReadingError,
        Unknown,
        TagReadingError,
        NotFound,
        scene_file_not_found,
        scene_modification_too_old,
        unknown_node,
        workzone_not_opened,
        file_corrupted_or_missing
    };

    public interface ProjectCallbacks
    {
        void onProjectsFetched(List<Project.Project> projects);
        void onProjectOpened(Scene.Workzone workzone);
        void onTagListsFetched(List<Scene.TagList> tag_lists);
        void onTagsFetched(List<Scene.Tag> tags);
        void onError(Error error_type, string error_description);
    }
}
