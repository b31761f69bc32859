/*
 * Builds a managed user from a native user pointer, copying every field once in the constructor.
 * Required strings are read directly as ANSI strings, optional ones become Option values through
 * readString, and the account ids become a list through readAccountIds.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Caldedor.Utils;

namespace Caldedor.Viewer.User
{

    public partial class User
    {

        public String id { get; private set; }
        public String firstName { get; private set; }
        public Option<String> lastName { get; private set; }
        public Option<String> company { get; private set; }
        public Option<String> title { get; private set; }
        public String email { get; private set; }
        public String avatarUri { get; private set; }
        public List<String> accountIds { get; private set; }


        /// <summary>
        /// The string accessors' results are read as ANSI strings in the constructor, either
        /// directly or through readString.
        /// </summary>
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr User_id(IntPtr user);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr User_first_name(IntPtr user);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr User_last_name(IntPtr user);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr User_company(IntPtr user);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr User_title(IntPtr user);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr User_email(IntPtr user);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr User_avatar_uri(IntPtr user);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr User_account_ids(IntPtr user);


        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern UInt32 User_account_ids_list_size(IntPtr accountIds);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr User_account_ids_list_at(IntPtr accountIds, UInt32 index);


        /// <summary>
        /// The user pointer must stay valid for the whole constructor. PtrToStringAnsi returns null
        /// for a zero pointer, so a missing required field yields a null string rather than an
        /// exception.
        /// </summary>
        public User(IntPtr user)
        {
            id = Marshal.PtrToStringAnsi(User_id(user));
            firstName = Marshal.PtrToStringAnsi(User_first_name(user));
            lastName = readString(User_last_name(user));
            company = readString(User_company(user));
            title = readString(User_title(user));
            email = Marshal.PtrToStringAnsi(User_email(user));
            avatarUri = Marshal.PtrToStringAnsi(User_avatar_uri(user));
            // readAccountIds receives the user pointer itself, not a pointer to the account-ids
            // list.
            accountIds = readAccountIds(user);
        }

    }

}
