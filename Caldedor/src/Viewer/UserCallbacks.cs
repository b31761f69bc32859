/*
 * Lists the events that a user caller implements: the fetched user list, or a failure with its
 * error kind and description.
 */
using System.Collections.Generic;

namespace Caldedor.Viewer
{
    public interface UserCallbacks
    {
        void onUsersFetched(List<User.User> users);
        void onError(Error error_type, string error_description);
    }
}
