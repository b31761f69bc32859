/*
 * Turns a panoramic package into navigable scene content. ProcessPanoramicPackage extracts the zip
 * into a cache folder and finds a CSV in it. When opening a panorama, it parses each data row into
 * a PanoramicPoint. PreparePanoramicContent then places one indicator per point, builds a skybox
 * material for each image point, registers the points as override waypoints and shows the first
 * point whose media exists. Afterwards, a pointer press on a gazed indicator calls
 * DisplayPanoramicContent, which swaps the skybox texture or starts a video and teleports the
 * player. OnDestroy tears this state down.
 */
#region Usings

using Ionic.Zip;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Solrelia.Waypoints;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.Video;
using XR.External;
using XR.General;

#endregion

public class PanoramicManager : MonoBehaviour
{
    GestureManagerDesktop _gestureManager;
    GazeManagerDesktop _gazeManager;
    
    [SerializeField]
    PanoramicWaypointIndicator _panoramicWaypointIndicator;

    [SerializeField]
    Toggle _waypointsToggle;

    /// <summary>
    /// Checked before each CSV row; when it is set, parsing stops and content is prepared from the
    /// rows already read.
    /// </summary>
    bool _cancelFileParse = false;

    /// <summary>
    /// Read from preferences in Awake and again in PreparePanoramicContent; it decides whether the
    /// waypoint panel opens.
    /// </summary>
    bool _waypointsOnByDefault = false;

    public static PanoramicManager Instance;
    
    PanoramicVideoManager _panoramicVideoManager;
    /// <summary>
    /// One skybox material per image point, added in PreparePanoramicContent.
    /// </summary>
    public List<Material> _materials;

    /// <summary>
    /// Every indicator behaviour created, in point order; OnDestroy destroys their game objects.
    /// </summary>
    public List<PanoramicPointBehaviour> _onClickBehaviour;

    /// <summary>
    /// Waypoints built from the points and handed to WaypointsManager as its override list.
    /// </summary>
    List<Waypoint> _convertedWaypoints;
    /// <summary>
    /// Created in Awake, filled by FileParse and read by PreparePanoramicContent.
    /// </summary>
    List<PanoramicPoint> _panoramicPoints;

    /// <summary>
    /// Texture of the image now shown; it is destroyed when another image replaces it, so only one
    /// decoded panorama stays loaded.
    /// </summary>
    Texture2D _currentTexture;

    /// <summary>
    /// With openingPanorama true, the pointer handler is subscribed, scene colours are reset and
    /// the CSV is parsed after extraction; with false, the package is only extracted into the
    /// cache.
    /// </summary>
    public void ProcessPanoramicPackage(string fullFilePath, bool openingPanorama)
    {
        Debug.LogWarning("Full Panoramic Package Path = " + fullFilePath);

        if(openingPanorama)
        {
            _gestureManager.PointerTriggerPressed += TeleportToWaypoint;
            SetWorldSceneToDefaultGrid();
        }

        ExtractImageFolder(fullFilePath, openingPanorama);
    }

