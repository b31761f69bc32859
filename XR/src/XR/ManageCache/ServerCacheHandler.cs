using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Collections.Generic;
using Ionic.Zip;
using UnityEngine;
using XR.External;

namespace XR.ManageCache
{
	// This class handles a server's cache
    public class ServerCacheHandler
    {
		private ServerCachedFileListing _serverCachedFileListing;
		private ProgressStream _progressStream;
        private ServerCacheFileWriter _serverCacheWriter;
        
		// Server Data
		private string _serverName = "";
		private string _cachePath = "";
        private string _persistentDataPath = "";

		// File paths
		private string _projectsFile = "";
		private string _modelsFile = "";
		private string _guidesFile = "";
		private string _panoramasFile = "";
        private string _modelsDataChecksumFile = "";
        private string _cachedUnderstandingFile = "";

		// Checksum value of last retrieved project data
		private string _checksum = string.Empty;

        // Identifier used to reference server in files and code
		public string ServerIdentifier => _serverName;
        // Unique identifier for this server
		public Guid ServerID => _serverCachedFileListing.ServerID;
        // Name of this server's cache
		public string ServerName => _serverCachedFileListing.ServerCacheName;
        // Alternative names used by this server
		public List<string> AlternativeServerNames => _serverCachedFileListing.AlternativeServerCacheNames;

		// Checksum value of last retrieved project data
		public string Checksum => _checksum;

        public Action CachedModelListingChanged;
        public Action CachedExperienceListingChanged;
        public Action CachedGuideListingChanged;
        public Action CachedPanoramicListingChanged;
        public Action CachedScanListingChanged;

        // Has locally cached data
        public bool HasCachedData
        {
	        get
	        {
		        if (_serverCachedFileListing == null) 
			        return false;
		        
		        return (_serverCachedFileListing.CachedFiles != null && _serverCachedFileListing.CachedFiles.Count > 0);
	        }
        }
		
		// Has locally cached guides
		public bool HasCachedGuides => File.Exists(_guidesFile);

		// Has locally cached models
		public bool HasCachedModels => (File.Exists(_modelsFile) && !string.IsNullOrEmpty(_checksum));

		// Has locally cached projects
		public bool HasCachedProjects => File.Exists(_projectsFile);

		// Has locally cached panoramics
		public bool HasCachedPanoramics => File.Exists(_panoramasFile);

		// Path to cached data
		public string CachePath => _cachePath;
        public string PersistentDataPath => _persistentDataPath;

        // Path to cached projects data file
		public string ProjectsFile => _projectsFile;
        // Path to cached models data file
		public string ModelsFile => _modelsFile;
        // Path to cached guides data file
		public string GuidesFile => _guidesFile;
        // Path to cached panoramics data file
		public string PanoramasFile => _panoramasFile;

        // Constructor for instantiating the handler when the server identifier AND name are known
		public ServerCacheHandler(string serverCachePath, string serverPersistentDataPath, ProgressStream progressStream)
		{
			InitialiseServerCacheHandler(serverCachePath, serverPersistentDataPath, progressStream);

			// A listing read from disk with no ID gets a fresh one here and is written back at
			// once, so the ID stays the same on the next launch.
			if (_serverCachedFileListing != null && _serverCachedFileListing.ServerID == Guid.Empty)
			{
				_serverCachedFileListing.ServerID = Guid.NewGuid();
				UpdateCachedUnderstandingFile();
			}
		}
		
		// Constructor for instantiating the handler when the server identifier is known but not the name
		public ServerCacheHandler(string serverCachePath, Guid serverID, string serverAlias, string serverPersistentDataPath, ProgressStream progressStream)
        {
	        InitialiseServerCacheHandler(serverCachePath, serverPersistentDataPath, progressStream);

	        // The given ID replaces whatever the listing holds. A new listing is created if
	        // initialisation could not load one.
	        CreateServerCachedFileListing();
	        _serverCachedFileListing.ServerID = serverID;
	        AddServerCacheAlias(serverAlias);
        }

        public static bool IsServerCache(string serverCachePath)
        {
	        string cacheFile = Path.Combine(serverCachePath, "cachedUnderstanding.dat");
	        
	        return File.Exists(cacheFile);
        }
        
