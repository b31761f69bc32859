/*
 * Caches users by id after fetching them through a UserHandler. RequestUsers empties the cache,
 * builds a handler bound to the session and starts the fetch. The handler then calls back into
 * onUsersFetched or onError. Both callbacks clear RequestingUsers, so callers can poll that flag
 * to know when lookups are ready.
 */
using System.Collections.Generic;
using Caldedor.Network;
using Caldedor.Viewer;
using Caldedor.Viewer.User;

namespace DalriRa
{
    public class CaldedorUsersManager : UserCallbacks
    {
        public bool RequestingUsers 
        { 
            get; 
            private set; 
        }

        private UserHandler _userHandler;
        
        Dictionary<string, CaldedorUser> _usersDictionary = new Dictionary<string, CaldedorUser>();


        public void RequestUsers(ref ClientSession clientSession)
        {
            // Emptied first so users from an earlier request or session do not mix with the new
            // results.
            _usersDictionary.Clear();
            _userHandler = new UserHandler(this, ref clientSession);
            // Set before the request, since the users may arrive before fetchUsers returns.
            RequestingUsers = true;
            _userHandler.fetchUsers();
        }


        public CaldedorUser GetUser(string id)
        {
            // Returns null for an unknown id, which includes any id asked for while the fetch is
            // still running.
            return !_usersDictionary.ContainsKey(id) ? null : _usersDictionary[id];
        }


        public void Clear()
        {
            RequestingUsers = false;
            _usersDictionary.Clear();
        }


        public void onUsersFetched(List<User> users)
        {
            foreach (User user in users)
            {
                CaldedorUser caldedorUser = new CaldedorUser(user);
                // Add throws if an id is already in the dictionary.
                _usersDictionary.Add(user.id, caldedorUser);
            }

            RequestingUsers = false;
        }

        public void onError( Error error_type, string error_description)
        {
            RequestingUsers = false;
        }
    }
}