    public void FileParse(string fullPath)
    {
        try
        {
            Debug.Log("Path = " + fullPath);

            string currentDirectory = Path.GetDirectoryName(fullPath);

            // FileShare.Read lets other readers open the CSV while it is being parsed.
            FileStream myfilestream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            StreamReader myreader = new StreamReader(myfilestream); // create a streamreader

            // The first line is read and dropped as a header, so count numbers the data rows from
            // 1.
            string rowdata = myreader.ReadLine();           // read one row

            string rowtext = string.Empty;

            int count = 1;
            // Every point starts as an image; PreparePanoramicContent switches it to video by file
            // extension.
            PanoramicPoint.MediaType currentMediaType = PanoramicPoint.MediaType.Image;


            while (!_cancelFileParse && ((rowtext = myreader.ReadLine()) != null))
            {
                Vector3 _position = Vector3.zero;
                string _name = string.Empty;
                Vector3 _rotation = Vector3.zero;

                // Quotes are stripped and fields are split on tabs or commas, so a field that
                // holds a comma changes the count and fails the 9-field check. For example, the
                // row "1","Lobby","2.5","4","0","0","90","45","files/img/lobby.jpg" gives name
                // Lobby, position (2.5, 0, 4), rotation (0, 90, 45) and media img\lobby.jpg under
                // the CSV's folder.
                rowtext = rowtext.Replace("\"", "");

                // split each COLUMNS into an array of strings
                string[] splitdata = rowtext.Split(new[] { '\t', ',' });
                var newPanoPoint = new PanoramicPoint();

                // check if array contains 9 values
                if (splitdata.Length == 9 && splitdata[8].Length > 0)
                {
                    try
                    {
                        // passing the value of X, Y and Z
                        float x = 0, z = 0, rotationX = 0, rotationY = 0, rotationZ = 0;
                        // Column 2 is X and column 3 is Z; Y is fixed at 0.
                        if (float.TryParse(splitdata[2], out x) && float.TryParse(splitdata[3], out z))
                        {
                            _position = new Vector3(x, 0, z);

                            // Rotation is optional: if any of columns 5 to 7 fails to parse, the
                            // row still succeeds with zero rotation.
                            if (float.TryParse(splitdata[5], out rotationX) && float.TryParse(splitdata[6], out rotationY) && float.TryParse(splitdata[7], out rotationZ))
                            {
                                _rotation = new Vector3(rotationX, rotationY, rotationZ);
                            }

                            // The path is made relative to the CSV's folder by removing files/ and
                            // turning forward slashes into backslashes.
                            string displayFile = splitdata[8].Replace("files/", "").Replace("/", "\\");
                            string filePath = Path.Combine(currentDirectory, displayFile);
                            Debug.Log("Media file path = " + filePath);

                            if (File.Exists(Path.Combine(currentDirectory, displayFile)))
                            {
                                string mediaName = splitdata[1];
                                // An empty name column gets a placeholder name carrying the row
                                // number.
                                if (string.IsNullOrEmpty(mediaName))
                                {
                                    _name = string.Format("No Media name on Line #{0}", count);
                                }
                                else
                                {
                                    _name = mediaName;
                                }

                                newPanoPoint.FilePath = filePath;
                                newPanoPoint.SuccessfullyRead = true;
                            }
                            else
                            {
                                // On a failed row, FilePath carries an error message instead of a
                                // media path, and SuccessfullyRead is false.
                                Debug.Log(string.Format("Couldn't find Media #{0}", count));
                                _name = string.Format("Couldn't find Media #{0}", count);
                                newPanoPoint.FilePath = string.Format("Line {0} is erroneous. Could Not Find File", count);
                                newPanoPoint.SuccessfullyRead = false;
                            }
                        }
                        else
                        {
                            Debug.Log(string.Format("Could not read position #{0}", count));
                            // Failed rows are placed at (count, count, count), e.g. row 3 at (3,
                            // 3, 3), so their indicators don't stack on one spot.
                            _position = new Vector3(count, count, count);
                            _name = string.Format("Could not read position #{0}", count);
                            newPanoPoint.FilePath = string.Format("Line {0} is erroneous. Position Could not be read", count);
                            newPanoPoint.SuccessfullyRead = false;
                        }
                    }
                    catch
                    {
                        Debug.Log(string.Format("Could not read line #{0} Please check format", count));
                        _position = new Vector3(count, count, count);
                        _name = string.Format("Line {0} is erroneous.", count);
                        newPanoPoint.FilePath = string.Format("Line {0} is erroneous.", count);
                        newPanoPoint.SuccessfullyRead = false;
                    }
                }
                else
                {
                    Debug.Log(string.Format("Incorrect entry count in Line #{0}.", count));
                    _position = new Vector3(count, count, count);
                    _name = string.Format("Incorrect entry count in Line #{0}.", count);
                    newPanoPoint.FilePath = string.Format("Line {0} is erroneous. Incorrect Line Length Too Many Entries", count);
                    newPanoPoint.SuccessfullyRead = false;
                }

                // Assigning the value of X, Y and Z
                newPanoPoint.Position = _position;
                newPanoPoint.Name = _name;
                newPanoPoint.Rotation = _rotation;
                newPanoPoint.Type = currentMediaType;

                // Every row, failed or not, adds a point, so point indices follow row order.
                _panoramicPoints.Add(newPanoPoint);

                // done
                count++;
            }

            // close the connection
            myreader.Dispose();

            // A cancelled parse still goes on to prepare content from the points already read.
            if (_cancelFileParse)
            {
                Debug.LogWarning("FileParse while loop was cancelled");
            }
            PreparePanoramicContent();
        }
        catch (Exception ex)
        {
            // An exception outside the per-row catch, such as the CSV failing to open, ends here,
            // and no content is prepared.
            Debug.LogError("Exception hit in PanoramicFileReader FileParse, ex = " + ex.Message);
        }
    }