        // Alters existing server cache to a new implementation
		public void AlterServerCache(Guid newServerID, string newServerCachePath, string newServerPersistentDataPath)
		{
			// The old paths are captured before the fields are overwritten. They are needed both
			// to rewrite the paths of the cached entries and to move the directories.
			string originalServerCachePath = _cachePath;
            string originalServerPersistentDataPath = _persistentDataPath;
			
			_cachePath = newServerCachePath;
            _persistentDataPath = newServerPersistentDataPath;
			_serverCachedFileListing.ServerID = newServerID;
			
			// File paths must be recomputed before the listing is saved, so that the listing is
			// written to the new location.
			SetFilePaths();
			_serverCachedFileListing.AlterCachedFilesCachePaths(originalServerCachePath, _cachePath);
			
			// Directory.Move throws if the destination already exists, so the new path must not be
			// in use.
			if (Directory.Exists(originalServerCachePath))
				Directory.Move(originalServerCachePath, _cachePath);
			else
				Directory.CreateDirectory(_cachePath);
            
            if (Directory.Exists(originalServerPersistentDataPath))
	            Directory.Move(originalServerPersistentDataPath, _persistentDataPath);
			else
				Directory.CreateDirectory(_persistentDataPath);
			
			// The writer is repointed before saving. Otherwise the listing would be written back
			// into the old, moved-away directory.
			_serverCacheWriter.AlterCacheUnderstandingFilePath(_cachedUnderstandingFile);
			UpdateCachedUnderstandingFile();
		}

		// Adds an alias to add for the same data server
		public void AddServerCacheAlias(string serverAlias)
		{
			_serverCachedFileListing.AddServerCacheAlias(serverAlias);
		}

		// Checks if the server instance has the specified alias
		public bool ServerCacheHasAlias(string serverAlias)
		{
			// Matching is by exact string, so the comparison is case-sensitive.
			if (_serverCachedFileListing.KnownAliases.Contains(serverAlias))
				return true;

			return false;
		}

        // Returns the list of all cached files
        public List<CachedFile> GetListOfAllCachedFiles()
        {
	        if (_serverCachedFileListing == null)
		        return new List<CachedFile>();
	        
	        return _serverCachedFileListing.GetListOfAllCachedFiles();
        }

		// Clears the cache from this server
		public void ClearCache(bool announceCacheChanges = true)
		{
			// Everything under the cache path is removed, including the listing file itself.
			// Failures are logged per entry and the remaining entries are still attempted.
			DirectoryInfo directory = new DirectoryInfo(_cachePath);
            //Delete each file
            foreach (FileInfo file in directory.GetFiles())
            {
                try { file.Delete(); }
                catch (Exception ex) { Debug.LogError("Exception deleting file in cache: " + ex); }
            }

            // Delete each directory
            foreach (DirectoryInfo subDirectory in directory.GetDirectories())
            {
                try { subDirectory.Delete(true); }
                catch (Exception ex) { Debug.LogError("Exception deleting folder in cache: " + ex); }
            }

			// The models file is already gone, so HasCachedModels reads false from here on.
			_checksum = string.Empty;
			
			if (File.Exists(_modelsDataChecksumFile))
				File.Delete(_modelsDataChecksumFile);

            // The listing is cleared last. It saves through its callback, which rewrites the
            // listing file that was just deleted.
            CreateServerCachedFileListing();
            _serverCachedFileListing.ClearCache(announceCacheChanges);
		}

		// Returns the total number of files and the total byte size of cached files
		// (Not including those with invalid caching)
		public void GetTotals(out int fileCount, out int size)
		{
	        if (_serverCachedFileListing == null)
	        {
		        fileCount = 0;
		        size = 0;

		        return;
	        }
	        
	        _serverCachedFileListing.GetTotals(out fileCount, out size);
		}

		// Updates the checksum value for the latest project data and saves the file
		public void UpdateChecksumValue(string checksumValue)
		{
			_checksum = checksumValue;
            
			SaveModelDataChecksumStringToFile();
		}

