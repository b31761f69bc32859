/*
 * Saves and restores named sets of component swaps and material changes, and feeds loaded sets
 * into the configuration panel. Saving gathers the current swaps and changed renderers into a
 * SwapComponentConfiguration, writes it as XML inside a zip and uploads it on a BackgroundWorker
 * while a coroutine waits. When the upload finishes, the configuration is added to the panel, its
 * XML is sent to other clients and the base CAD file is refreshed. Loading resets the model,
 * reapplies each swap whose scene instance still shows the original CAD file, waits for the
 * production layout to finish loading, then applies per-component and scene-wide materials. Stored
 * configurations come from the base CAD file's "SwapConfiguration" experiences, loaded in the
 * background and picked up in Update, or arrive as XML strings over the network.
 */
using Tallafen.ProductionLayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Solrelia.SwapMaterial;
using UnityEngine;
using XR.External;
using XR.General;

namespace Solrelia.SwapComponent
{
    /// <summary>
    /// Manages saving and loading of swap component configurations
    /// </summary>
    public class SwapComponentConfigurationManager : MonoBehaviour
    {
        [SerializeField]
        SwapComponentManager _swapComponentManager = null;

        [SerializeField]
        SwapComponentConfigurationPanel _swapComponentConfigurationPanel = null;

        [SerializeField]
        ProgressPanelViewModel _progressPanelVM = null;

        [SerializeField]
        ErrorPanelViewModel _errorPanelVM = null;

        /// <summary>
        /// When true, a load first returns the model to its original state so the new swaps are
        /// applied to a clean scene rather than on top of earlier ones; nothing in this class sets
        /// it to false.
        /// </summary>
        bool _resetOnConfigurationLoad = true;

        [SerializeField]
        ComponentManager _compManager = null;

        /// <summary>
        /// Fetched in Awake rather than assigned in the inspector.
        /// </summary>
        FileCacheManager _fileCacheManager = null;
        SwapMaterialManager _swapMaterialManager = null;

        /// <summary>
        /// Set when a save starts and read by SaveCompleted after the upload, which then clears it;
        /// a second save started before the first completes replaces it.
        /// </summary>
        SwapComponentConfiguration _currentConfigurationToSave;
        /// <summary>
        /// Converts between XML and configurations, and also holds the configurations produced by a
        /// background experience load, which Update reads.
        /// </summary>
        LoadSwapComponentConfigurationFile _swapComponentConfigurationLoader;
        /// <summary>
        /// Non-null only while a background experience load is pending; Update polls it each frame
        /// and clears it once it completes.
        /// </summary>
        ExperienceFileLoaded _loader;

        /// <summary>
        /// Asks for a fresh copy of the base CAD file so its experience list is current, and falls
        /// back to the file already held when that returns null. A background load starts only if
        /// at least one experience has the exact type "SwapConfiguration".
        /// </summary>
        public void ProcessSwapConfigurations()
        {
            CADFile workingFile = InteractionMenuManager.Instance.SelectModelViewModel.UpdateIndividualCADFile(ApplicationManager.Instance.CurrentBaseCADFile.Id);
            CADFile fileToUse = null;
            if (workingFile != null)
            {
                ApplicationManager.Instance.SetCurrentBaseCADFile(workingFile);
                fileToUse = workingFile;
            }
            else
                fileToUse = ApplicationManager.Instance.CurrentBaseCADFile;

            List<Experience> expriences = new List<Experience>();
            foreach (Experience experience in fileToUse.Experiences)
            {
                if (experience.Type == "SwapConfiguration")
                    expriences.Add(experience);
            }

            if (expriences.Count > 0)
                ManageSwapConfigurationExperiences(fileToUse.Id, expriences, fileToUse.ModifiedDate);
        }

