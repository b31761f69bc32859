/*
 * Wraps a native user handler. The constructor turns two delegates into a native callback table
 * and creates the handler from that table and the client session's pointer. fetchUsers forwards
 * the request. A user list that comes back through the callback is walked by size and index, each
 * entry is wrapped in a User, and the finished list is handed to the caller's UserCallbacks. The
 * native handler and callback table are freed in the finalizer.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Caldedor.Network;
using Caldedor.Viewer.User;

namespace Caldedor.Viewer
{

    public class UserHandler
    {
        private IntPtr userHandlerPointer;
        private IntPtr userCallbacksPointer;

        /// <summary>
        /// Held in fields so the function pointers given to native code stay valid for the
        /// handler's lifetime.
        /// </summary>
        private OnUsersFetchedCallback onUsersFetchedCallback;
        private OnErrorCallback onErrorCallback;


        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr User_handler_create(IntPtr userCallbacks, IntPtr clientSesssion);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern void User_handler_release(IntPtr userHandler);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern void User_handler_fetch_users(IntPtr userHandler);


        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr User_callbacks_create(
            [MarshalAs(UnmanagedType.FunctionPtr)]
            OnUsersFetchedCallback onUsersFetchedCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)]
            OnErrorCallback onErrorCallback);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern void User_callbacks_release(IntPtr userCallbacks);


        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern UInt32 Users_list_size(IntPtr users);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Users_list_at(IntPtr users, UInt32 index);


        /// <summary>
        /// The delegates must exist before User_callbacks_create, and its table before
        /// User_handler_create; clientSession is read only for its pointer.
        /// </summary>
        public UserHandler(UserCallbacks userCallbacks, ref ClientSession clientSession)
        {
            onUsersFetchedCallback = (users) => onUsersFetched(userCallbacks, users);
            // The native error value is passed on (Error.Unknown when null) with the ANSI
            // description.
            onErrorCallback = (error, errorDescription) =>
                userCallbacks.onError(error == IntPtr.Zero ? Caldedor.Viewer.Error.Unknown : (Caldedor.Viewer.Error)Marshal.ReadInt32(error), Marshal.PtrToStringAnsi(errorDescription));

            userCallbacksPointer = User_callbacks_create(onUsersFetchedCallback, onErrorCallback);

            userHandlerPointer = User_handler_create(userCallbacksPointer, clientSession.pointer);

        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void OnUsersFetchedCallback(IntPtr users);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void OnErrorCallback(IntPtr error, IntPtr errorDescription);


        /// <summary>
        /// Reads the size once and wraps indices 0 to size-1. With two users the list holds wraps
        /// of indices 0 and 1; with none, an empty list is still delivered.
        /// </summary>
        void onUsersFetched(UserCallbacks userCallbacks, IntPtr users)
        {
            //Retrieve the number of users contained in the list
            UInt32 size = Users_list_size(users);

            //Create an empty list to store the users
            List<Caldedor.Viewer.User.User> userList = new List<Caldedor.Viewer.User.User>();

            //Iterate through the list to get all users
            for (UInt32 i = 0; i < size; ++i)
            {
                //Retrieve the current user and add it to the list
                var user = new Caldedor.Viewer.User.User(Users_list_at(users, i));
                userList.Add(user);
            }

            userCallbacks.onUsersFetched(userList);
        }

        /// <summary>
        /// Destructor for user_handler
        /// </summary>
        ~UserHandler()
        {
            // Releases the handler first and then the callback table, so the handler is gone
            // before the callbacks it was built with.
            User_handler_release(userHandlerPointer);
            User_callbacks_release(userCallbacksPointer);
        }

        /// <summary>
        /// Fetches all users from server
        /// </summary>
        public void fetchUsers()
        {
            // Returns nothing; the users arrive through onUsersFetched, and failures through
            // onError.
            User_handler_fetch_users(userHandlerPointer);
        }
    }
}
