/*
 * Builds, once in Awake, the list of world scenes found on disk and answers name lookups on it.
 * Four root folders are scanned in a fixed order, each holding one subfolder per scene. A scene
 * file's name without its extension is its key, and a name already in the list is skipped, so
 * earlier locations win over later ones. The initial scan and the removal of a broken scene raise
 * AvailableWorldScenesChanged, and the last loaded scene's name is kept in PlayerPrefs and
 * resolved back through the same lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using XR.External;
using UnityEngine;
using XR.Utility;
using XR.General;

public class WorldSceneManager : MonoBehaviour
{
    public static WorldSceneManager Instance { get; private set; }

    public Action AvailableWorldScenesChanged;

    public List<WorldSceneDefinition> WorldScenes { get => _worldScenes; } // Combination of manually added scenes, and ones we find in cache
    /// <summary>
    /// Returns 0 only before the list exists; after the scan in Awake it is at least an empty list.
    /// </summary>
    public int Count => _worldScenes?.Count ?? 0;

    public string Error { get; private set; }

    /// <summary>
    /// The PlayerPrefs key under which only the scene name is stored.
    /// </summary>
    private const string PPREFKEY_LAST_SCENE = "LastLoadedWorldScene";

    private List<WorldSceneDefinition> _worldScenes; // Combination of manually added scenes, and ones we find in cache

    private void Awake()
    {
        Instance = this;

        // Scanning in Awake means the list is filled by the time any Start method in the scene
        // runs.
        GetAllAvailableWorldScenes();
    }

    // Get Available World Scene definitions from all locations in the file system
    private void GetAllAvailableWorldScenes()
    {
        // The order of these calls sets priority: a scene name found under the
        // environment-variable folder hides scenes with the same name in the build, common and
        // persistent folders.
        GetWorldScenesInFolders(System.Environment.GetEnvironmentVariable("TSVR_SCENES"), WorldSceneFileLocation.EnvVar); // Env var location
        GetWorldScenesInFolders(Path.Combine(Path.GetDirectoryName(Application.dataPath), "Scenes"), WorldSceneFileLocation.BuildAdjacent); // 'Scenes' folder on PC is next to the build exe
        GetWorldScenesInFolders(Path.Combine(ApplicationManager.XR_COMMON_FOLDER_PATH, "Scenes"), WorldSceneFileLocation.XRCommon); // XR Common
        GetWorldScenesInFolders(Path.Combine(Application.persistentDataPath, "Scenes"), WorldSceneFileLocation.PlatformSpecific); // Quest AppData folder

        Debug.LogWarningFormat("Found {0} unique World Scene file names in all locations", _worldScenes.Count);

        AvailableWorldScenesChanged?.Invoke();
    }

    // This finds scenes in the root of the input folder
    private void GetWorldScenes(string pathToFolder, WorldSceneFileLocation locationType)
    {
        if(_worldScenes == null)
        {
            _worldScenes = new List<WorldSceneDefinition>();
        }

        if (string.IsNullOrEmpty(pathToFolder) == false && Directory.Exists(pathToFolder))
        {
            int totalWorldScenesInFolder = 0;
            int newWorldScenesInFolder = 0;

            foreach (string sceneFolder in Directory.GetFiles(pathToFolder))
            {
                if (Path.GetExtension(Path.GetFileName(sceneFolder)) == ".tsScene")
                {
                    string nameOfScene = Path.GetFileNameWithoutExtension(sceneFolder);
                    WorldSceneDefinition worldSceneDef = new WorldSceneDefinition(pathToFolder, nameOfScene, locationType);

                    if (WorldSceneContainsSceneWithName(nameOfScene) == false)
                    {
                        _worldScenes.Add(worldSceneDef);
                        newWorldScenesInFolder++;

                        worldSceneDef.FindLinkedThumbnail();
                        worldSceneDef.GetLinkedMetaData();
                    }

                    totalWorldScenesInFolder++;
                }
            }

            Debug.LogWarningFormat("Found {0} total scenes, and {1} new scene names in {2}", totalWorldScenesInFolder, newWorldScenesInFolder, pathToFolder);
        }
        else
        {
            if (Directory.Exists(pathToFolder))
            {
                Debug.LogWarningFormat("Found no scene assets in {0}", pathToFolder);
            }
            else
            {
                Debug.LogWarningFormat("Found no directory with name: " + pathToFolder);
            }
        }
    }

    // This finds nested scenes - folder/scenename - used for new style TSVR_SCENES and common folders
    private void GetWorldScenesInFolders(string pathToScenesFolder, WorldSceneFileLocation locationType)
    {
        if (_worldScenes == null)
        {
            _worldScenes = new List<WorldSceneDefinition>();
        }

        // A null or empty path, such as an unset environment variable, skips the scan and is
        // logged by the else branch as a missing directory.
        if (string.IsNullOrEmpty(pathToScenesFolder) == false && Directory.Exists(pathToScenesFolder))
        {
            int totalWorldScenesInFolder = 0;
            int newWorldScenesInFolder = 0;

            // Only files directly inside each immediate subfolder are checked, not files in the
            // root or deeper levels. For example, Scenes/Forest/Forest.tsScene yields a scene
            // named Forest whose folder is Scenes/Forest.
            foreach (string sceneFolder in Directory.GetDirectories(pathToScenesFolder))
            {
                foreach (string sceneFilePath in Directory.GetFiles(sceneFolder))
                {
                    // The extension comparison is exact, so an extension with different letter
                    // case does not match.
                    if (Path.GetExtension(Path.GetFileName(sceneFilePath)) == ".tsScene")
                    {
                        string nameOfScene = Path.GetFileNameWithoutExtension(sceneFilePath);
                        // The definition is built before the duplicate check but kept only when
                        // its name is new; a subfolder with several scene files can add several
                        // names.
                        WorldSceneDefinition worldSceneDef = new WorldSceneDefinition(sceneFolder, nameOfScene, locationType);

                        if (WorldSceneContainsSceneWithName(nameOfScene) == false)
                        {
                            _worldScenes.Add(worldSceneDef);
                            newWorldScenesInFolder++;

                            // Thumbnail and metadata lookups run only for definitions that were
                            // kept.
                            worldSceneDef.FindLinkedThumbnail();
                            worldSceneDef.GetLinkedMetaData();                            
                        }

                        // Duplicates still count toward the total, so total minus new gives the
                        // number skipped in this root.
                        totalWorldScenesInFolder++;
                    }
                }
            }

            Debug.LogWarningFormat("Found {0} total scenes, and {1} new scene names in {2}", totalWorldScenesInFolder, newWorldScenesInFolder, pathToScenesFolder);
        }
        else
        {
            if (Directory.Exists(pathToScenesFolder))
            {
                Debug.LogWarningFormat("Found no scene assets in {0}", pathToScenesFolder);
            }
            else
            {
                Debug.LogWarningFormat("Found no directory with name: " + pathToScenesFolder);
            }
        }
    }

    // Check if we already have a World Scene with this name
    public bool WorldSceneContainsSceneWithName(string name)
    {
        return WorldSceneContainsSceneWithName(name, out var _);
    }

    // Check if we already have a World Scene with this name, and return it
    public bool WorldSceneContainsSceneWithName(string name, out WorldSceneDefinition worldSceneFound)
    {
        // A linear scan by exact, case-sensitive name where the first match wins. Names in the
        // list are unique because every add in the scan checks this first.
        worldSceneFound = null;

        if(_worldScenes == null)
        {
            return false;
        }

        foreach (WorldSceneDefinition worldScene in _worldScenes)
        {
            if (worldScene.Name == name)
            {
                worldSceneFound = worldScene;
                return true;
            }
        }

        return false;
    }

    // Remove the world scene definition with the input Name from the list
    private void RemoveWorldScene(string sceneName)
    {
        // The change event fires even when no scene had that name.
        if(WorldSceneContainsSceneWithName(sceneName, out var worldSceneToRemove))
        {
            _worldScenes.Remove(worldSceneToRemove);
        }

        AvailableWorldScenesChanged?.Invoke();
    }

    // Get a world scene definition by name
    public WorldSceneDefinition GetWorldSceneByName(string sceneName)
    {
        if (WorldSceneContainsSceneWithName(sceneName, out var worldScene))
        {
            return worldScene;
        }
        else
        {
            Debug.LogError("Could not find a WorldScene with Name " + sceneName);
            return null;
        }
    }


    // Remove definition with same name from list
    public void ReportWorldSceneBroken(WorldSceneDefinition brokenWorldScene)
    {
        // Removes by name, so whichever definition currently holds that name is removed, not
        // necessarily the instance passed in.
        RemoveWorldScene(brokenWorldScene.Name);
    }

    public void SaveLastLoadedWorldScene(WorldSceneDefinition worldScene)
    {
        Debug.LogFormat("Saving last loaded world scene to PlayerPrefs, with name: {0}", worldScene.Name);
        // Only the name is stored; on the next run it is resolved against whatever the scan found.
        PlayerPrefs.SetString(PPREFKEY_LAST_SCENE, worldScene.Name);
    }

    public void ClearLastLoadedWorldScene()
    {
        PlayerPrefs.DeleteKey(PPREFKEY_LAST_SCENE);
    }

    public WorldSceneDefinition GetLastLoadedWorldScene()
    {
        if (PlayerPrefs.HasKey(PPREFKEY_LAST_SCENE))
        {
            string sceneName = PlayerPrefs.GetString(PPREFKEY_LAST_SCENE);
            // Checking first means a missing scene logs the preference-specific error instead of
            // the lookup's own error.
            if (WorldSceneContainsSceneWithName(sceneName))
            {
                return GetWorldSceneByName(sceneName);
            }
            else
            {
                Debug.LogError("Had pref value for Last Loaded World Scene, but could not find scene with name " + sceneName);
            }
        }
        else
        {
            Debug.LogWarning("PlayerPrefs has no entry for Last Loaded World Scene, returning null");
        }

        return null;
    }
}