        /// <summary>
        /// When a client receives a swap component configuration XML definition over the network,
        /// this method converts it into a SwapComponentConfiguration and adds it to the
        /// SwapComponentConfigurationPanel
        /// </summary>
        /// <param name="configurationXMLString"></param>
        public void ProcessNetworkedConfigurationXML(string configurationXMLString)
        {
            // Created on first use, because this path can run before any experience load has
            // created one.
            if (_swapComponentConfigurationLoader == null)
                _swapComponentConfigurationLoader = new LoadSwapComponentConfigurationFile();

            SwapComponentConfiguration swapComponentConfiguration = _swapComponentConfigurationLoader.GetDefinitionFromXMLString(configurationXMLString);
            if (swapComponentConfiguration != null)
            {
                // The panel only accepts lists, so the single configuration is wrapped in a
                // one-item list.
                List<SwapComponentConfiguration> swapComponentConfigurations = new List<SwapComponentConfiguration>();
                swapComponentConfigurations.Add(swapComponentConfiguration);
                AddConfigurations(swapComponentConfigurations);
            }
            else
            {
                Debug.LogError("Got NULL SwapComponentConfiguration when attempting to convert ConfigurationXMLString");
            }
        }

        /// <summary>
        /// Adds a set of existing SwapComponentConfigurations to the SwapComponentConfigurationPanel
        /// </summary>
        /// <param name="swapComponentConfigurations"></param>
        public void AddConfigurations(List<SwapComponentConfiguration> swapComponentConfigurations)
        {
            _swapComponentConfigurationPanel.AddConfigurations(swapComponentConfigurations);
        }

        /// <summary>
        /// Saves the current SwapConfiguration
        /// </summary>
        /// <param name="configurationName"></param>
        public void SaveConfiguration(string configurationName)
        {
            // Returns at once; progress display, upload and completion handling all run inside the
            // coroutine.
            StartCoroutine(MonitorBackgroundSave(configurationName));
        }

        /// <summary>
        /// Loads the supplied SwapComponentConfiguration into the scene
        /// </summary>
        /// <param name="swapComponentConfiguration"></param>
        public void LoadConfiguration(SwapComponentConfiguration swapComponentConfiguration)
        {
            StartCoroutine(MonitorConfigurationLoad(swapComponentConfiguration));
        }

        /// <summary>
        /// Used to just reset the model to the default state, no swaps or alterations
        /// </summary>
        public void LoadDefaultConfiguration()
        {
            _swapComponentManager.ResetToOriginalConfiguration();
        }

