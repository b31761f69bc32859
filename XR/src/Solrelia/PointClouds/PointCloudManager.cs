/*
 * Collects points arriving from the file reader into blocks, turns each block into a mesh object
 * under the cloud anchor, and tracks the bounds of the whole cloud. AddNewPoint can be called
 * concurrently and fills PointMeshData blocks of up to 65535 points under a shared lock.
 * CreateMeshes later instantiates one prefab per block and empties the block list. Bounds grow
 * through EncapsulateNewMeshInBounds and are read by placement code through PCBounds. The list of
 * scan files comes from an XML listing downloaded into the file cache, filtered to ScanData
 * entries.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
using XR.External;
using XR.General;
using XR;
using System.Threading.Tasks;

namespace Solrelia.PointClouds
{
    public class PointCloudManager : MonoBehaviour
    {
        public static PointCloudManager Instance { get; private set; }

        [SerializeField]
        private PointCloudReadManager _readManager;
        [SerializeField]
        private Material _pointMaterial;
        [SerializeField]
        private GameObject _pointMeshPrefab;
        [SerializeField]
        private bool _compressColour;

        /// <summary>
        /// 65535 fits 16-bit mesh indices; 200,000 points make three full blocks plus one of 3,395.
        /// </summary>
        private const int MAX_MESH_SIZE = 65535;
        private const string PTS_CACHE = "ptsFiles.dat";

        private List<CADFile> _pointCloudFiles;
        private List<PointMeshData> _pointMeshDataList;
        private PointMeshData _currentPointMeshData;
        private int _currentPointIndex;
        private Transform _cloudAnchor;
        private bool _firstTime = true;
        private List<CloudPoint> _points = new List<CloudPoint>();
        private List<PointMesh> _pointMeshes = new List<PointMesh>();
        private Bounds _pcBounds;

        #region Properties

        /// <summary>
        /// Downloads and parses the listing only on first access; each call returns a new array
        /// copied from the cached list.
        /// </summary>
        public CADFile[] PointCloudFiles
        {
            get
            {
                if (_pointCloudFiles == null)
                {
                    _pointCloudFiles = GetPointCloudFiles();
                }
                return _pointCloudFiles.ToArray();
            }
        }

        public PointCloudReadManager PointCloudReadManager
        {
            get { return _readManager; }
        }

        public Bounds PCBounds
        {
            get { return _pcBounds; }
        }

        public Transform CloudAnchor
        {
            get { return _cloudAnchor; }
            set { _cloudAnchor = value; }
        }

        public float ColorDefinition { get; set; }

        #endregion Properties

        /// <summary>
        /// Blocks the caller until the download task finishes, then parses whatever is at the cache
        /// path. Unlike PointCloudFiles, it downloads again on every call.
        /// </summary>
        public List<CADFile> GetPointCloudFiles()
        {
            var ptsFileXMLPath = Path.Combine(Managers.Get<FileCacheManager>().CachePath, PTS_CACHE);
            Task.Run(() => WebClientManager.Instance.DownloadScanDataAsync(ptsFileXMLPath, null)).Wait();
            return GetPTSFileXmlList(ptsFileXMLPath);
        }

        /// <summary>
        /// Fetches a fresh listing on every call and returns the first entry with a matching id, or
        /// null after logging a warning.
        /// </summary>
        public CADFile GetPointCloudFile(System.Guid id)
        {
            foreach (var file in GetPointCloudFiles())
            {
                if (file.Id == id)
                {
                    return file;
                }
            }
            UnityEngine.Debug.LogWarningFormat("Point cloud file with id {0} not found!", id);
            return null;
        }

        private readonly static object lockObj = new object();
        /// <summary>
        /// The lock guards the current block and its index together. A new block starts when none
        /// exists or the current one holds MAX_MESH_SIZE points, so indices run from 0 to 65534
        /// within each block. The block list is created in Awake.
        /// </summary>
        public void AddNewPoint(CloudPoint newPoint)
        {
            lock (PointCloudManager.lockObj)
            {
                if (_currentPointMeshData == null || _currentPointIndex == MAX_MESH_SIZE)
                {
                    _currentPointMeshData = new PointMeshData();
                    _pointMeshDataList.Add(_currentPointMeshData);
                    _currentPointIndex = 0;
                }
                _currentPointMeshData.AddPoint(_currentPointIndex, newPoint);
                _currentPointIndex++;
            }
        }

        /// <summary>
        /// Should follow the last AddNewPoint; meshes are numbered in block order. Clearing the
        /// current block forces the next point into a fresh block whose index restarts at zero.
        /// </summary>
        public void CreateMeshes()
        {
            Stopwatch newMeshBuild = new Stopwatch();
            newMeshBuild.Start();
            UnityEngine.Debug.Log("In CreateMeshes");
            int meshCount = 0;
            foreach (var pointMeshData in _pointMeshDataList)
            {
                CreatePointMesh(pointMeshData, meshCount, _pointMaterial);
                meshCount++;
            }

            _pointMeshDataList.Clear();
            _currentPointMeshData = null;

            newMeshBuild.Stop();
            var time = newMeshBuild.ElapsedMilliseconds;
            UnityEngine.Debug.LogFormat("CreateMeshes Time = {0}ms", time);
        }

        /// <summary>
        /// Only empties the two lists; mesh objects already instantiated in the scene are left as
        /// they are.
        /// </summary>
        public void CleanMemory()
        {
            _pointMeshes.Clear();
            _pointMeshDataList.Clear();
        }

        /// <summary>
        /// The first call after a reset copies the incoming bounds instead of encapsulating them
        /// into the default bounds at the origin. A first mesh spanning x 10 to 12 therefore keeps
        /// that span rather than becoming 0 to 12.
        /// </summary>
        public void EncapsulateNewMeshInBounds(Bounds newBounds)
        {
            if (_firstTime)
            {
                _pcBounds = new Bounds(newBounds.center, newBounds.size);
                _firstTime = false;
            }

            var bounds = PCBounds;
            bounds.Encapsulate(newBounds);
            _pcBounds = bounds;
        }

        /// <summary>
        /// Must run before a new cloud is measured, so its first mesh starts the bounds afresh.
        /// </summary>
        public void ResetPointCloudBounds()
        {
            _pcBounds = new Bounds();
            _firstTime = true;
        }

        #region Instantiation

        /// <summary>
        /// The prefab is parented under _cloudAnchor, which must be set through CloudAnchor first.
        /// The block index is appended to the clone's name, so a prefab named Mesh becomes
        /// Mesh(Clone)3.
        /// </summary>
        private void CreatePointMesh(PointMeshData pointMeshData, int pointMeshIndex, Material material)
        {
            GameObject pointMeshObj = Instantiate(_pointMeshPrefab, _cloudAnchor);
            pointMeshObj.name += pointMeshIndex;
            var pointMesh = pointMeshObj.GetComponent<PointMesh>();
            pointMesh.OnInstantiate(pointMeshIndex, pointMeshData, material);
            _pointMeshes.Add(pointMesh);
        }

        #endregion Instantiation

        #region Unity Functions

        /// <summary>
        /// Returns an empty list when the cached file is absent. Otherwise it deserializes the
        /// listing with DTD processing ignored and no resolver, and keeps only ScanData entries,
        /// each given a single experience of that type.
        /// </summary>
        private List<CADFile> GetPTSFileXmlList(string listPath)
        {
            List<CADFile> pointCloudFiles = new List<CADFile>();

            XmlSerializer serializer = new XmlSerializer(typeof(ScanDataXMLHandler));
            if (File.Exists(listPath))
            {
                FileStream file = new FileStream(listPath, FileMode.Open);

                XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                ScanDataXMLHandler converter = (ScanDataXMLHandler)serializer.Deserialize(XmlReader.Create(file, readerSettings));
                if (converter.NonProcFile != null)
                {
                    foreach (var element in converter.NonProcFile)
                    {
                        if (element.Type == "ScanData")
                        {

                            pointCloudFiles.Add(new CADFile
                            {
                                FileSize = element.FileSize,
                                Id = element.Id,
                                Name = element.Name,
                                Folder = element.Folder,
                                Experiences = new Experience[] { new Experience { Type = element.Type } },
                                ModifiedDate = element.ModifiedDate,
                            });
                        }
                    }
                }
                file.Close();
            }


            return pointCloudFiles;

        }

        /// <summary>
        /// The first instance wins and creates the block list here, so AddNewPoint depends on this
        /// Awake having run.
        /// </summary>
        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
                _pointMeshDataList = new List<PointMeshData>();
                return;
            }
            Destroy(this);
        }

        #endregion Unity Functions
    }
}
