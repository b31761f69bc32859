using System.Collections.Generic;

namespace XR.General
{
    /// <summary>
    /// Little helper class for registering and locating globally useful monobehaviour singletons (use wisely!)
    /// </summary>
    public static class Managers
    {
        /// <summary>
        /// Keyed by the static type parameter, so registering as a base type and looking up as the
        /// derived type, or the other way round, will not match.
        /// </summary>
        private static readonly Dictionary<System.Type, object> _managers = new Dictionary<System.Type, object>();

        /// <summary>
        /// Add a new kind of manager to the dictionary
        /// </summary>
        public static void Add<T>(T globalSingleton)
        {
            System.Type typeofT = typeof(T);
            if (_managers.ContainsKey(typeofT))
            {
                // A later registration replaces the earlier one without warning.
                _managers[typeofT] = globalSingleton;
            }
            else
            {
                _managers.Add(typeof(T), globalSingleton);
            }
        }

        /// <summary>
        /// Unregister a singleton.  It is only removed if it is the same object that was registered, to avoid issues with delayed deactivations after a new instance is registered
        /// </summary>
        public static void Remove<T>(T globalSingleton)
        {
            System.Type typeofT = typeof(T);
            if (_managers.ContainsKey(typeofT))
            {
                object registeredSingleton = _managers[typeofT];
                // Reference comparison, so an old instance being torn down cannot remove a newer
                // one registered under the same type.
                if (registeredSingleton == (object)globalSingleton)
                {
                    _managers.Remove(typeofT);
                }
            }
        }

        /// <summary>
        /// Check to see if we have a singleton of a specific type
        /// </summary>
        public static bool Has<T>()
        {
            return _managers.ContainsKey(typeof(T));
        }

        /// <summary>
        /// Find a singleton reference by type (returns null if not found)
        /// </summary>
        public static T Get<T>()
        {
            if (_managers.ContainsKey(typeof(T)))
            {
                return (T)_managers[typeof(T)];
            }
            else
            {
                // Returns null for reference types, so callers must check Has or handle null.
                return default(T);
            }
        }
    }
}
