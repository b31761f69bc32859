using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using XR.External;
using XR.General;

namespace XR.ManageCache
{
	// This class manages all caches in use on this device
	public class ServerCacheManager
	{
		// File Cache Manager
		private BaseFileCacheManager _fileCacheManager;
		// Server Data
		private readonly string _cachePath = "";
		private readonly string _persistentDataPath = "";
		
		private ServerCacheHandler _currentServerCache;
		private List<ServerCacheHandler> _serverCacheHandlers = new List<ServerCacheHandler>();
		private ProgressStream _progressStream;

		public List<ServerCacheHandler> ServerCacheHandlers => _serverCacheHandlers;

		public ServerCacheHandler CurrentServerCache => _currentServerCache;

		// Checksum value of last retrieved project data
		public string LastChecksum
		{
			get
			{
				if (_currentServerCache == null)
					return string.Empty;
				
				return _currentServerCache.Checksum;
			}
		}

		// Checks if there's locally cached guides
		public bool HasCachedGuides
		{
			get
			{
				if (_currentServerCache == null)
					return false;
			
				return _currentServerCache.HasCachedGuides;
			}
		}

		// Checks if there's locally cached models
		public bool HasCachedModels
		{
			get
			{
				if (_currentServerCache == null)
					return false;
			
				return _currentServerCache.HasCachedModels;
			}
		}

		// Checks if there's locally cached projects
		public bool HasCachedProjects
		{
			get
			{
				if (_currentServerCache == null)
					return false;
			
				return _currentServerCache.HasCachedProjects;
			}
		}

		// Checks if there's locally cached panoramics
		public bool HasCachedPanoramics
		{
			get
			{
				if (_currentServerCache == null)
					return false;
			
				return _currentServerCache.HasCachedPanoramics;
			}
		}

		// Path to cached data
		public string CachePath
        {
			get
			{
				if (_currentServerCache == null)
					return string.Empty;

				return _currentServerCache.CachePath;
			}
		}

		// Path to cached projects data file
		public string ProjectsFile
		{
			get
			{
				if (_currentServerCache == null)
					return string.Empty;

				return _currentServerCache.ProjectsFile;
			}
		}

		// Path to cached models data file
		public string ModelsFile
		{
			get
			{
				if (_currentServerCache == null)
					return string.Empty;

				return _currentServerCache.ModelsFile;
			}
		}

		// Path to cached guides data file
		public string GuidesFile
		{
			get
			{
				if (_currentServerCache == null)
					return string.Empty;

				return _currentServerCache.GuidesFile;
			}
		}

		// Path to cached panoramics data file
		public string PanoramasFile
		{
			get
			{
				if (_currentServerCache == null)
					return string.Empty;

				return _currentServerCache.PanoramasFile;
			}
		}
		
		// Constructor
		public ServerCacheManager(BaseFileCacheManager fileCacheManager, string cachePath, string persistentDataPath, ProgressStream progressStream)
		{
			_fileCacheManager = fileCacheManager;
			
			_cachePath = cachePath;
			_persistentDataPath = persistentDataPath;
			_progressStream = progressStream;

			// This runs at construction. The first cache folder found becomes the current one, and
			// the CacheChanged event fires before the constructor returns.
			FindExistingServerCaches();
		}

		// Use Server Cache by Server Cache Handler
		public bool UseServerCache(ServerCacheHandler serverCacheHandler)
		{
			// Returns false when the requested cache is already current. Identity is by server ID,
			// not by handler instance.
			if (_currentServerCache != null && _currentServerCache.ServerID == serverCacheHandler.ServerID)
				return false;
			
			SetCurrentServerCache(serverCacheHandler);
			return true;
		}

