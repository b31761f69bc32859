using UnityEngine;
using XR.CADLoad;
using Tallafen.ProductionLayout;
using System.Collections.Generic;

/// <summary>
/// Stores references to all assemblies that
/// have been loaded and allows for easy Transform-Specific
/// assembly retrieval.
/// </summary>
public class AssemblyDictionary : MonoBehaviour
{
    // static instance
    public static AssemblyDictionary Instance { get; private set; }

    // contains key of assemblies.topnode.instanceID, and the assembly itself
    private Dictionary<int, CADAssembly> _loadedAssemblies = new Dictionary<int, CADAssembly>();

    // Returns a list of the CADAssemblies
    public List<CADAssembly> Assemblies
    {
        // Builds a new list on every read, so callers may change it freely. Its order follows the
        // dictionary's enumeration order.
        get
        {
            List<CADAssembly> assemblies = new List<CADAssembly>();
            foreach (var assembly in _loadedAssemblies)
                assemblies.Add(assembly.Value);
            return assemblies;
        }
    }

    // Adds a passed assembly to the dictionary of loaded assemblies
    public void AddAssembly(CADAssembly assembly)
    {
        // A duplicate id is logged and ignored, so the panel never gets a second button for it.
        if (_loadedAssemblies.ContainsKey(assembly.InstanceId))
        {
            Debug.LogErrorFormat("Assembly {0} has already been added to the AssemblyDictionary.", assembly.TopNode.CADName);
            return;
        }

        // Add assembly to the dictionary
        _loadedAssemblies.Add(assembly.InstanceId, assembly);

        // Add a button to the product structure panel
        ProductStructurePanel.Instance.AddModelButton(assembly);
    }

    // Removes a passed assembly from the dictionary
    public void RemoveAssembly(CADAssembly assembly)
    {
        // Removal runs in a fixed order: the panel button, then the assembly's own teardown, then
        // the dictionary entry. The id therefore still resolves while AssemblyDeleted runs.
        if (!_loadedAssemblies.ContainsKey(assembly.InstanceId))
        {
            Debug.LogErrorFormat("Assembly {0} isn't present in the dictionary.", assembly.TopNode.CADName);
            return;
        }

        // Remove the button from the product structure panel
        ProductStructurePanel.Instance.RemoveModelButton(assembly);

        // Handle assembly deletion
        assembly.AssemblyDeleted();

        // Remove assembly from the dictionary
        _loadedAssemblies.Remove(assembly.InstanceId);
    }

    // Removes an assembly by its instance id
    public void RemoveAssembly(int instanceId)
    {
        // Unknown ids are ignored without a log here, unlike the overload that takes an assembly.
        if (_loadedAssemblies.ContainsKey(instanceId))
            RemoveAssembly(_loadedAssemblies[instanceId]);
    }

    // Searches the dictionary for the passed transform's assembly
    public CADAssembly GetAssembly(Transform transform)
    {
        // Lookup order is the nearest SceneryAssembly parent, then a ComponentInstance parent,
        // then the single loaded assembly. The SceneryAssembly path indexes the dictionary
        // directly, so that id must already be registered.
        if (transform.GetComponentInParent<SceneryAssembly>())
        {
            int instanceId = transform.GetComponentInParent<SceneryAssembly>().InstanceId;
            return _loadedAssemblies[instanceId];
        }
        else if (transform.GetComponentInParent<ComponentInstance>())
        {
            int instanceId = transform.GetComponentInParent<ComponentInstance>().InstanceId;
            if (_loadedAssemblies.ContainsKey(instanceId))
                return _loadedAssemblies[instanceId];
        }
        else if (GetAssembly() != null)
            return GetAssembly();

        Debug.LogWarning("No assembly found for " + transform.name + "!");
        return null;
    }

    // Retrieves a node that is assosciated with a passed transform
    public CADNode GetNode(Transform transform)
    {
        if(GetAssembly(transform) != null)
        {
            return GetAssembly(transform).GetNode(transform);
        }

        // No assembly for transform
        Debug.LogWarning("No assembly exists for transform " + transform.name + "!");
        return null;
    }

    // Removes all assemblies from the dictionary
    public void Clear()
    {
        // Copy the values first. RemoveAssembly deletes entries, and changing a Dictionary while
        // enumerating it throws InvalidOperationException.
        List<CADAssembly> assemblies = new List<CADAssembly>();
        foreach(var assembly in _loadedAssemblies)
            assemblies.Add(assembly.Value);

        foreach (CADAssembly assembly in assemblies)
        {
            RemoveAssembly(assembly);
        }

        ProductStructurePanel.Instance.ClearPanel(false);
    }

    // Grabs the assembly in the dictionary if exactly one is loaded
    public CADAssembly GetAssembly()
    {
        // With zero or several assemblies loaded there is no single answer, so null is returned.
        if(_loadedAssemblies.Count == 1)
        {
            return Assemblies[0];
        }
        Debug.LogWarning("No assembly found in dictionary! Returning null ...");
        return null;
    }

    public CADAssembly GetAssembly(int instanceId)
    {
        if (_loadedAssemblies.ContainsKey(instanceId))
            return _loadedAssemblies[instanceId];

        Debug.LogWarning("No assembly found in dictionary! Returning null ...");
        return null;
    }

    #region Unity Methods
    void Awake()
    {
        // The first instance to wake keeps the slot, and later instances never replace it.
        if (Instance == null)
            Instance = this;
    }
    #endregion
}