        /// <summary>
        /// Runs in two phases with a wait between them: swap components, wait until the layout
        /// stops loading, then apply materials. Material swaps for swapped components rely on the
        /// LoadedAsInstanceID written back in the first phase, so the order cannot change.
        /// </summary>
        IEnumerator MonitorConfigurationLoad(SwapComponentConfiguration swapComponentConfiguration)
        {
            _progressPanelVM.ShowProgress("Loading Configuration");
            _progressPanelVM.SetProgress(0);

            // Selection is cleared before the reset and swaps so nothing stays selected on a model
            // that is about to be replaced.
            _swapComponentManager.ClearSelection();

            if (_resetOnConfigurationLoad)
                LoadDefaultConfiguration();

            if (swapComponentConfiguration.SwappedComponents != null && swapComponentConfiguration.SwappedComponents.SwappedComponentsInstances != null)
            {
                for (int i = 0; i < swapComponentConfiguration.SwappedComponents.SwappedComponentsInstances.Count; i++)
                {
                    SwappedComponentInstance instanceConfiguration = swapComponentConfiguration.SwappedComponents.SwappedComponentsInstances[i];
                    // Instances are matched by their original instance ID; if no component with
                    // that ID exists in the scene, the entry is skipped.
                    Tallafen.ProductionLayout.ComponentInstance sceneInstance = _compManager.GetComponentForInstance(instanceConfiguration.OriginalInstanceID);
                    if (sceneInstance != null)
                    {
                        // Guid's string constructor throws on a malformed value, which would end
                        // this coroutine at this point.
                        Guid configurationOriginalCADFileGuid = new Guid(instanceConfiguration.OriginalCADFileGuid);
                        Guid configurationAlternativeCADFileGuid = new Guid(instanceConfiguration.AlternativeCADFileGuid);

                        // Ok the scene instance still has the original component on it, apply the swap
                        if (sceneInstance.CADFile.Id == configurationOriginalCADFileGuid)
                        {
                            // The alternative model must already be in the file cache; when it is
                            // not, this entry is skipped and keeps whatever LoadedAsInstanceID it
                            // already had.
                            CADFile newFile = _fileCacheManager.GetModel(configurationAlternativeCADFileGuid);
                            if (newFile != null)
                            {
                                int resultingID = 0;
                                _swapComponentManager.AlternativeModelSwapSelected(sceneInstance, newFile, true, out resultingID);
                                // The ID of the newly loaded instance is written back into the
                                // caller's configuration object, so the second phase can find the
                                // swapped component.
                                swapComponentConfiguration.SwappedComponents.SwappedComponentsInstances[i].LoadedAsInstanceID = resultingID;
                            }
                        }
                    }
                }
            }

            // We cant just move on, we need to wait for these new loadings to finish
            while (ProductionLayoutManager.Instance.IsLoading)
            {
                yield return null;
            }

            // Apply the material swaps now - swaps in the scene should be loaded
            if (swapComponentConfiguration.SwappedComponents != null && swapComponentConfiguration.SwappedComponents.SwappedComponentsInstances != null)
            {
                for (int i = 0; i < swapComponentConfiguration.SwappedComponents.SwappedComponentsInstances.Count; i++)
                {
                    SwappedComponentInstance instanceConfiguration = swapComponentConfiguration.SwappedComponents.SwappedComponentsInstances[i];
                    // Only entries carrying a non-zero loaded instance ID get their
                    // component-level materials.
                    if (instanceConfiguration.LoadedAsInstanceID != 0)
                    {
                        // Apply the material configurations recorded for the swapped component
                        if (instanceConfiguration.SwappedMaterialConfiguration != null && instanceConfiguration.SwappedMaterialConfiguration.SwappedMaterials != null)
                        {
                            for (int j = 0; j < instanceConfiguration.SwappedMaterialConfiguration.SwappedMaterials.Count; j++)
                            {
                                SwappedMaterial swappedMaterial = instanceConfiguration.SwappedMaterialConfiguration.SwappedMaterials[j];
                                // Each stored material string is turned back into a Material, then
                                // assigned to the named part of the swapped instance.
                                Material material = _swapMaterialManager.InterpretMaterial(swappedMaterial.MaterialString);
                                string partname = swappedMaterial.PartName;

                                _swapMaterialManager.ChangeComponentMaterial(instanceConfiguration.LoadedAsInstanceID, partname, material);
                            }
                        }
                    }
                }
            }

            // Scene-wide material changes are applied by part name alone, after the component
            // swaps, so they also reach parts of swapped-in models with matching names.
            if (swapComponentConfiguration.SwappedMaterialConfiguration != null && swapComponentConfiguration.SwappedMaterialConfiguration.SwappedMaterials.Count > 0)
            {
                for (int j = 0; j < swapComponentConfiguration.SwappedMaterialConfiguration.SwappedMaterials.Count; j++)
                {
                    Material material = _swapMaterialManager.InterpretMaterial(swapComponentConfiguration.SwappedMaterialConfiguration.SwappedMaterials[j].MaterialString);
                    string partname = swapComponentConfiguration.SwappedMaterialConfiguration.SwappedMaterials[j].PartName;

                    _swapMaterialManager.ChangeMaterial(partname, material);
                }
            }

            // Progress is set to complete even if some entries were skipped; no per-entry failure
            // is reported.
            _progressPanelVM.SetProgress(1);

        }

        /// <summary>
        /// Builds a configuration from the current scene state. An empty swap list leaves
        /// SwappedComponents null so the XML writer emits no element for it. Materials are recorded
        /// after the swaps are attached, because the material step looks up swapped instances by
        /// LoadedAsInstanceID.
        /// </summary>
        SwapComponentConfiguration GetCurrentConfiguration(string configurationName)
        {
            SwapComponentConfiguration newConfiguration = new SwapComponentConfiguration();
            newConfiguration.ConfigurationName = configurationName;
            List<SwappedComponentInstance> modelConfigurations = _swapComponentManager.GetCurrentModelConfiguration();
            if (modelConfigurations.Count == 0)
                newConfiguration.SwappedComponents = null;
            else
                newConfiguration.SwappedComponents = new SwappedComponents() { SwappedComponentsInstances = modelConfigurations };


            RecordCurrentMaterialConfiguration(newConfiguration);

            return newConfiguration;
        }

