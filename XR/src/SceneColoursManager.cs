using System;
using System.Collections.Generic;
using UnityEngine;
using XR.External;
using XR.General;

/// <summary>
/// Holds the single list that all colour buttons are built from: the inspector defaults first, then
/// the custom definitions read from the cache.
/// </summary>
public class SceneColoursManager : MonoBehaviour
{
    public static SceneColoursManager Instance { get; private set; }

    public List<SceneColoursDefinition> Colours { get => _allSceneColours; } // Combination of manually added colours, and ones we find in cache
    public int ColoursCount => _allSceneColours?.Count ?? 0;

    // Actions
    public Action AvailableSceneColoursChanged;
    public Action<SceneColoursDefinition> NewSceneColourAdded;
    public Action<SceneColoursDefinition> SceneColourEdited;
    public Action<SceneColoursDefinition> SceneColourDeleted;

    // Exposed in inspector, but not edited or information saved from these fields
    [SerializeField] private List<SceneColoursDefinition> _sceneColours; // Built in / default colours, set up in inspector
    [SerializeField] private List<SceneSkyboxDefinition> _sceneSkyboxes; // Set up in the inspector
    [Header("Serialized for Debug")]
    [SerializeField] private List<SceneColoursDefinition> _allSceneColours; // Combination of manually added colours, and ones we find in cache

    // Skyboxes are stored as objects, and can be built / editted through the editor
    public List<SceneSkyboxDefinition> Skyboxes => _sceneSkyboxes;
    public int SkyboxesCount => _sceneSkyboxes?.Count ?? 0;

    // Other
    private FileCacheManager _fileCacheManager;
    private bool _hasInitialised = false;

    private void Awake()
    {
        // The last Awake wins if more than one instance exists.
        Instance = this;
    }

    public void Initialise()
    {
        if (!_hasInitialised)
        {
            _fileCacheManager = Managers.Get<FileCacheManager>();

            // With no cache manager the method returns without setting the flag, so a later call
            // tries again.
            if (_fileCacheManager == null)
            {
                return;
            }

            GetAllAvailableSceneColours();            

            _hasInitialised = true;
        }
    }

    private void GetAllAvailableSceneColours()
    {
        // Rebuilt from scratch, so definitions added at runtime but not saved are lost if this
        // runs again.
        _allSceneColours = new List<SceneColoursDefinition>();

        // Add all the scene colours set up in the editor
        _allSceneColours.AddRange(_sceneColours);

        GetSceneColoursFromCache();
    }

    private void GetSceneColoursFromCache()
    {
        // Get available settings from cache
        SceneColoursDefinition[] sceneColoursFromCache = _fileCacheManager.GetSceneColours();

        if (sceneColoursFromCache != null)
        {
            foreach (SceneColoursDefinition colourDef in sceneColoursFromCache) // Initialise them after deserialization, assigning any colour values etc
            {
                // Cached definitions arrive with only their string fields set; this fills in the
                // Color fields before they are listed.
                colourDef.InitialiseAfterDeserialization();
            }

            _allSceneColours.AddRange(sceneColoursFromCache);
        }
    }

    public void AddNewColoursDefinition(SceneColoursDefinition newSceneColours)
    {
        _allSceneColours.Add(newSceneColours);
        NewSceneColourAdded?.Invoke(newSceneColours);

        NotifyAvailableSceneColoursChanged();
    }

    public void DeleteColoursDefinition(SceneColoursDefinition coloursToDelete)
    {
        // Built-in definitions come from inspector assets and are never deleted.
        if (coloursToDelete.IsCustom == false)
        {
            Debug.LogError("Attempting to delete Colour definition which is not flagged as Custom");
            return;
        }

        if (_allSceneColours.Contains(coloursToDelete))
        {
            _allSceneColours.Remove(coloursToDelete);
            SceneColourDeleted?.Invoke(coloursToDelete);

            // Listeners are told only when something was actually removed.
            NotifyAvailableSceneColoursChanged();
        }
        else
        {
            Debug.LogError("Attempting to delete Colour definition which is not in the list");
        }
    }

    public void NotifySceneColourEdited(SceneColoursDefinition editedDefinition)
    {
        SceneColourEdited?.Invoke(editedDefinition);
    }

    public void NotifyAvailableSceneColoursChanged()
    {
        AvailableSceneColoursChanged?.Invoke();
    }

    public void SaveCustomSceneColoursToCache()
    {
        // Makes sure the cache manager exists before saving; if it could not be found, the save
        // call below has no manager to use.
        Initialise();

        List<SceneColoursDefinition> colourDefsToSave = new List<SceneColoursDefinition>();

        // Only custom definitions are written, and the whole custom set is saved each time, so
        // anything missing from the list drops out of the cache.
        colourDefsToSave = _allSceneColours.FindAll(colourDef => colourDef.IsCustom);

        foreach(SceneColoursDefinition colourDef in colourDefsToSave) // Ensure we have strings to serialize
        {
            colourDef.PrepareForXMLSerialization();
        }

        _fileCacheManager.SaveCustomSceneColours(colourDefsToSave.ToArray());
    }
}