		// Uses a specific server cache based on its ID or alias name (Creates new one if not found)
		public bool UseServerCache(Guid serverID, string serverAlias)
		{
			// Check current Server Cache
			if (_currentServerCache != null && _currentServerCache.ServerID == serverID)
				return false;
			
			// Check if any of the Server Cache Handlers has that server ID
			foreach (ServerCacheHandler serverCacheHandler in _serverCacheHandlers)
			{
				// A match on ID is tried before a match on alias. The alias is then added so that
				// later lookups by this name also succeed.
				if (serverCacheHandler.ServerID == serverID)
				{
					SetCurrentServerCache(serverCacheHandler);
					_currentServerCache.AddServerCacheAlias(serverAlias);
					return true;
				}
			}
			
			// Now Check if any of the Server Cache Handlers have that server name as an alias
			foreach (ServerCacheHandler serverCacheHandler in _serverCacheHandlers)
			{
				if (serverCacheHandler.ServerCacheHasAlias(serverAlias))
				{
					// When the alias matches but a real ID is supplied, the cache is renamed to
					// that ID: its folders move, and licence keys are moved to the new ID.
					if (serverID != Guid.Empty) 
						FixServerCacheID(serverCacheHandler, serverID);
					
					SetCurrentServerCache(serverCacheHandler);
					return true;
				}
			}
			
			// Create New server Handler
			if (serverID == Guid.Empty)
				serverID = Guid.NewGuid();
			
			SetCurrentServerCache(CreateNewServerCache(serverID, serverAlias));

			// This check is never true, because the constructor either returns a handler or
			// throws.
			if (_currentServerCache == null)
				Debug.LogError($"Failed to create new Server Cache Handler with identifier {serverID}");
			
			return true;
		}

		// Gets a list of all server caches with data in cache
		public List<ServerCacheHandler> GetAllCachesWithContent()
		{
			List<ServerCacheHandler> result = new List<ServerCacheHandler>();

			foreach (ServerCacheHandler serverCacheHandler in _serverCacheHandlers)
			{
				if (serverCacheHandler.HasCachedData) 
					result.Add(serverCacheHandler);
			}

			return result;
		}

        // Returns a list of all cached files
        public List<CachedFile> GetListOfAllCachedFiles()
        {
	        if (_currentServerCache == null)
		        return new List<CachedFile>();
	        
	        return _currentServerCache.GetListOfAllCachedFiles();
        }

		// Gets the total cache size and file count of all cached files for the current server
		public void GetTotals(out int fileCount, out int size)
		{
	        if (_currentServerCache == null)
	        {
		        fileCount = 0;
		        size = 0;

		        return;
	        }
	        
	        _currentServerCache.GetTotals(out fileCount, out size);
		}

		// Clears all server caches
		public void ClearAllServerCaches()
		{
			foreach (ServerCacheHandler serverCacheHandler in _serverCacheHandlers)
				ClearServerCache(serverCacheHandler, serverCacheHandler.ServerID == _currentServerCache.ServerID); // Dont announce cache changes if its not te current server cache
		}

        // Clears the specified server cache
		public void ClearServerCache(ServerCacheHandler serverCacheHandler, bool announceCacheChanges = true) 
		{
			serverCacheHandler.ClearCache(announceCacheChanges);
		}

        // Adds to cached understanding and saves to file
        public void AddToCachedUnderstanding(CachedFile cachedFile)
        {
	        if (_currentServerCache != null)
		        _currentServerCache.AddToCachedUnderstanding(cachedFile);
        }

        // Removes from cached understanding and saves to file
        public void RemoveFromCachedUnderstanding(CachedFile cachedFile)
        {
	        if (_currentServerCache != null)
		        _currentServerCache.RemoveFromCachedUnderstanding(cachedFile);
        }

		// Gets the model by it's ID from the current server cache if its in the cach
		public CADFile GetModelByID(string id)
		{
			if (_currentServerCache == null)
				return null;
			
			return _currentServerCache.GetModelByID(id);
		}

		// Gets the cached file by it's type and ID from the current server cache if its in the cach
		public CachedFile GetCachedFileByID(CachedFile.CachedFileType cachedFileType, string id)
		{
			if (_currentServerCache == null)
				return null;
			
			return _currentServerCache.GetCachedFileByID(cachedFileType, id);
		}