        /// <summary>
        /// Works in two passes over the material manager's changed renderers, keyed by instance ID.
        /// The first pass keeps only entries for models that are really shown; the second splits
        /// the kept entries into per-swapped-component and scene-wide material lists.
        /// </summary>
        void RecordCurrentMaterialConfiguration(SwapComponentConfiguration newConfiguration)
        {
            Dictionary<int, Dictionary<Renderer, string>> unduplicatedRenderers = new Dictionary<int, Dictionary<Renderer, string>>();
            Dictionary<int, Dictionary<Renderer, string>> changedRenderers = _swapMaterialManager.GetChangedRenderersDictionary();
            bool foundOriginal = false;
            foreach (var entry in changedRenderers)
            {
                // Keeps an entry when the component has no swap reference, when its original model
                // is not currently swapped out, or, when it has no original model reference, when
                // its alternative model is visible. Renderers of a hidden model are dropped so
                // they are not saved twice.
                foundOriginal = false;
                var currentComponent = _compManager.GetComponentForInstance(entry.Key);
                if (currentComponent.IsSwapComponentReferencePresent)
                {
                    if (currentComponent.OriginalComponentModel != null)
                    {
                        if (!currentComponent.OriginalComponentModel.IsCurrentlySwapped)
                            foundOriginal = true;
                    }
                    else if (currentComponent.AlternativeComponentModel.IsCurrentlyVisible)
                        foundOriginal = true;
                }
                else
                    foundOriginal = true;

                if (foundOriginal)
                    unduplicatedRenderers.Add(entry.Key, entry.Value);
            }


            foreach (var entry in unduplicatedRenderers)
            {
                // Negative keys are matched against LoadedAsInstanceID of the swapped instances
                // collected earlier; each match gets its own material list, replacing any it had.
                if (entry.Key < 0)
                {
                    // Find the component in the swapped components - by LoadedAsID
                    for (int i = 0; i < newConfiguration.SwappedComponents.SwappedComponentsInstances.Count; i++)
                    {
                        if (newConfiguration.SwappedComponents.SwappedComponentsInstances[i].LoadedAsInstanceID == entry.Key)
                        {
                            newConfiguration.SwappedComponents.SwappedComponentsInstances[i].SwappedMaterialConfiguration = GetComponentSwappedMaterialConfiguration(entry.Value, true);
                        }
                    }
                }
                else
                    newConfiguration.SwappedMaterialConfiguration = GetComponentSwappedMaterialConfiguration(entry.Value, false, newConfiguration.SwappedMaterialConfiguration);
            }

        }

        /// <summary>
        /// Turns a renderer-to-part-name map into SwappedMaterial entries appended to the given or
        /// a new configuration. Part names ending in "_reversed" are skipped. Each distinct shared
        /// material is converted to a string once per call and reused through materialStrings. For
        /// swapped components the name is cut at the first colon with the colon kept, so
        /// "Door:Panel" becomes ":Panel".
        /// </summary>
        SwapMaterialConfiguration GetComponentSwappedMaterialConfiguration(Dictionary<Renderer, string> alteredRenderers, bool swappedComponent = false, SwapMaterialConfiguration swapMaterialConfiguration = null)
        {
            List<SwappedMaterial> swappedMaterials = new List<SwappedMaterial>();
            if (swapMaterialConfiguration == null)
                swapMaterialConfiguration = new SwapMaterialConfiguration();

            Dictionary<Material, string> materialStrings = new Dictionary<Material, string>();

            foreach (var entry in alteredRenderers)
            {
                if (!entry.Value.EndsWith("_reversed"))
                {
                    // Get a material string
                    SwappedMaterial sm = new SwappedMaterial();
                    Material newMaterial = entry.Key.sharedMaterial;
                    string materialString = "";

                    if (materialStrings.ContainsKey(newMaterial))
                        materialString = materialStrings[newMaterial];
                    else
                    {
                        materialString = _swapMaterialManager.CreateStringFromMaterial(newMaterial);
                        materialStrings.Add(newMaterial, materialString);
                    }

                    string partname = entry.Value;
                    if (swappedComponent)
                        partname = partname.Substring(partname.IndexOf(':'));

                    sm.PartName = partname;
                    sm.MaterialString = materialString;
                    swappedMaterials.Add(sm);

                }
            }

            // A passed-in configuration may not have a list yet; new entries are appended, never
            // merged by part name.
            if (swapMaterialConfiguration.SwappedMaterials == null)
                swapMaterialConfiguration.SwappedMaterials = new List<SwappedMaterial>();

            swapMaterialConfiguration.SwappedMaterials.AddRange(swappedMaterials);
            return swapMaterialConfiguration;
        }

