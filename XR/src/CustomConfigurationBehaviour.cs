/*
 * Turns the renderers whose materials have been changed into a named material configuration, lists
 * it as a UI entry and uploads it as a zipped XML file. SaveConfiguration groups the changed
 * renderers by shared material. SaveMaterialConfiguration then builds the serializable
 * MaterialConfigurationDefinition, adds an entry for it, and passes the zip bytes from
 * SaveToZipBytes to WebClientManager on a background task. ProcessConfigurations fills the same
 * list from definitions that were already loaded. The entry-component list and the
 * entry-GameObject list grow together, and a position in the component list is the index that
 * ApplyConfiguration takes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.Networking;
using TMPro;
using Ionic.Zip;
using Solrelia.SwapMaterial;
using System.Threading.Tasks;
using XR.CADLoad;
using Tallafen.ProductionLayout;

public class CustomConfigurationBehaviour : MonoBehaviour
{
    [SerializeField]
    private SwapMaterialManager _swapMaterialManager;
    [SerializeField]
    private TMP_InputField _saveConfigurationName;
    [SerializeField]
    private Transform _configurationEntriesPanel;
    [SerializeField]
    private GameObject _customConfigurationEntryPrefab;
    [SerializeField]
    private GameObject _saveOption;

    /// <summary>
    /// Entry components in display order; ApplyConfiguration indexes into this list.
    /// </summary>
    private List<CustomMaterialConfigurationEntry> _customMaterialConfigurations = new List<CustomMaterialConfigurationEntry>();
    /// <summary>
    /// The instantiated entry objects, kept so ClearConfigurations can destroy them.
    /// </summary>
    private List<GameObject> _customMaterialConfigurationEntries = new List<GameObject>();

    public void SaveConfiguration()
    {
        // Get changed rendered
        List<Renderer> renderers = _swapMaterialManager.GetChangedRenderers();

        // Create new list material
        Dictionary<Material, List<Renderer>>  changedReferences = new Dictionary<Material, List<Renderer>>();
        // Renderers that share a material are collected under one key, e.g. three renderers where
        // two use material A give two keys: A with two renderers and B with one.
        Material mat = null;
        foreach (Renderer rend in renderers)
        {
            mat = rend.sharedMaterial;
            if (!changedReferences.ContainsKey(mat))
            {
                changedReferences.Add(mat, new List<Renderer>());
            }
            changedReferences[mat].Add(rend);
        }

        // Get configuration name
        string name = _saveConfigurationName.text;

        Debug.LogErrorFormat("Saving Configuration {0} - {1} Registered Changes", name, changedReferences.Count);

        // Create Serializable Elements
        SaveMaterialConfiguration(name, changedReferences);
    }

    /// <summary>
    /// The index must lie within the current entry list, or the list indexer throws.
    /// </summary>
    public void ApplyConfiguration(int index)
    {
        _customMaterialConfigurations[index].ApplyConfiguration();
    }

    /// <summary>
    /// New entries are appended after any existing ones, and each is told its position j within the
    /// given list.
    /// </summary>
    public void ProcessConfigurations(List<MaterialConfigurationDefinition> materialConfigurationDefinitions)
    {
        for (int j = 0; j < materialConfigurationDefinitions.Count; j++)
        {
            GameObject obj = Instantiate(_customConfigurationEntryPrefab, _configurationEntriesPanel, false);
            _customMaterialConfigurationEntries.Add(obj);
            CustomMaterialConfigurationEntry materialConfigurationEntry = obj.GetComponent<CustomMaterialConfigurationEntry>();
            materialConfigurationEntry.PopulateConfigurationEntry(materialConfigurationDefinitions[j], _swapMaterialManager, j);
            _customMaterialConfigurations.Add(materialConfigurationEntry);
        }
    }

    public void SetSaveStatus(bool savePossible)
    {
        _saveOption.SetActive(savePossible);
    }


    /// <summary>
    /// Both lists are emptied, so entries restart at index 0 after this.
    /// </summary>
    public void ClearConfigurations()
    {
        _customMaterialConfigurations.Clear();
        for (int i = 0; i < _customMaterialConfigurationEntries.Count; i++)
        {
            Destroy(_customMaterialConfigurationEntries[i]);
        }
        _customMaterialConfigurationEntries.Clear();
    }

    private void SaveMaterialConfiguration(string configurationName, Dictionary<Material, List<Renderer>> changedReferences)
    {
        // Create new configuration
        MaterialConfigurationDefinition materialConfiguration = new MaterialConfigurationDefinition();
        materialConfiguration.ConfigurationDefinition = new ConfigurationDefinition();

        // Convert keys to list
        List<Material> modifiedMaterials = new List<Material>(changedReferences.Keys);
        // One MaterialChange for each distinct material, holding its colour and the shader's
        // _Metallic and _Glossiness floats.
        MaterialChange[] materialChanges = new MaterialChange[modifiedMaterials.Count];
        for (int i = 0; i < modifiedMaterials.Count; i++)
        {
            materialChanges[i] = new MaterialChange();
            materialChanges[i].Name = modifiedMaterials[i].name;
            materialChanges[i].MaterialColour = modifiedMaterials[i].color;
            materialChanges[i].Metallic = modifiedMaterials[i].GetFloat("_Metallic");
            materialChanges[i].Smoothness = modifiedMaterials[i].GetFloat("_Glossiness");

            List<Renderer> rendererReferences = changedReferences[modifiedMaterials[i]];
            materialChanges[i].materialAppliedLocations = new MaterialAppliedLocations();
            MaterialAppliedLocation[] appliedLocations = new MaterialAppliedLocation[rendererReferences.Count];
            for (int j = 0; j < rendererReferences.Count; j++)
            {
                appliedLocations[j] = new MaterialAppliedLocation();
                // Each changed renderer must have a MeshNodeViewModel on itself or on a parent,
                // because its InstanceName is read directly. Together with the renderer name, this
                // is the location that ApplyConfiguration later joins into an identifier.
                appliedLocations[j].InstanceName = rendererReferences[j].GetComponentInParent<MeshNodeViewModel>().InstanceName;
                appliedLocations[j].PartName = rendererReferences[j].name;
            }
            materialChanges[i].materialAppliedLocations.materialAppliedLocations = appliedLocations;
        }

        materialConfiguration.ConfigurationDefinition.materialChanges = materialChanges;
        materialConfiguration.ConfigurationDefinition.ConfigurationName = configurationName;

        XmlSerializerNamespaces emptyNamespaces = new XmlSerializerNamespaces();
        emptyNamespaces.Add("", "");

        // Construct Entry
        GameObject obj = Instantiate(_customConfigurationEntryPrefab, _configurationEntriesPanel, false);
        _customMaterialConfigurationEntries.Add(obj);
        CustomMaterialConfigurationEntry materialConfigurationEntry = obj.GetComponent<CustomMaterialConfigurationEntry>();
        // The count taken before the Add equals the position the entry gets in the list.
        materialConfigurationEntry.PopulateConfigurationEntry(materialConfiguration, _swapMaterialManager, _customMaterialConfigurations.Count);
        _customMaterialConfigurations.Add(materialConfigurationEntry);

        // Generate bytes
        byte[] zipBytes = SaveToZipBytes(materialConfiguration);
        // The archive must be non-null and longer than 10 bytes before it is uploaded.
        if (zipBytes != null && zipBytes.Length > 10)
        {
            // Upload
            Task.Run(() =>
            {
                return XR.External.WebClientManager.Instance.UploadMaterialConfigurationAsync(_swapMaterialManager.GetModelID, zipBytes);
            }).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    Debug.LogException(t.Exception);
                }
            });
        }

    }


    /// <summary>
    /// Serializes the definition to XML, wraps it in a single-entry zip, and returns the archive
    /// bytes.
    /// </summary>
    private byte[] SaveToZipBytes(MaterialConfigurationDefinition materialConfigurationDefinition)
    {
        byte[] bytes = null;
        XmlSerializerNamespaces emptyNamespaces = new XmlSerializerNamespaces();
        // An empty prefix mapped to an empty namespace keeps the serializer from writing xsi/xsd
        // declarations on the root.
        emptyNamespaces.Add("", "");

        using (MemoryStream outputXML = new MemoryStream())
        {
            XmlWriterSettings settings = new XmlWriterSettings() { Encoding = Encoding.UTF8, Indent = true };
            // Serializer
            using (XmlWriter tw = XmlWriter.Create(outputXML, settings))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(MaterialConfigurationDefinition));
                serializer.Serialize(tw, materialConfigurationDefinition, emptyNamespaces);
            }

            // Rewound so the zip entry reads the XML from its start.
            outputXML.Position = 0;

            // Zipper
            using (var outStream = new MemoryStream())
            {
                using (ZipFile zip = new ZipFile())
                {
                    // LoadMaterialConfigurationFile looks for this same entry name inside the
                    // archive.
                    var fileToAdd = zip.AddEntry("materialconfiguration.xml", outputXML);
                    fileToAdd.ModifiedTime = DateTime.Now;
                    // The zip reads the entry's stream when it is saved, so the XML stream must
                    // still be open at this point.
                    zip.Save(outStream);
                }

                bytes = outStream.ToArray();
            }
        }

        return bytes;
    }
}