    public void SetWorldSceneToDefaultGrid()
    {
        // Skipped when there is no VR start instance or no active world scene.
        if (VRStart.Instance != null && VRStart.Instance.WorldSceneVM.ActiveWorldScene != null)
        {
            VRStart.Instance.WorldSceneVM.SetCurrentSceneColours(new SceneColoursDefinition(), false);
        }
    }

    public void ConvertToWaypoints(List<PanoramicWaypointIndicator> panoramicWaypointIndicators)
    {
        // The override list replaces the normal waypoints; a null indicator list keeps the
        // existing indicators.
        WaypointsManager.Instance.OverrideWaypoints = _convertedWaypoints;
        if (panoramicWaypointIndicators != null)
        {
            WaypointsManager.Instance.WaypointIndicators.Clear();
            foreach (var waypointIndicator in panoramicWaypointIndicators)
            {
                WaypointsManager.Instance.WaypointIndicators.Add(waypointIndicator);
            }
        }
        WaypointsManager.Instance.ProcessWaypoints();
    }

    public void DisplayPanoramicContent(PanoramicPointBehaviour panoramicPointBehaviour)
    {
        PanoramicPoint.MediaType panoramicType = panoramicPointBehaviour.PanoramicPoint.Type;
        string imagePath = panoramicPointBehaviour.ImagePath;
        Texture2D currentImage = panoramicPointBehaviour._panoramicImage;
        Material currentMat = panoramicPointBehaviour.PanoramicImage;

        // Points whose FilePath holds an error message fail this check, and nothing changes.
        if (!File.Exists(imagePath))
        {
            return;
        }

        if (panoramicType == PanoramicPoint.MediaType.Image)
        {
            currentImage = LoadImage(currentMat, imagePath);
        }
        else if (panoramicType == PanoramicPoint.MediaType.Video)
        {
            LoadVideo(imagePath);
        }

        StartCoroutine(DelayedPosChange(panoramicPointBehaviour.transform.position));
        PlayerManager.Instance.TeleportToPoint(panoramicPointBehaviour.transform.position, PlayerPositioningType.FeetPosition);

        // The old texture is destroyed only when an image replaces it; showing a video keeps it.
        if (panoramicType == PanoramicPoint.MediaType.Image)
        {
            if (_currentTexture != null)
            {
                Destroy(_currentTexture);
            }
            _currentTexture = currentImage;
        }
    }

    void TeleportToWaypoint()
    {
        // Only a gazed object outside the UI counts; the indicator may be on a parent of the hit
        // collider.
        if (_gazeManager.FocusedObject != null && !BaseGazeManager.Instance.IsOnUI) // Hit an object, but not UI
        {
            PanoramicWaypointIndicator waypointIndicator = _gazeManager.FocusedObject.GetComponentInParent<PanoramicWaypointIndicator>();
            if (waypointIndicator != null)
            {
                DisplayPanoramicContent(waypointIndicator.PanoramicPointBehaviour);
            }
        }
    }

    IEnumerator DelayedPosChange(Vector3 position)
    {
        PlayerManager.Instance.TeleportToPoint(position, PlayerPositioningType.FeetPosition);
        yield return new WaitForSeconds(1f);
    }

    Texture2D LoadImage(Material panoramicImageMaterial, string imagePath)
    {
        var image = LoadPNG(imagePath);

        // The texture goes to both the _Tex property and mainTexture before the material becomes
        // the skybox; video playback is paused and its panel hidden.
        panoramicImageMaterial.SetTexture("_Tex", image);

        panoramicImageMaterial.mainTexture = image;
        RenderSettings.skybox = panoramicImageMaterial;

        _panoramicVideoManager.Pause();
        _panoramicVideoManager.VideoPlaybackPanel.SetActive(false);

        return image;
    }

    Texture2D LoadPNG(string filePath)
    {
        Texture2D tex = null;

        if (File.Exists(filePath))
        {
            byte[] fileData = File.ReadAllBytes(filePath);
            // Texture2D.LoadImage replaces the 2x2 size with the decoded image's size; a missing
            // file returns null.
            tex = new Texture2D(2, 2);
            tex.LoadImage(fileData);
        }
        return tex;
    }