		// Returns the checksum value currently saved in the file
		public string GetModelDataChecksumStringFromFile()
		{
			if (File.Exists(_modelsDataChecksumFile))
				return File.ReadAllText(_modelsDataChecksumFile);

            return string.Empty;
		}

        // Adds a cached file to the cached understanding
        public void AddToCachedUnderstanding(CachedFile cachedFile)
        {
	        // The listing is created on demand, so adding works even when reading the listing file
	        // failed.
	        CreateServerCachedFileListing();
	        _serverCachedFileListing.AddCachedFile(cachedFile);
        }

        // Removes a cached file from the cached understanding
        public void RemoveFromCachedUnderstanding(CachedFile cachedFile)
        {
	        if (_serverCachedFileListing == null)
		        return;

            _serverCachedFileListing.RemoveCachedFile(cachedFile);
        }

		// Get the cached CADFile by ID
		public CADFile GetModelByID(string id)
		{
			if (_serverCachedFileListing == null) 
				return null;

			return _serverCachedFileListing.GetModelByID(id);
		}

		// Gets a specified cached file
		public CachedFile GetCachedFileByID(CachedFile.CachedFileType cachedFileType, string id)
		{
			if (_serverCachedFileListing == null) 
				return null;

			return _serverCachedFileListing.GetCachedFileByID(cachedFileType, id);
		}

		// Gets the cached status for the requested model
		public bool GetCachedStatus(CachedFile.CachedFileType cachedFileType, string id)
		{
			if (_serverCachedFileListing == null) 
				return false;

			return _serverCachedFileListing.GetCachedStatus(cachedFileType, id);
		}

		// Returns a list of all cached models
		public CADFile[] GetCachedModels()
		{
			// This and the following getters assume a listing exists and throw if none was loaded.
			List<ModelCachedFile> cachedModels = _serverCachedFileListing.GetCachedModels();

            CADFile[] result = new CADFile[cachedModels.Count];
			for (int i = 0; i < cachedModels.Count; i++)
				result[i] = cachedModels[i].CADFile;

			return result;
		}

		// Returns a list of all cached experiences
		public Experience[] GetCachedExperiences()
		{
			List<ExperienceCachedFile> cachedExperiences = _serverCachedFileListing.GetCachedExperiences(true);
			
            Experience[] result = new Experience[cachedExperiences.Count];
			for (int i = 0; i < cachedExperiences.Count; i++)
			{
				result[i] = cachedExperiences[i].Experience;
				// This writes onto the returned Experience instance, attaching its model before it
				// is handed out.
				result[i].AssociatedCADFile = cachedExperiences[i].CADFile;
			}

			return result;
		}

		// Returns a list of all cached guides
		public Guide[] GetCachedGuides()
		{
			List<GuideCachedFile> cachedGuides = _serverCachedFileListing.GetCachedGuides();

            Guide[] result = new Guide[cachedGuides.Count];
			for (int i = 0; i < cachedGuides.Count; i++)
				result[i] = cachedGuides[i].GuideFile;

			return result;
		}

		// Returns a list of all cached panoramics
        public PanoramicFile[] GetCachedPanoramicFiles()
        {
			List<PanoramicCachedFile> cachedPanoramics = _serverCachedFileListing.GetCachedPanoramics();

			PanoramicFile[] result = new PanoramicFile[cachedPanoramics.Count];
			for (int i = 0; i < cachedPanoramics.Count; i++)
				result[i] = cachedPanoramics[i].PanoramicFile;

			return result;
		}