        /// <summary>
        /// Runs on the worker thread. Any exception thrown here, including one from the blocking
        /// upload, reaches SaveCompleted as e.Error instead of crashing the game; the uploaded
        /// experience name becomes e.Result.
        /// </summary>
        void ConfigurationBackgroundSave(object sender, DoWorkEventArgs e)
        {
            SwapComponentConfiguration swapConfig = (SwapComponentConfiguration)e.Argument;
            // Serialization and zipping happen here on the worker thread, not on the main thread.
            byte[] fileBytes = SaveConfigurationToZipBytes(swapConfig);


            // A byte array of 10 bytes or fewer is treated as a failed build and reported as an
            // error.
            if (fileBytes != null && fileBytes.Length > 10)
            {
                // Blocks the worker thread until the async upload finishes; a faulted task throws
                // from Result and ends the worker with that error.
                SaveExperienceResponse response = System.Threading.Tasks.Task.Run(async () => await WebClientManager.Instance.ExportConfigurationExperienceAsync(XR.CADLoad.AssemblyManager.Instance.Id, fileBytes)).Result;
                // A non-empty upload error text ends the worker with that error instead of a result.
                if (!string.IsNullOrEmpty(response.error))
                    throw new Exception(response.error);
                else
                    e.Result = response.experienceName;
            }
            else
                throw new Exception("Error: Failed to create configuration data.");
        }

        // Converts a configuration XML to a zip file that can be uploaded to the server
        byte[] SaveConfigurationToZipBytes(SwapComponentConfiguration swapComponentConfiguration)
        {
            byte[] bytes = null;

            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops the serializer adding xsi and
            // xsd namespace declarations to the root element.
            ns.Add("", "");

            using (MemoryStream ms = new MemoryStream())
            {
                XmlWriterSettings settings = new XmlWriterSettings { Encoding = Encoding.UTF8, Indent = true };
                // The writer is disposed before the stream is read so all XML is flushed into ms.
                using (XmlWriter writer = XmlWriter.Create(ms, settings))
                {
                    var serializer = new XmlSerializer(typeof(SwapComponentConfiguration));
                    serializer.Serialize(writer, swapComponentConfiguration, ns);
                }
                // Rewinds so the zip entry reads the XML from its start rather than from the end
                // of the written data.
                ms.Position = 0;

                using (MemoryStream msZip = new MemoryStream())
                {
                    using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
                    {
                        // The entry reads from ms when the archive is saved, so ms must stay open
                        // until Save returns, as this nesting ensures.
                        zip.AddEntry("configuration.xml", ms).ModifiedTime = DateTime.Now;
                        zip.Save(msZip);
                    }
                    bytes = msZip.ToArray();
                }
            }

            return bytes;
        }

        /// <summary>
        /// action to take when the background save is complete, adds the saved configuration
        /// to the panel, networks it out to all clients and refreshes the current base CAD file
        /// </summary>
        void SaveCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A worker error, or a null or empty Result, shows the error panel.
            if (e.Error != null || string.IsNullOrEmpty((string)e.Result))
            {
                _errorPanelVM.ShowError("Save Configuration", "Failed to save configuration");
            }
            else
            {
                // The locally built configuration is added to the panel; the stored copy is not
                // read back from the server.
                _swapComponentConfigurationPanel.AddConfigurations(new List<SwapComponentConfiguration>() { _currentConfigurationToSave });

                // Network out the latest set of swapcomponentconfigurations to all clients
                NetworkSwapConfigurationXMLString(_currentConfigurationToSave);

                // Cleared only on success; after a failure the last attempted configuration stays
                // held until the next save replaces it.
                _currentConfigurationToSave = null;

                // Reactively request a new CAD file with the new SwapConfiguration Experience added
                CADFile workingFile = InteractionMenuManager.Instance.SelectModelViewModel.UpdateIndividualCADFile(ApplicationManager.Instance.CurrentBaseCADFile.Id);
                if (workingFile != null)
                {
                    ApplicationManager.Instance.SetCurrentBaseCADFile(workingFile);
                }

                Debug.Log("Updated Base CADFile");
            }
        }

