using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Caldedor.Utils;

namespace Caldedor.Viewer.User
{

    public partial class User
    {
        /// <summary>
        /// An optional string is a null pointer when absent, else an ANSI C string.
        /// </summary>
        private static Option<String> readString(IntPtr value)
        {
            if (value == IntPtr.Zero)
                return new Option<String>();

            return Marshal.PtrToStringAnsi(value);
        }

        /// <summary>
        /// Unlike the tag lists, the account-id list pointer is not checked for null, and the
        /// result is always a list, never absent.
        /// </summary>
        private static List<String> readAccountIds(IntPtr user)
        {
            IntPtr accountIdsList = User_account_ids(user);
            UInt32 size = User_account_ids_list_size(accountIdsList);
            List<String> ids = new List<String>((int)size);

            for (UInt32 i = 0; i < size; ++i)
            {
                ids.Add(Marshal.PtrToStringAnsi(User_account_ids_list_at(accountIdsList, i)));
            }

            return ids;
        }

    }

}