		// Returns a list of all cached scans
        public CADFile[] GetCachedScans()
        {
			List<ScanCachedFile> cachedScans = _serverCachedFileListing.GetCachedScans();

			CADFile[] result = new CADFile[cachedScans.Count];
			for (int i = 0; i < cachedScans.Count; i++)
				result[i] = cachedScans[i].ScanFile;

			return result;
		}

		
		private void InitialiseServerCacheHandler(string serverCachePath, string serverPersistentDataPath, ProgressStream progressStream)
		{
			// The shared stream is kept here, but ReadCachedUnderstandingFile replaces it and then
			// sets it to null.
			_progressStream = progressStream;
			
			_cachePath = serverCachePath;
            _persistentDataPath = serverPersistentDataPath;
			// Paths must be set before the writer is built, because the writer takes the listing
			// file path.
			SetFilePaths();
			
			_serverCacheWriter = new ServerCacheFileWriter(_cachedUnderstandingFile);

			// Ensure the cache directory exists
			if (!Directory.Exists(_cachePath))
				Directory.CreateDirectory(_cachePath);
            
            if (!Directory.Exists(_persistentDataPath))
	            Directory.CreateDirectory(_persistentDataPath);
            
			if (!File.Exists(_cachedUnderstandingFile))
			{
				CreateServerCachedFileListing();
			}
			else
			{
				ReadCachedUnderstandingFile();
			}

			// The checksum is loaded after the directories exist. A missing file gives an empty
			// checksum.
			_checksum = GetModelDataChecksumStringFromFile();
		}

		private void SetFilePaths()
		{
			_projectsFile = Path.Combine(_cachePath, "projects.dat");
			_modelsFile = Path.Combine(_cachePath, "models.dat");
			_guidesFile = Path.Combine(_cachePath, "guides.dat");
			_panoramasFile = Path.Combine(_cachePath, "PanoramicPackages.dat");
			_modelsDataChecksumFile = Path.Combine(_cachePath, "modelsCheck.dat");
			_cachedUnderstandingFile = Path.Combine(_cachePath, "cachedUnderstanding.dat");
		}

		private void CreateServerCachedFileListing()
        {
	        // This is a no-op when a listing is already loaded, so existing entries are never
	        // overwritten.
	        if (_serverCachedFileListing != null)
		        return;
	        
	        _serverCachedFileListing = new ServerCachedFileListing();
	        // The listing is given this handler and a save callback, so that changes made inside
	        // the listing persist the file.
	        _serverCachedFileListing.SetServerCacheHandler(this, UpdateCachedUnderstandingFile);
	        UpdateCachedUnderstandingFile();
        }

		private void ReadCachedUnderstandingFile()
		{
			// The listing is nulled first. Any failure to read or deserialize leaves it null and
			// the error is swallowed, so the handler behaves as having no cache.
			_serverCachedFileListing = null;
			
			try
			{
				if (File.Exists(_cachedUnderstandingFile))
				{
					XmlSerializer deserializer = new XmlSerializer(typeof(ServerCachedFileListing));
					using (ProgressStream progressStream = new ProgressStream(new FileStream(_cachedUnderstandingFile, FileMode.Open, FileAccess.Read, FileShare.Read), new FileInfo(_cachedUnderstandingFile).Length))
					{
						try
						{
							_progressStream = progressStream;
							_serverCachedFileListing = (ServerCachedFileListing)deserializer.Deserialize(progressStream);
							_serverCachedFileListing.SetServerCacheHandler(this, UpdateCachedUnderstandingFile);
						}
						finally
						{
							_progressStream = null;
						}
					}
				}
			}
			catch (Exception)
			{

			}
		}

		private void UpdateCachedUnderstandingFile()
		{
			try
			{
				XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
				// The empty namespace mapping keeps the default xsi and xsd declarations out of
				// the saved XML.
				ns.Add("", "");
				XmlSerializer serializer = new XmlSerializer(typeof(ServerCachedFileListing));
				// This writer reports UTF-8, so the XML declaration says utf-8 rather than the
				// utf-16 StringWriter would report.
				using (Utf8StringWriter stream = new Utf8StringWriter())
				{
					// Serialization errors are swallowed, so a failed save leaves the previous
					// file contents in place.
					serializer.Serialize(stream, _serverCachedFileListing);
					_serverCacheWriter.WriteToCacheUnderstanding(stream.ToString());
				}
			}
			catch (Exception)
			{

			}
		}

        // Saves the checksum value saved for the latest project data in the file
		private void SaveModelDataChecksumStringToFile()
        {
			File.WriteAllText(_modelsDataChecksumFile, _checksum);
        }
	}
	
	/// <summary>
	/// This class exists only to change the encoding that the XML declaration reports.
	/// </summary>
	public sealed class Utf8StringWriter : StringWriter
	{
		public override Encoding Encoding => Encoding.UTF8;
	}}