		// Gets the cached status by it's type and ID from the current server cache if its in the cach
        public bool GetCachedStatus(CachedFile.CachedFileType cachedFileType, string id)
        {
	        if (_currentServerCache == null)
		        return false;

	        return _currentServerCache.GetCachedStatus(cachedFileType, id);
        }

        // Checks if a device directory info is a server cache it knows about
        public bool IsDirectoryServerCache(DirectoryInfo directoryInfo)
        {
	        foreach (ServerCacheHandler serverCacheHandler in _serverCacheHandlers)
	        {
		        // The comparison is an exact string match against the stored path, with no
		        // normalisation of separators or case.
		        if (serverCacheHandler.CachePath == directoryInfo.FullName)
			        return true;
	        }

	        return false;
        }

		// Creates a new server cache instance and adds it to the list of server cache instances
		private ServerCacheHandler CreateNewServerCache(Guid serverID, string serverAlias)
		{
			// Cache folders are named by the server ID as a string. FindExistingServerCaches
			// treats folder names as identifiers on the next launch.
			string serverCachePath = Path.Combine(_cachePath, serverID.ToString());
			string serverPersistentDataPath = Path.Combine(_persistentDataPath, serverID.ToString());

			ServerCacheHandler serverCacheHandler = new ServerCacheHandler(serverCachePath, serverID, serverAlias, serverPersistentDataPath, _progressStream);
			_serverCacheHandlers.Add(serverCacheHandler);

			return serverCacheHandler;
		}

		// Fix a server cache id when we have it as an alias already
		private void FixServerCacheID(ServerCacheHandler serverCacheHandler, Guid newServerID)
		{
			string serverCachePath = Path.Combine(_cachePath, newServerID.ToString());
			string serverPersistentDataPath = Path.Combine(_persistentDataPath, newServerID.ToString());
			Guid oldServerGUID = serverCacheHandler.ServerID;
			
			// Alert the license manager that we are changing the server ID to make sure to move any license keys to their new player pref key
			BaseLicensingManager.Instance.CorrectOldCachePlayerPrefs(oldServerGUID, newServerID);
			
			// Correct Server Cache Handler
			serverCacheHandler.AlterServerCache(newServerID, serverCachePath, serverPersistentDataPath);
		}

		// Goes through Base Cache Path's folders and finds Server Caches.
		// If no current server cache is defined, sets the first server cache as the current one.
		private void FindExistingServerCaches()
		{
			_serverCacheHandlers.Clear();
			_currentServerCache = null;

			// This throws if the base cache path does not exist. The order of the returned folders
			// decides which cache becomes current.
			foreach (string serverCachePath in Directory.GetDirectories(_cachePath))
			{
				DirectoryInfo cacheDirectoryInfo = new DirectoryInfo(serverCachePath);
				// Only folders containing the listing file are treated as caches. Other folders
				// are logged and ignored.
				if (ServerCacheHandler.IsServerCache(cacheDirectoryInfo.FullName))
				{
					string serverIdentifier = cacheDirectoryInfo.Name;
					ServerCacheHandler serverCacheHandler = new ServerCacheHandler(Path.Combine(_cachePath, serverIdentifier), Path.Combine(_persistentDataPath, serverIdentifier), _progressStream);

					_serverCacheHandlers.Add(serverCacheHandler);

					if (_currentServerCache == null)
						SetCurrentServerCache(serverCacheHandler);
				}
				else
				{
					Debug.LogError("Found Potential Server Cache " + cacheDirectoryInfo.FullName + ", However Does Not Contain Cache Understanding");
				}
			}
		}

		// Sets the current server cache
		private void SetCurrentServerCache(ServerCacheHandler serverCacheHandler)
		{
			// Switching to the cache that is already current raises no CacheChanged event.
			if (_currentServerCache != null && _currentServerCache.ServerID == serverCacheHandler.ServerID)
				return;
			
			_currentServerCache = serverCacheHandler;
			_fileCacheManager.CacheChanged?.Invoke();
		}
	}
}