        /// <summary>
        /// Builds the configuration on the main thread, then hands it to a BackgroundWorker and
        /// waits frame by frame until it is no longer busy. saveAsNew changes only the progress
        /// text.
        /// </summary>
        IEnumerator MonitorBackgroundSave(string configurationName, RunWorkerCompletedEventHandler saveCompleteHandler = null, bool saveAsNew = false)
        {
            string savingTextAmend = "Saving Current Configuration";
            if (saveAsNew)
                savingTextAmend = "Saving As New Configuration...";

            _progressPanelVM.ShowProgress(savingTextAmend);
            _progressPanelVM.SetProgress(0);

            _currentConfigurationToSave = GetCurrentConfiguration(configurationName);
            // The save is abandoned only when there are no swapped instances and no scene-wide
            // material configuration; either one alone is enough to upload.
            if (_currentConfigurationToSave.SwappedComponents == null || _currentConfigurationToSave.SwappedComponents.SwappedComponentsInstances.Count == 0)
            {
                if (_currentConfigurationToSave.SwappedMaterialConfiguration == null)
                {
                    Debug.LogError("No configuration currently created that could be saved");
                    _progressPanelVM.SetProgress(1);
                    yield break;
                }
            }

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(ConfigurationBackgroundSave);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(SaveCompleted);
            worker.RunWorkerAsync(_currentConfigurationToSave);

            // The progress panel is set to complete once the worker stops, whether the upload
            // succeeded or failed.
            yield return new WaitWhile(() => worker.IsBusy);
            _progressPanelVM.SetProgress(1);

        }

        #region ExperienceManagement

        /// <summary>
        /// Replaces the loader, so configurations collected by an earlier load are not reused. The
        /// background load fills _swapComponentConfigurationLoader.SwapComponentConfigurations,
        /// which Update hands to the panel once _loader reports completion.
        /// </summary>
        void ManageSwapConfigurationExperiences(Guid modelId, List<Experience> swapConfigurationExperiences, DateTime dateTime)
        {
            _swapComponentConfigurationLoader = new LoadSwapComponentConfigurationFile();
            _loader = new ExperienceFileLoaded(_swapComponentConfigurationLoader, modelId, swapConfigurationExperiences, dateTime, false);
            _loader.LoadInBackground();
        }

        void NetworkSwapConfigurationXMLString(SwapComponentConfiguration swapComponentConfiguration)
        {
            if (_swapComponentConfigurationLoader == null)
                _swapComponentConfigurationLoader = new LoadSwapComponentConfigurationFile();

            // The configuration is turned into its XML string, which
            // ProcessNetworkedConfigurationXML turns back into a configuration when another client
            // receives it.
            _swapComponentManager.NetworkSwapComponentConfigurationSave(_swapComponentConfigurationLoader.GetXMLStringFromDefinition(swapComponentConfiguration));
        }



        #endregion

        /// <summary>
        /// Registers this manager with the panel and takes the material and file cache managers,
        /// which the load and save paths use.
        /// </summary>
        private void Awake()
        {
            _swapComponentConfigurationPanel.SetSwapConfigurationManager(this);
            _swapMaterialManager = SwapMaterialManager.Instance;
            _fileCacheManager = Managers.Get<FileCacheManager>();
        }

        /// <summary>
        /// Polls the pending experience load once per frame. The finally block clears _loader on
        /// every path, including the cancelled and error returns, so each completed load is handled
        /// once and adds nothing unless it succeeded.
        /// </summary>
        private void Update()
        {
            if (_loader != null && _loader.IsComplete)
            {
                try
                {
                    if (_loader.WasCancelled)
                        return;

                    // An error was loading
                    if (_loader.IsError)
                        return;

                    AddConfigurations(_swapComponentConfigurationLoader.SwapComponentConfigurations);
                }
                finally
                {
                    _loader = null;
                }
            }
        }
    }
}
