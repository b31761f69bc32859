/*
 * Loads the PMI definitions of one model instance in the background and shows them in the linked
 * PMI view model once loading ends. The manager first calls Initialise, which registers this
 * object with the interface panel and fetches the preview row. It then calls LoadPMIExperiences,
 * which starts an ExperienceFileLoaded over a LoadPMIFile and a coroutine that polls it each
 * frame. The coroutine reports progress on the preview row, then shows either the load error or
 * the zip names and the definitions parsed by LoadPMIFile. DestroyExperience removes the PMI from
 * the view model, unregisters from the panel and destroys the object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
using XR.External;
using XR.General;

namespace SELVOTIA
{
    /// <summary>
    /// Connects one model instance to its PMI view model and preview row: loads the instance's PMI
    /// experiences (each a zip holding "pmi.xml") in the background, then shows their definitions.
    /// </summary>
    public class PMIExperienceManager : MonoBehaviour
    {
        [SerializeField]
        private PMIViewModel _pmiViewModel = null;

        private PMIManager _pmiManager;
        private PMIPreviewRow _linkedPreviewRow;
        private LoadPMIFile _pmiLoader;
        private Transform _modelRoot;
        private CADFile _cadFile;
        /// <summary>
        /// Stays -1 until LoadPMIExperiences sets it; ShowPMIView receives it as the instance the
        /// PMI belongs to.
        /// </summary>
        private int _instanceId = -1;

        public PMIViewModel PMIVM => _pmiViewModel;

        /// <summary>
        /// _cadFile is set only by LoadPMIExperiences, so reading this earlier throws a
        /// NullReferenceException.
        /// </summary>
        public string ModelDisplayName => _cadFile.Name;

        /// <summary>
        /// Must run before loading: registers with the manager's interface panel, whose preview row
        /// shows the load's progress and errors.
        /// </summary>
        public void Initialise(PMIManager pmiManager)
        {
            _pmiViewModel.SetLinkedPMIExperience(this);
            _pmiManager = pmiManager;
            _pmiManager.InterfacePanel.AddPMIExperienceManager(this);
            _linkedPreviewRow = _pmiManager.InterfacePanel.GetPreviewRowForPMITallafen(this);
        }

        public void LoadPMIExperiences(int instanceId, Transform modelTransform, CADFile modelFile, List<Experience> experiences)
        {
            _cadFile = modelFile;
            _instanceId = instanceId;
            _modelRoot = modelTransform;
            // _linkedPreviewRow comes from Initialise, so this line throws if Initialise has not
            // run.
            _linkedPreviewRow.SetPreviewRowDetails();
            _pmiLoader = new LoadPMIFile();
            // The loader fills _pmiLoader, and MonitorLoad later reads the parsed definitions from
            // that same field.
            var loader = new ExperienceFileLoaded(_pmiLoader, modelFile.Id, experiences, modelFile.ModifiedDate, false);
            loader.LoadInBackground();
            StartCoroutine(MonitorLoad(loader));
        }

        public void DestroyExperience()
        {
            _pmiViewModel.RemovePMI();
            _pmiManager.InterfacePanel.RemovePMIExperienceManager(this);
            Destroy(gameObject);
        }

        private IEnumerator MonitorLoad(ExperienceFileLoaded loader)
        {
            _linkedPreviewRow.ProgressPanelVM.ShowProgress("Processing PMI...");

            // The loop yields before each progress update, so the bar moves once per frame until
            // the loader reports completion.
            while (!loader.IsComplete)
            {
                yield return null;
                _linkedPreviewRow.ProgressPanelVM.SetProgress(loader.Progress);
            }

            try
            {
                // A cancelled load shows neither an error nor PMI, but the finally block still
                // completes the progress bar.
                if (!loader.WasCancelled)
                {
                    if (loader.IsError)
                    {
                        _linkedPreviewRow.ErrorPanelVM.ShowError("PMI Load Error", loader.Error);
                        // yield break inside the try still runs the finally block, so an error
                        // also leaves the progress at 1.
                        yield break;
                    }
                    _pmiViewModel.ShowPMIView(_instanceId, loader.ZipFileNames, _pmiLoader.PMIDefinitions, _modelRoot);
                }
            }
            finally
            {
                _linkedPreviewRow.ProgressPanelVM.SetProgress(1);
            }
        }

        /// <summary>
        /// Reads "pmi.xml" from each experience zip. DTDs are ignored and external resolution is off.
        /// </summary>
        private class LoadPMIFile : IExperienceFileLoader
        {
            private const string PMI_FILE_NAME = "pmi.xml";

            public List<PMIDefinition> PMIDefinitions { get; private set; }

            public bool LoadFromZip(string zipFile, out string error)
            {
                // A single zip goes through the same path as a list of one.
                return LoadFromZips(new List<string> { zipFile }, out error);
            }

            public bool LoadFromZips(List<string> zipFiles, out string error)
            {
                error = string.Empty;
                // Each call replaces the list, so definitions from an earlier load are never mixed
                // in.
                PMIDefinitions = new List<PMIDefinition>();

                try
                {
                    // One serializer is built and reused for every zip in the list.
                    var serializer = new XmlSerializer(typeof(PMIDefinition));
                    var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                    for (int i = 0; i < zipFiles.Count; i++)
                    {
                        using (var stream = ZipUtilities.GetZipFile(zipFiles[i], PMI_FILE_NAME))
                        using (var reader = XmlReader.Create(stream, readerSettings))
                        {
                            // Each zip adds exactly one definition, in list order, so definition i
                            // comes from zipFiles[i].
                            PMIDefinitions.Add((PMIDefinition)serializer.Deserialize(reader));
                        }
                    }
                }
                catch (Exception e)
                {
                    error = "Failed to process the PMI data:\n" + e.Message;
                    // A failure in any zip throws away the definitions already read from earlier
                    // zips, so the result is all or nothing.
                    PMIDefinitions = null;
                }

                // An empty zip list gives an empty list, so the method returns false while error
                // is still empty.
                return PMIDefinitions != null && PMIDefinitions.Count > 0;
            }
        }
    }
}
