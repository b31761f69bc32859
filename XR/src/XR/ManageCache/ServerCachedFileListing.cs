/*
 * Holds one server's XML-serialized list of cached files, plus per-type dictionaries keyed by each
 * entry's Guid that are rebuilt from that list and never serialized. After deserialization,
 * SetServerCacheHandler must run before any add, update, remove or clear, because those paths
 * dereference the handler with the null-forgiving operator. Every add, update and remove keeps the
 * list and the dictionary of the entry's type in step. For model, experience, guide, panoramic and
 * scan entries, the handler's matching event is raised, and the listing-changed callback lets the
 * owner persist the change. Aliases are ranked so that a non-IP name is preferred as the server's
 * cache name.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using UnityEngine;

using XR.External;
using XR.Utility;

namespace XR.ManageCache
{
    [System.Serializable]
    [XmlRoot("ServerCachedFiles")]
    public class ServerCachedFileListing
    {
        /// <summary>
        /// Primary cache name picked by CheckServerNameSuitability; it stays empty until at least
        /// one alias has been processed.
        /// </summary>
        [XmlIgnore]
        public string ServerCacheName
        {
            get => _serverCacheName;
        }

        [XmlElement] public Guid ServerID;

        /// <summary>
        /// Every alias seen for this server, in the order added; this is the serialized source the
        /// primary and alternative names are rebuilt from.
        /// </summary>
        [XmlArray("KnownAliases"), XmlArrayItem("Alias")]
        public List<string> KnownAliases;

        /// <summary>
        /// Aliases not chosen as the primary name. This list is not serialized and is rebuilt only
        /// when SetServerCacheHandler finds saved aliases or a new alias is added.
        /// </summary>
        [XmlIgnore]
        public List<string> AlternativeServerCacheNames
        {
            get => _alternativeCacheNames;
        }

        /// <summary>
        /// Master list and the only part of the entries that is persisted; the dictionaries below
        /// are indices over it.
        /// </summary>
        [XmlArray("ArrayOfCachedFiles"), XmlArrayItem("CachedFile")]
        public List<CachedFile> CachedFiles;

        /// <summary>
        /// Data and miscellaneous indices raise no handler events and are not cleared by
        /// ClearDataLists, so callers clear them explicitly.
        /// </summary>
        [XmlIgnore]
        private Dictionary<string, DataCachedFile> _cachedDataFiles = new Dictionary<string, DataCachedFile>();
        [XmlIgnore]
        private Dictionary<string, MiscellaneousCachedFile> _cachedMiscFiles = new Dictionary<string, MiscellaneousCachedFile>();
        [XmlIgnore]
        private Dictionary<string, ModelCachedFile> _cachedModelFiles = new Dictionary<string, ModelCachedFile>();
        /// <summary>
        /// Index keys come from CachedFile.Guid, which for a guide entry with a guide attached is
        /// the guide's Id.
        /// </summary>
        [XmlIgnore]
        private Dictionary<string, ExperienceCachedFile> _cachedExperienceFiles = new Dictionary<string, ExperienceCachedFile>();
        [XmlIgnore]
        private Dictionary<string, OutputCachedFile> _cachedOutputFiles = new Dictionary<string, OutputCachedFile>();
        [XmlIgnore]
        private Dictionary<string, GuideCachedFile> _cachedGuideFiles = new Dictionary<string, GuideCachedFile>();
        [XmlIgnore]
        private Dictionary<string, PanoramicCachedFile> _cachedPanoramicFiles = new Dictionary<string, PanoramicCachedFile>();
        [XmlIgnore]
        private Dictionary<string, ScanCachedFile> _cachedScanFiles = new Dictionary<string, ScanCachedFile>();

        /// <summary>
        /// An empty value means no name has been chosen yet; CheckServerNameSuitability tests for
        /// exactly string.Empty.
        /// </summary>
        private string _serverCacheName = string.Empty;
        private List<string> _alternativeCacheNames = new List<string>();

        private ServerCacheHandler? _serverCacheHandler;
        private Action? _onCachedFileListingChanged;
        /// <summary>
        /// True when the current primary name parses as an IP address, which lets a later non-IP
        /// alias replace it.
        /// </summary>
        private bool _serverCacheNameIsIPFormat;

        /// <summary>
        /// Call once after deserialization or creation. The handler and callback are stored first
        /// so that the index rebuild and sanitizing below can raise events through them.
        /// </summary>
        public void SetServerCacheHandler(ServerCacheHandler serverCacheHandler, Action onCachedFileListingChanged)
        {
            _serverCacheHandler = serverCacheHandler;
            _onCachedFileListingChanged = onCachedFileListingChanged;

            if(KnownAliases == null)
            {
                KnownAliases = new List<string>();
            }
            else
            {
                // Aliases are read back in saved order, so the same primary name is chosen as
                // before, given the same rules.
                DetermineServerName();
            }

            if(CachedFiles == null)
            {
                CachedFiles = new List<CachedFile>();
            }
            else
            {
                // The indices must exist before sanitizing, because sanitizing removes missing
                // files from both the list and the indices. A saved list with two entries of one
                // type sharing a Guid makes the rebuild throw on Dictionary.Add.
                EstablishDataLists();
                SanitizeCachedListing();
            }
        }

        /// <summary>
        /// Replaces every occurrence of oldCachePath in each entry's path, then rebuilds all
        /// indices; for example, old path C:\A and new path D:\B turn C:\A\m.bin into D:\B\m.bin.
        /// The listing-changed callback is not raised here.
        /// </summary>
        public void AlterCachedFilesCachePaths(string oldCachePath, string newCachePath)
        {
            foreach(CachedFile cachedFile in CachedFiles)
            {
                cachedFile.FilePath = cachedFile.FilePath.Replace(oldCachePath, newCachePath);
            }

            // Data and miscellaneous indices must be emptied here, since ClearDataLists leaves
            // them; otherwise EstablishDataLists would throw on duplicate keys.
            _cachedDataFiles.Clear();
            _cachedMiscFiles.Clear();

            ClearDataLists();
            EstablishDataLists();
        }

        /// <summary>
        /// Duplicate aliases are ignored, and the callback fires only when a new alias is stored,
        /// which may also make it the primary name.
        /// </summary>
        public void AddServerCacheAlias(string serverAlias)
        {
            if(KnownAliases == null)
            {
                KnownAliases = new List<string>();
            }

            if(!KnownAliases.Contains(serverAlias))
            {
                KnownAliases.Add(serverAlias);
                CheckServerNameSuitability(serverAlias);

                _onCachedFileListingChanged?.Invoke();
            }
        }

        /// <summary>
        /// Drops entries whose files are gone before returning. The result is the listing's own
        /// list, not a copy, so changes made to it by callers alter the listing.
        /// </summary>
        public List<CachedFile> GetListOfAllCachedFiles()
        {
            if(CachedFiles == null)
            {
                return new List<CachedFile>();
            }

            SanitizeCachedListing();

            return CachedFiles;
        }

        /// <summary>
        /// Reports the size in KiB rounded up: entries of 1500 and 600 bytes total 2100 bytes, 2100
        /// / 1024 is about 2.05, so size is 3. An empty or null list gives 0 files and 0 KiB.
        /// </summary>
        public void GetTotals(out int fileCount, out int size)
        {
            long totalFileSizeBytes = 0;

            fileCount = 0;

            if(CachedFiles != null)
            {
                foreach(CachedFile cachedFile in CachedFiles)
                {
                    totalFileSizeBytes += cachedFile.FileSize;
                }

                fileCount = CachedFiles.Count;
            }

            // The byte total is summed as a long and only divided afterwards, so small files still
            // add up before rounding.
            size = Mathf.CeilToInt((float) totalFileSizeBytes / 1024);
        }

        /// <summary>
        /// Presence is checked through the type's index by Guid, not the list. A known entry is
        /// replaced in place, keeping its list position, while a new one is appended and indexed.
        /// </summary>
        public void AddCachedFile(CachedFile cachedFile)
        {
            if(CachedFiles == null)
            {
                CachedFiles = new List<CachedFile>();
            }

            if(CachedFilePresentInListing(cachedFile))
            {
                UpdateInList(cachedFile);
            }
            else
            {
                CachedFiles.Add(cachedFile);
                AddToList(cachedFile);
            }

            _onCachedFileListingChanged?.Invoke();
        }

        /// <summary>
        /// Removal from the list uses the object itself, while removal from the index uses its
        /// Guid. The callback fires even when nothing matched.
        /// </summary>
        public void RemoveCachedFile(CachedFile cachedFile)
        {
            if(CachedFiles == null)
            {
                return;
            }

            RemoveFromList(cachedFile);

            _onCachedFileListingChanged?.Invoke();
        }

        /// <summary>
        /// Empties the list and every index. Events are raised only for types that held entries,
        /// and output entries share the model event. With announceCacheChanges false, no handler
        /// event or callback fires.
        /// </summary>
        public void ClearCache(bool announceCacheChanges = true)
        {
            CachedFiles.Clear();

            _cachedDataFiles.Clear();
            _cachedMiscFiles.Clear();

            // The flags are taken before clearing, because afterwards every count is zero and no
            // change could be detected.
            bool cadFileListingsChanged = _cachedModelFiles.Count != 0 || _cachedOutputFiles.Count != 0;
            bool databaseContentListingChanged = _cachedExperienceFiles.Count != 0;
            bool guideListingChanged = _cachedGuideFiles.Count != 0;
            bool panoramicListingChanged = _cachedPanoramicFiles.Count != 0;
            bool scanListingChanged = _cachedScanFiles.Count != 0;

            ClearDataLists();

            if(announceCacheChanges)
            {
                if(cadFileListingsChanged)
                {
                    _serverCacheHandler!.CachedModelListingChanged?.Invoke();
                }

                if(databaseContentListingChanged)
                {
                    _serverCacheHandler!.CachedExperienceListingChanged?.Invoke();
                }

                if(guideListingChanged)
                {
                    _serverCacheHandler!.CachedGuideListingChanged?.Invoke();
                }

                if(panoramicListingChanged)
                {
                    _serverCacheHandler!.CachedPanoramicListingChanged?.Invoke();
                }

                if(scanListingChanged)
                {
                    _serverCacheHandler!.CachedScanListingChanged?.Invoke();
                }

                _onCachedFileListingChanged?.Invoke();
            }
        }

        /// <summary>
        /// Returns the model's CADFile, or null when no model entry has this id.
        /// </summary>
        public CADFile? GetModelByID(string id)
        {
            if(_cachedModelFiles.ContainsKey(id))
            {
                return _cachedModelFiles[id].CADFile;
            }

            return null;
        }

        /// <summary>
        /// Searches only the index for the given type, so an id stored under another type is not
        /// found; an unhandled type returns null.
        /// </summary>
        public CachedFile? GetCachedFileByID(CachedFile.CachedFileType cachedFileType, string id)
        {
            CachedFile? cachedFile = null;

            switch(cachedFileType)
            {
                case CachedFile.CachedFileType.Data:
                    if(_cachedDataFiles.ContainsKey(id))
                    {
                        cachedFile = _cachedDataFiles[id];
                    }
                    break;
                case CachedFile.CachedFileType.Miscellaneous:
                    if(_cachedMiscFiles.ContainsKey(id))
                    {
                        cachedFile = _cachedMiscFiles[id];
                    }
                    break;
                case CachedFile.CachedFileType.Model:
                    if(_cachedModelFiles.ContainsKey(id))
                    {
                        cachedFile = _cachedModelFiles[id];
                    }
                    break;
                case CachedFile.CachedFileType.Experience:
                    if(_cachedExperienceFiles.ContainsKey(id))
                    {
                        cachedFile = _cachedExperienceFiles[id];
                    }
                    break;
                case CachedFile.CachedFileType.Output:
                    if(_cachedOutputFiles.ContainsKey(id))
                    {
                        cachedFile = _cachedOutputFiles[id];
                    }
                    break;
                case CachedFile.CachedFileType.Guide:
                    if(_cachedGuideFiles.ContainsKey(id))
                    {
                        cachedFile = _cachedGuideFiles[id];
                    }
                    break;
                case CachedFile.CachedFileType.Panoramic:
                    if(_cachedPanoramicFiles.ContainsKey(id))
                    {
                        cachedFile = _cachedPanoramicFiles[id];
                    }
                    break;
                case CachedFile.CachedFileType.Scan:
                    if(_cachedScanFiles.ContainsKey(id))
                    {
                        cachedFile = _cachedScanFiles[id];
                    }
                    break;
            }

            return cachedFile;
        }

        /// <summary>
        /// Same lookup as GetCachedFileByID but reports only presence, giving false for unknown ids
        /// or unhandled types.
        /// </summary>
        public bool GetCachedStatus(CachedFile.CachedFileType cachedFileType, string id)
        {
            switch(cachedFileType)
            {
                case CachedFile.CachedFileType.Data:
                    if(_cachedDataFiles.ContainsKey(id))
                    {
                        return true;
                    }
                    break;
                case CachedFile.CachedFileType.Miscellaneous:
                    if(_cachedMiscFiles.ContainsKey(id))
                    {
                        return true;
                    }
                    break;
                case CachedFile.CachedFileType.Model:
                    if(_cachedModelFiles.ContainsKey(id))
                    {
                        return true;
                    }
                    break;
                case CachedFile.CachedFileType.Experience:
                    if(_cachedExperienceFiles.ContainsKey(id))
                    {
                        return true;
                    }
                    break;
                case CachedFile.CachedFileType.Output:
                    if(_cachedOutputFiles.ContainsKey(id))
                    {
                        return true;
                    }
                    break;
                case CachedFile.CachedFileType.Guide:
                    if(_cachedGuideFiles.ContainsKey(id))
                    {
                        return true;
                    }
                    break;
                case CachedFile.CachedFileType.Panoramic:
                    if(_cachedPanoramicFiles.ContainsKey(id))
                    {
                        return true;
                    }
                    break;
                case CachedFile.CachedFileType.Scan:
                    if(_cachedScanFiles.ContainsKey(id))
                    {
                        return true;
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Returns a new list each call, so callers can change it without affecting the index;
        /// order follows dictionary enumeration.
        /// </summary>
        public List<ModelCachedFile> GetCachedModels()
        {
            return _cachedModelFiles.Values.ToList();
        }

        /// <summary>
        /// When filtering, entries with no Experience object are left out, though the unfiltered
        /// list includes them.
        /// </summary>
        public List<ExperienceCachedFile> GetCachedExperiences(bool onlySelectableExperiences)
        {
            if(!onlySelectableExperiences)
            {
                return _cachedExperienceFiles.Values.ToList();
            }

            List<ExperienceCachedFile> selectableExperiences = new List<ExperienceCachedFile>();

            foreach(ExperienceCachedFile experience in _cachedExperienceFiles.Values)
            {
                if(experience.Experience != null &&
                    experience.Experience.IsUserSelectable)
                {
                    selectableExperiences.Add(experience);
                }
            }

            return selectableExperiences;
        }

        public List<GuideCachedFile> GetCachedGuides()
        {
            return _cachedGuideFiles.Values.ToList();
        }

        public List<PanoramicCachedFile> GetCachedPanoramics()
        {
            return _cachedPanoramicFiles.Values.ToList();
        }

        public List<ScanCachedFile> GetCachedScans()
        {
            return _cachedScanFiles.Values.ToList();
        }

        /// <summary>
        /// Clears the six observed indices without raising events; the data and miscellaneous
        /// indices are left for callers to clear.
        /// </summary>
        private void ClearDataLists()
        {
            _cachedModelFiles.Clear();
            _cachedExperienceFiles.Clear();
            _cachedOutputFiles.Clear();
            _cachedGuideFiles.Clear();
            _cachedPanoramicFiles.Clear();
            _cachedScanFiles.Clear();
        }

        /// <summary>
        /// Indexes every entry through AddToList, so each model, experience, guide, panoramic or
        /// scan entry raises its handler event once during the rebuild.
        /// </summary>
        private void EstablishDataLists()
        {
            foreach(CachedFile cachedFile in CachedFiles)
            {
                AddToList(cachedFile);
            }
        }

        private void DetermineServerName()
        {
            foreach(string serverCacheName in KnownAliases)
            {
                CheckServerNameSuitability(serverCacheName);
            }
        }

        /// <summary>
        /// The first name becomes primary. A later non-IP name replaces an IP-form primary, which
        /// then moves to the alternatives; any other name is appended as an alternative. For
        /// example, an IP alias followed by host names B and C yields primary B with alternatives
        /// IP and C.
        /// </summary>
        private void CheckServerNameSuitability(string serverCacheName)
        {
            // IPAddress.TryParse accepts both IPv4 and IPv6 text, so either form counts as IP
            // format.
            bool isIPFormat = System.Net.IPAddress.TryParse(serverCacheName, out System.Net.IPAddress unused);

            if(_serverCacheName == string.Empty)
            {
                _serverCacheName = serverCacheName;
                _serverCacheNameIsIPFormat = isIPFormat;
            }
            else
            {
                if(_serverCacheNameIsIPFormat && !isIPFormat)
                {
                    _alternativeCacheNames.Add(_serverCacheName);

                    _serverCacheName = serverCacheName;
                    _serverCacheNameIsIPFormat = isIPFormat;
                }
                else
                {
                    _alternativeCacheNames.Add(serverCacheName);
                }
            }
        }

        /// <summary>
        /// Rewrites paths from the old common cache folder to the current one, then drops entries
        /// whose files no longer exist on disk. The callback fires if either change happened.
        /// </summary>
        private void SanitizeCachedListing()
        {
            bool updateCacheFile = false;

            string oldCommonCachePath = Rebranding.RebrandingManager.OLD_COMMON_CACHE_PATH;
            string newCommonCachePath = ApplicationManager.XR_COMMON_FOLDER_PATH;

            bool usesOldCommonCachePath = false;

            if(CachedFiles.Count > 0)
            {
                // Only the first entry is inspected, and the old path must be followed by a
                // backslash. The whole listing is then treated as using the old location.
                usesOldCommonCachePath = CachedFiles[0].FilePath.Contains(oldCommonCachePath + @"\");

                updateCacheFile = usesOldCommonCachePath;
            }

            // The loop runs backwards because RemoveFromList shrinks CachedFiles, and lower
            // indices not yet visited stay valid.
            for(int index = CachedFiles.Count - 1; index >= 0; index--)
            {
                if(usesOldCommonCachePath)
                {
                    // Paths are rewritten before the existence check, so each file is looked for
                    // at its new location.
                    CachedFiles[index].FilePath = CachedFiles[index].FilePath.ReplaceFirst(oldCommonCachePath, newCommonCachePath);
                }

                if(!CachedFileExists(CachedFiles[index].FilePath))
                {
                    RemoveFromList(CachedFiles[index]);
                    updateCacheFile = true;
                }
            }

            if(updateCacheFile)
            {
                _onCachedFileListingChanged?.Invoke();
            }
        }

        private bool CachedFileExists(string cachedFilePath)
        {
            // File.Exists gives false for null, empty or inaccessible paths as well as absent
            // ones, so such entries are dropped too.
            return File.Exists(cachedFilePath);
        }

        /// <summary>
        /// Looks in the index for the entry's own type by its Guid; an unhandled type returns
        /// false, so AddCachedFile appends such an entry to the list only.
        /// </summary>
        private bool CachedFilePresentInListing(CachedFile cachedFile)
        {
            string id = cachedFile.Guid;

            switch(cachedFile.FileType)
            {
                case CachedFile.CachedFileType.Data:
                    return _cachedDataFiles.ContainsKey(id);
                case CachedFile.CachedFileType.Miscellaneous:
                    return _cachedMiscFiles.ContainsKey(id);
                case CachedFile.CachedFileType.Model:
                    return _cachedModelFiles.ContainsKey(id);
                case CachedFile.CachedFileType.Experience:
                    return _cachedExperienceFiles.ContainsKey(id);
                case CachedFile.CachedFileType.Output:
                    return _cachedOutputFiles.ContainsKey(id);
                case CachedFile.CachedFileType.Guide:
                    return _cachedGuideFiles.ContainsKey(id);
                case CachedFile.CachedFileType.Panoramic:
                    return _cachedPanoramicFiles.ContainsKey(id);
                case CachedFile.CachedFileType.Scan:
                    return _cachedScanFiles.ContainsKey(id);
            }

            return false;
        }

        /// <summary>
        /// Data, miscellaneous and output entries are indexed silently, and the other types raise
        /// their handler event. A Guid already present for that type throws, so AddCachedFile
        /// checks presence first.
        /// </summary>
        private void AddToList(CachedFile cachedFile)
        {
            string id = cachedFile.Guid;

            switch(cachedFile.FileType)
            {
                case CachedFile.CachedFileType.Data:
                    _cachedDataFiles.Add(id, cachedFile as DataCachedFile);
                    break;
                case CachedFile.CachedFileType.Miscellaneous:
                    _cachedMiscFiles.Add(id, cachedFile as MiscellaneousCachedFile);
                    break;
                case CachedFile.CachedFileType.Model:
                    _cachedModelFiles.Add(id, cachedFile as ModelCachedFile);
                    _serverCacheHandler!.CachedModelListingChanged?.Invoke();
                    break;
                case CachedFile.CachedFileType.Experience:
                    _cachedExperienceFiles.Add(id, cachedFile as ExperienceCachedFile);
                    _serverCacheHandler!.CachedExperienceListingChanged?.Invoke();
                    break;
                case CachedFile.CachedFileType.Output:
                    _cachedOutputFiles.Add(id, cachedFile as OutputCachedFile);
                    break;
                case CachedFile.CachedFileType.Guide:
                    _cachedGuideFiles.Add(id, cachedFile as GuideCachedFile);
                    _serverCacheHandler!.CachedGuideListingChanged?.Invoke();
                    break;
                case CachedFile.CachedFileType.Panoramic:
                    _cachedPanoramicFiles.Add(id, cachedFile as PanoramicCachedFile);
                    _serverCacheHandler!.CachedPanoramicListingChanged?.Invoke();
                    break;
                case CachedFile.CachedFileType.Scan:
                    _cachedScanFiles.Add(id, cachedFile as ScanCachedFile);
                    _serverCacheHandler!.CachedScanListingChanged?.Invoke();
                    break;
            }
        }

        /// <summary>
        /// Replaces the first list entry whose Guid matches, then swaps the index value only if
        /// that key already exists. Observed types raise their event either way.
        /// </summary>
        private void UpdateInList(CachedFile cachedFile)
        {
            string id = cachedFile.Guid;

            for(int index = 0; index < CachedFiles.Count; index++)
            {
                if(CachedFiles[index].Guid == id)
                {
                    CachedFiles[index] = cachedFile;
                    break;
                }
            }

            switch(cachedFile.FileType)
            {
                case CachedFile.CachedFileType.Data:
                    DataCachedFile? dataCachedFile = cachedFile as DataCachedFile;

                    if(_cachedDataFiles.ContainsKey(id))
                    {
                        _cachedDataFiles[id] = dataCachedFile!;
                    }
                    break;
                case CachedFile.CachedFileType.Miscellaneous:
                    MiscellaneousCachedFile? miscCachedFile = cachedFile as MiscellaneousCachedFile;

                    if(_cachedMiscFiles.ContainsKey(id))
                    {
                        _cachedMiscFiles[id] = miscCachedFile!;
                    }
                    break;
                case CachedFile.CachedFileType.Model:
                    ModelCachedFile? modelCachedFile = cachedFile as ModelCachedFile;

                    if(_cachedModelFiles.ContainsKey(id))
                    {
                        _cachedModelFiles[id] = modelCachedFile!;
                    }
                    _serverCacheHandler!.CachedModelListingChanged?.Invoke();
                    break;
                case CachedFile.CachedFileType.Experience:
                    ExperienceCachedFile? experienceCachedFile = cachedFile as ExperienceCachedFile;

                    if(_cachedExperienceFiles.ContainsKey(id))
                    {
                        _cachedExperienceFiles[id] = experienceCachedFile!;
                    }
                    _serverCacheHandler!.CachedExperienceListingChanged?.Invoke();
                    break;
                case CachedFile.CachedFileType.Output:
                    OutputCachedFile? outputCachedFile = cachedFile as OutputCachedFile;

                    if(_cachedOutputFiles.ContainsKey(id))
                    {
                        _cachedOutputFiles[id] = outputCachedFile!;
                    }
                    break;
                case CachedFile.CachedFileType.Guide:
                    GuideCachedFile? guideCachedFile = cachedFile as GuideCachedFile;

                    if(_cachedGuideFiles.ContainsKey(id))
                    {
                        _cachedGuideFiles[id] = guideCachedFile!;
                    }
                    _serverCacheHandler!.CachedGuideListingChanged?.Invoke();
                    break;
                case CachedFile.CachedFileType.Panoramic:
                    PanoramicCachedFile? panoramicCachedFile = cachedFile as PanoramicCachedFile;

                    if(_cachedPanoramicFiles.ContainsKey(id))
                    {
                        _cachedPanoramicFiles[id] = panoramicCachedFile!;
                    }
                    _serverCacheHandler!.CachedPanoramicListingChanged?.Invoke();
                    break;
                case CachedFile.CachedFileType.Scan:
                    ScanCachedFile? scanCachedFile = cachedFile as ScanCachedFile;

                    if(_cachedScanFiles.ContainsKey(id))
                    {
                        _cachedScanFiles[id] = scanCachedFile!;
                    }
                    _serverCacheHandler!.CachedScanListingChanged?.Invoke();
                    break;
            }
        }

        /// <summary>
        /// Handles both the list and the type index. The list entry is removed by equality with the
        /// given object, and the index entry by Guid, so the two steps can match different entries.
        /// </summary>
        private void RemoveFromList(CachedFile cachedFile)
        {
            if(CachedFiles.Contains(cachedFile))
            {
                CachedFiles.Remove(cachedFile);
            }

            switch(cachedFile.FileType)
            {
                case CachedFile.CachedFileType.Data:
                    _cachedDataFiles.Remove(cachedFile.Guid);
                    break;
                case CachedFile.CachedFileType.Miscellaneous:
                    _cachedMiscFiles.Remove(cachedFile.Guid);
                    break;
                case CachedFile.CachedFileType.Model:
                    _cachedModelFiles.Remove(cachedFile.Guid);
                    _serverCacheHandler!.CachedModelListingChanged?.Invoke();
                    break;
                case CachedFile.CachedFileType.Experience:
                    _cachedExperienceFiles.Remove(cachedFile.Guid);
                    _serverCacheHandler!.CachedExperienceListingChanged?.Invoke();
                    break;
                case CachedFile.CachedFileType.Output:
                    _cachedOutputFiles.Remove(cachedFile.Guid);
                    break;
                case CachedFile.CachedFileType.Guide:
                    _cachedGuideFiles.Remove(cachedFile.Guid);
                    _serverCacheHandler!.CachedGuideListingChanged?.Invoke();
                    break;
                case CachedFile.CachedFileType.Panoramic:
                    _cachedPanoramicFiles.Remove(cachedFile.Guid);
                    _serverCacheHandler!.CachedPanoramicListingChanged?.Invoke();
                    break;
                case CachedFile.CachedFileType.Scan:
                    _cachedScanFiles.Remove(cachedFile.Guid);
                    _serverCacheHandler!.CachedScanListingChanged?.Invoke();
                    break;
            }
        }
    }
}