    void LoadVideo(string imagePath)
    {
        // The video player plays from the file path; Begin starts playback and switches the skybox
        // to the video material.
        _panoramicVideoManager.PanoramicVideoPlayer.url = imagePath;
        _panoramicVideoManager.Begin(Path.GetFileNameWithoutExtension(imagePath));
    }

    void ExtractImageFolder(string path, bool openingPanorama)
    {
        var fileCacheManager = Managers.Get<FileCacheManager>();

        var zipFile = new ZipFile(path);

        // Each package extracts to its own cache folder named after the package file, e.g. a
        // package at downloads/site.zip goes to the cache path plus site.
        string panoFilePathNoExtension = Path.GetFileNameWithoutExtension(path);

        string cachePath = Path.Combine(fileCacheManager.CachePath, panoFilePathNoExtension);

        zipFile.ExtractExistingFile = ExtractExistingFileAction.OverwriteSilently;

        // The trailing separator stops a sibling folder such as site2 from passing the prefix test
        // for site.
        string cacheRoot = Path.GetFullPath(cachePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (ZipEntry entry in zipFile)
        {
            // Entries whose full path resolves outside the cache folder, such as ../x.csv, are
            // logged and skipped.
            string entryPath = Path.GetFullPath(Path.Combine(cachePath, entry.FileName));
            if (!entryPath.StartsWith(cacheRoot, StringComparison.Ordinal))
            {
                Debug.LogError("Skipping package entry outside of folder " + cachePath + ": " + entry.FileName);
                continue;
            }
            // Existing files are overwritten, so reopening a package refreshes its cached copy.
            entry.Extract(cachePath, ExtractExistingFileAction.OverwriteSilently);
        }
        zipFile.Dispose();

        string firstCSVFile = "";
        // The search includes subfolders; when there are several CSVs, whichever the file system
        // lists first is used.
        var files = Directory.GetFiles(cachePath, "*.csv", SearchOption.AllDirectories);
        if (files != null && files.Length > 0)
        {
            firstCSVFile = files[0];
        }
        else
        {
            Debug.LogError("Unable to locate file matching pattern '*.csv' in folder: " + cachePath);
        }

        if(openingPanorama)
        {
            // With no CSV found the path is empty, so File.Exists fails and only an error is
            // logged.
            if (File.Exists(firstCSVFile))
            {
                FileParse(firstCSVFile);
            }
            else
            {
                Debug.LogError("No File exists at path: " + firstCSVFile);
            }
        }
    }

    void PreparePanoramicContent()
    {
        int count = 0;
        bool firstPanoramicPoint = true;
        // Re-read here so that a preference change made since Awake applies to this package.
        _waypointsOnByDefault = PreferenceManager.Instance.Show360ViewerListingByDefault;
        var panoramicWaypointIndicators = new List<PanoramicWaypointIndicator>();
        PanoramicPointBehaviour panoramicPointBehaviourFirstPoint = null;
        _convertedWaypoints = new List<Waypoint>();

        foreach (var panoPoint in _panoramicPoints)
        {
            string pointName = panoPoint.Name;
            string imageFilePath = panoPoint.FilePath;

            // Each indicator is a child of this object, placed at its point's position; its
            // behaviour gets the point, its index in the list and the media path.
            PanoramicWaypointIndicator panoramicWaypointIndicator = Instantiate(_panoramicWaypointIndicator, transform);
            panoramicWaypointIndicator.transform.position = panoPoint.Position;
            PanoramicPointBehaviour panoramicPointBehaviour = panoramicWaypointIndicator.GetComponent<PanoramicPointBehaviour>();
            panoramicPointBehaviour.PanoramicPoint = panoPoint;
            panoramicPointBehaviour.Index = count;
            panoramicPointBehaviour.ImagePath = imageFilePath;
            panoramicWaypointIndicator.SetVisible(WaypointsManager.Instance.WaypointsVisible);

            var mediaExtension = Path.GetExtension(imageFilePath);

            // String switch matching is exact and case-sensitive, so only the lower-case
            // extensions listed make a point a video.
            switch (mediaExtension)
            {
                case ".mp4":
                case ".asf":
                case ".avi":
                case ".dv":
                case ".m4v":
                case ".mov":
                case ".mpg":
                case ".mpeg":
                case ".ogv":
                case ".vp8":
                case ".webm":
                case ".wmv":
                    panoPoint.Type = PanoramicPoint.MediaType.Video;
                    break;
            }

            if (panoPoint.Type == PanoramicPoint.MediaType.Image)
            {
                // Each image point gets its own Skybox/Panoramic material, rotated by the CSV's Z
                // rotation; the last image point's material stays the skybox unless a first point
                // is displayed below.
                Material newPanoramicMaterial = new Material(Shader.Find("Skybox/Panoramic"));
                newPanoramicMaterial.name = pointName;
                var settingRotationZ = panoPoint.Rotation.z;
                newPanoramicMaterial.SetFloat("_Rotation", settingRotationZ);
                RenderSettings.skybox = newPanoramicMaterial;
                _materials.Add(newPanoramicMaterial);
                panoramicPointBehaviour.PanoramicImage = newPanoramicMaterial;
            }
            _onClickBehaviour.Add(panoramicPointBehaviour);

            count++;

            if (!panoPoint.SuccessfullyRead && File.Exists(imageFilePath))
            {
                // Hide the object in the world
                panoramicWaypointIndicator.gameObject.SetActive(false);
            }
            else // process through the list as normal
            {
                var convertedWaypoint = new PanoramicWaypoint(pointName, Path.GetFileNameWithoutExtension(imageFilePath), WaypointType.FeetPosition, panoPoint.Position, 0.0f, panoramicPointBehaviour);
                _convertedWaypoints.Add(convertedWaypoint);
            }
            // The first point whose media file exists is shown at the end; points without one are
            // passed over.
            if (firstPanoramicPoint && File.Exists(imageFilePath))
            {
                firstPanoramicPoint = false;
                panoramicPointBehaviourFirstPoint = panoramicPointBehaviour;
            }

            panoramicWaypointIndicators.Add(panoramicWaypointIndicator);
        }

        // Indicators are registered with WaypointsManager before the grid is hidden and the first
        // point displayed.
        ConvertToWaypoints(panoramicWaypointIndicators);

        ApplicationManager.Instance.GridSceneryBehaviour.HideGridScene();

        if (WaypointsManager.Instance != null && _waypointsOnByDefault)
        {
            WaypointsManager.Instance.ManualToggleWaypointPanelActiveStatus(true);
        }

        if (panoramicPointBehaviourFirstPoint != null)
        {
            DisplayPanoramicContent(panoramicPointBehaviourFirstPoint);
        }

        InteractionMenuManager.Instance.SetMenuActive(true);
    }

    void Awake()
    {
        // A second instance destroys only this component; the first instance keeps the static
        // reference.
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(this);
        }

        _onClickBehaviour = new List<PanoramicPointBehaviour>();
        _materials = new List<Material>();
        _panoramicPoints = new List<PanoramicPoint>();

        // Other singletons are read here, so their Awake must have run before this one.
        _panoramicVideoManager = PanoramicVideoManager.Instance;

        _gestureManager = BaseGestureManager.Instance;
        _gazeManager = BaseGazeManager.Instance;
        _waypointsOnByDefault = PreferenceManager.Instance.Show360ViewerListingByDefault;

        if (_waypointsToggle != null)
        {
            _waypointsToggle.SetIsOnWithoutNotify(_waypointsOnByDefault);
        }
    }

    void OnDestroy()
    {
        // Teardown runs only for the registered instance while the app is in panoramic mode: it
        // reloads the first world scene, destroys the indicators, clears the override waypoints
        // and unsubscribes the pointer handler.
        if (Instance == this && ApplicationManager.Instance.IsInPanoramic)
        {
            VRStart.Instance.WorldSceneVM.LoadFirstScene();

            foreach (PanoramicPointBehaviour behaviour in _onClickBehaviour)
            {
                Destroy(behaviour.gameObject);
            }

            WaypointsManager.Instance.OverrideWaypoints = null;
            ApplicationManager.Instance.IsInPanoramic = false;
            ApplicationManager.Instance.GridSceneryBehaviour.SetFloorColliderActive(true);

            _gestureManager.PointerTriggerPressed -= TeleportToWaypoint;
        }
    }
}
