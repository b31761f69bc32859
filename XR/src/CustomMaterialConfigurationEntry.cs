/*
 * A UI row for one saved material configuration. PopulateConfigurationEntry stores the definition,
 * the manager and the row's index, and shows the name; it must run before ApplyConfiguration.
 * Applying first resets materials through the manager, then builds a fresh material for each
 * MaterialChange and assigns it at every recorded location. Finally it reports this row's index
 * back to the manager as the selected configuration.
 */
using TMPro;
using UnityEngine;
using Solrelia.SwapMaterial;

public class CustomMaterialConfigurationEntry : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI _entryName;

    [SerializeField]
    private Material _opaqueMaterial;
    [SerializeField]
    private Material _transparentMaterial;

    /// <summary>
    /// Set only by PopulateConfigurationEntry.
    /// </summary>
    private MaterialConfigurationDefinition _customMaterialConfiguration;
    private SwapMaterialManager _swapMaterialManager;
    /// <summary>
    /// The position this row was given in CustomConfigurationBehaviour's list.
    /// </summary>
    private int _configurationIndex;


    public void PopulateConfigurationEntry(MaterialConfigurationDefinition customMaterialConfiguration, SwapMaterialManager swapMaterialManager , int configurationIndex)
    {
        _customMaterialConfiguration = customMaterialConfiguration;
        _swapMaterialManager = swapMaterialManager;
        _configurationIndex = configurationIndex;
        _entryName.text = _customMaterialConfiguration.ConfigurationDefinition.ConfigurationName;
    }

    public void ApplyConfiguration()
    {
        Debug.LogError("Attempting to apply material configuration");
        // Called before any change, so each configuration starts from the manager's reset state.
        _swapMaterialManager.ResetAllMaterials();

        // Apply Each material change
        foreach (MaterialChange materialChange in _customMaterialConfiguration.ConfigurationDefinition.materialChanges)
        {
            // Determine material to use
            Material newMaterial = null;

            // if Opaque use standard material else transparent use transparent material
            if(materialChange.MaterialColour.a == 1f)
            {
                // The Material copy constructor leaves the serialized template untouched, so each
                // change gets its own material.
                newMaterial = new Material(_opaqueMaterial);
            }
            else
            {
                newMaterial = new Material(_transparentMaterial);
            }
            newMaterial.name = materialChange.Name;
            newMaterial.SetColor("_Color", new Color(materialChange.MaterialColour.r, materialChange.MaterialColour.g, materialChange.MaterialColour.b, materialChange.MaterialColour.a));
            newMaterial.SetFloat("_Metallic", materialChange.Metallic);
            newMaterial.SetFloat("_Glossiness", materialChange.Smoothness);


            // Loop through each location
            foreach (MaterialAppliedLocation materialAppliedLocation in materialChange.materialAppliedLocations.materialAppliedLocations)
            {
                // Joins the instance name and part name recorded at save time, e.g. "Unit1" and
                // "Bolt" give "Unit1Bolt".
                string identifier = materialAppliedLocation.InstanceName + materialAppliedLocation.PartName;
                _swapMaterialManager.ChangeMaterial(identifier, newMaterial);
            }
        }

        _swapMaterialManager.MaterialConfigurationSelected(_configurationIndex);
    }
}
