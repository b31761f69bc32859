/*
 * Wraps a native project handler from caldedor_sdk_c_api.dll. The constructor turns five managed
 * delegates into a native callback table, then creates the handler from that table and the client
 * session's pointer. fetchProjects, openProject, fetchTagLists and fetchTags only forward a
 * request to the native handler. Results come back through the callbacks, where native lists are
 * walked by size and index. Each entry is wrapped in a Project, TagList or Tag, and an opened
 * workzone in a Workzone, before it reaches the caller's ProjectCallbacks. Native memory is freed
 * by ReleasePointer, or by the finalizer when ReleasePointer was never called.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Caldedor.Network;
using Caldedor.Viewer.Project;
using Caldedor.Viewer.Scene;

namespace Caldedor.Viewer
{

    public class ProjectHandler
    {
        /// <summary>
        /// Native handler created from projectCallbacksPointer; every request method passes it to
        /// the DLL.
        /// </summary>
        private IntPtr projectHandlerPointer;
        /// <summary>
        /// Native callback table; it is created before the handler that uses it and released after
        /// that handler.
        /// </summary>
        private IntPtr projectCallbacksPointer;

        /// <summary>
        /// The delegates are held in fields so they stay reachable while native code keeps the
        /// function pointers made from them; if the GC collected one, a later native callback would
        /// have no valid target.
        /// </summary>
        private OnProjectsFetchedCallback onProjectsFetchedCallback;
        private OnProjectOpenedCallback onProjectOpenedCallback;
        private OnTagListsFetchedCallback onTagListsFetchedCallback;
        private OnTagsFetchedCallback onTagsFetchedCallback;
        private OnErrorCallback onErrorCallback;


        /// <summary>
        /// Creates the native handler from an existing callback table and the session pointer.
        /// </summary>
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Project_handler_create(IntPtr projectCallbacks, IntPtr clientSesssion);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern void Project_handler_release(IntPtr projectHandler);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern void Project_handler_fetch_projects(IntPtr projectHandler);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern void Project_handler_open_project(IntPtr projectHandler,
            [MarshalAs(UnmanagedType.LPStr)] string projectId);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern void Project_handler_fetch_tag_lists(IntPtr projectHandler,
            [MarshalAs(UnmanagedType.LPStr)] string projectId);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern void Project_handler_fetch_tags(IntPtr projectHandler,
            [MarshalAs(UnmanagedType.LPStr)] string projectId,
            [MarshalAs(UnmanagedType.LPStr)] string tagListId);


        /// <summary>
        /// Each delegate is marshaled to a function pointer, so the argument order here must match
        /// the native parameter order.
        /// </summary>
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Project_callbacks_create(
            [MarshalAs(UnmanagedType.FunctionPtr)]
            OnProjectsFetchedCallback onProjectsFetchedCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)]
            OnProjectOpenedCallback onProjectOpenedCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)]
            OnTagListsFetchedCallback onTagListsFetchedCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)]
            OnTagsFetchedCallback onTagsFetchedCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)]
            OnErrorCallback onErrorCallback);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern void Project_callbacks_release(IntPtr projectCallbacks);


        /// <summary>
        /// The list accessors below are used only inside the callbacks, to read the lists the
        /// native side hands over.
        /// </summary>
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern UInt32 Projects_list_size(IntPtr projects);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Projects_list_at(IntPtr projects, UInt32 index);


        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern UInt32 Tag_list_list_size(IntPtr tagLists);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_list_list_at(IntPtr tagLists, UInt32 index);


        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern UInt32 Tags_list_size(IntPtr tags);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tags_list_at(IntPtr tags, UInt32 index);


        /// <summary>
        /// The delegates are built first because Project_callbacks_create needs them, and
        /// Project_handler_create needs the table that call returns. clientSession is taken by ref,
        /// but only its pointer is read.
        /// </summary>
        public ProjectHandler(ProjectCallbacks projectCallbacks, ref ClientSession clientSession)
        {
            onProjectsFetchedCallback = (projects) => onProjectsFetched(projectCallbacks, projects);
            // The opened workzone pointer is wrapped in a Workzone before it reaches the caller.
            onProjectOpenedCallback = (workzone) => projectCallbacks.onProjectOpened(new Workzone(workzone));
            onTagListsFetchedCallback = (tagLists) => onTagListsFetched(projectCallbacks, tagLists);
            onTagsFetchedCallback = (tags) => onTagsFetched(projectCallbacks, tags);
            // The native error argument points to the error value (Error.Unknown when null); the
            // description text is read as an ANSI string.
            onErrorCallback = (error, errorDescription) =>
                projectCallbacks.onError(error == IntPtr.Zero ? Caldedor.Viewer.Error.Unknown : (Caldedor.Viewer.Error)Marshal.ReadInt32(error), Marshal.PtrToStringAnsi(errorDescription));

            projectCallbacksPointer = Project_callbacks_create(
                onProjectsFetchedCallback,
                onProjectOpenedCallback,
                onTagListsFetchedCallback,
                onTagsFetchedCallback,
                onErrorCallback);

            projectHandlerPointer = Project_handler_create(projectCallbacksPointer, clientSession.pointer);

        }

        /// <summary>
        /// StdCall must match the convention the native side uses when calling back; each delegate
        /// receives raw IntPtr values that the methods below unpack.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void OnProjectsFetchedCallback(IntPtr projects);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void OnProjectOpenedCallback(IntPtr workzone);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void OnTagListsFetchedCallback(IntPtr tagLists);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void OnTagsFetchedCallback(IntPtr tags);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void OnErrorCallback(IntPtr error, IntPtr errorDescription);


        /// <summary>
        /// Turns a native project list into a managed list by reading the size once and then
        /// wrapping indices 0 to size-1. For size 3 the loop reads indices 0, 1 and 2; for size 0
        /// an empty list is still passed to onProjectsFetched.
        /// </summary>
        void onProjectsFetched(ProjectCallbacks projectCallbacks, IntPtr projects)
        {
            //Retrieve the number of projects contained in the list
            UInt32 size = Projects_list_size(projects);

            //Create an empty list to store the projects
            List<Project.Project> projectList = new List<Project.Project>();

            //Iterate through the list to get all projects
            for (UInt32 i = 0; i < size; ++i)
            {
                //Retrieve the current project and add it to the list
                var project = new Project.Project(Projects_list_at(projects, i));
                projectList.Add(project);
            }

            projectCallbacks.onProjectsFetched(projectList);
        }

        /// <summary>
        /// Same size-then-index walk as onProjectsFetched, with each entry wrapped in a TagList.
        /// </summary>
        void onTagListsFetched(ProjectCallbacks projectCallbacks, IntPtr tagLists)
        {
            //Retrieve the number of TagLists contained in the list
            UInt32 size = Tag_list_list_size(tagLists);

            //Create an empty list to store the TagLists
            List<Scene.TagList> tagListList = new List<Scene.TagList>();

            //Iterate through the list to get all TagLists
            for (UInt32 i = 0; i < size; ++i)
            {
                //Retrieve the current TagList and add it to the list
                var tagList = new TagList(Tag_list_list_at(tagLists, i));
                tagListList.Add(tagList);
            }

            projectCallbacks.onTagListsFetched(tagListList);
        }

        /// <summary>
        /// Same walk for tags, with each entry becoming a Scene.Tag.
        /// </summary>
        void onTagsFetched(ProjectCallbacks projectCallbacks, IntPtr tags)
        {
            //Retrieve the number of Tags contained in the list
            UInt32 size = Tags_list_size(tags);

            //Create an empty list to store the Tags
            List<Scene.Tag> tagList = new List<Scene.Tag>();

            //Iterate through the list to get all Tags
            for (UInt32 i = 0; i < size; ++i)
            {
                //Retrieve the current Tag and add it to the list
                var tag = new Scene.Tag(Tags_list_at(tags, i));
                tagList.Add(tag);
            }

            projectCallbacks.onTagsFetched(tagList);
        }

        /// <summary>
        /// Explicit release: frees the handler, then its callback table, and suppresses the
        /// finalizer so the same pointers are not released a second time. The pointers are not
        /// cleared, so a request method called afterwards would pass a released pointer.
        /// </summary>
        public void ReleasePointer()
        {
            Project_handler_release(projectHandlerPointer);
            Project_callbacks_release(projectCallbacksPointer);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor for project_handler
        /// </summary>
        ~ProjectHandler()
        {
            // Runs only when ReleasePointer was not called, and uses the same order: handler
            // before callbacks.
            Project_handler_release(projectHandlerPointer);
            Project_callbacks_release(projectCallbacksPointer);
        }

        /// <summary>
        /// Fetches all projects from server
        /// </summary>
        public void fetchProjects()
        {
            Project_handler_fetch_projects(projectHandlerPointer);
        }

        /// <summary>
        /// projectId is marshaled as an ANSI C string; the method returns nothing, so any result
        /// comes back through the callbacks registered in the constructor.
        /// </summary>
        public void openProject(string projectId)
        {
            Project_handler_open_project(projectHandlerPointer, projectId);
        }

        public void fetchTagLists(string projectId)
        {
            Project_handler_fetch_tag_lists(projectHandlerPointer, projectId);
        }

        /// <summary>
        /// Both ids are marshaled as ANSI C strings; the tags come back through onTagsFetched.
        /// </summary>
        public void fetchTags(string projectId, string tagListId)
        {
            Project_handler_fetch_tags(projectHandlerPointer, projectId, tagListId);
        }



    }
}
