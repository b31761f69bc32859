/*
 * Saves the loaded layout or design review back to the server. SetLoadedExperienceProperties
 * records the experience type and the loader that produced the layout. A later
 * SaveCurrentExperience or SaveAsNewExperience runs MonitorBackgroundSaveAsync, which shows
 * progress, gathers the updated layout from BaseComponentManager and awaits
 * LayoutBackgroundSaveAsync. That method rewrites the loaded Layout in place, zips it with path
 * analysis definitions and tool lines, and exports it either over the current experience or as a
 * new one, handing the response to the caller's handler. The save-as-new flag and the name
 * override pass between the two methods through fields.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Tallafen.ProductionLayout;
using MeshLineRenderer;
using Solrelia.PathAnalysis;
using UnityEngine;

namespace XR.External
{
    public class BaseSaveExperienceManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; it is typed as the derived SaveExperienceManager,
        /// so the component must be of that type for the Awake cast to succeed.
        /// </summary>
        public static SaveExperienceManager Instance;
        
        /// <summary>
        /// Name used for a save-as-new; ignored when overwriting, where ExperienceData supplies the
        /// name.
        /// </summary>
        private string _saveNameOverride = string.Empty;
            
        private IExperienceFileLoader _currentExperienceFileLoader;
        private XRServer.ExperienceType _currentExperienceType;
        /// <summary>
        /// Copied from the current save request so LayoutBackgroundSaveAsync can choose between
        /// overwriting and saving new without extra parameters.
        /// </summary>
        private bool _saveAsNew;
        
        public XRServer.ExperienceType CurrentExperienceType => _currentExperienceType;

        /// <summary>
        /// Other experience types are still stored after the logged error. Saving them later
        /// matches no switch case, so nothing is exported and only onComplete runs.
        /// </summary>
        public void SetLoadedExperienceProperties(XRServer.ExperienceType experienceType, IExperienceFileLoader experienceFileLoader)
        {
            if (experienceType != XRServer.ExperienceType.FactoryLayout &&
                experienceType != XRServer.ExperienceType.Layout &&
                experienceType != XRServer.ExperienceType.DesignReview) {
                Debug.LogError("Unsupported Experience Type - no save functionality available");
            }

            _currentExperienceType = experienceType;
            _currentExperienceFileLoader = experienceFileLoader;
        }

        /// <summary>
        /// Both entry points forward straight to MonitorBackgroundSaveAsync; the saveAsNew argument
        /// decides overwrite versus new, not which method is called.
        /// </summary>
        public void SaveCurrentExperience(Action onComplete, bool saveAsNew = false, string saveNameOverride = "", Action<SaveExperienceResponse> saveCompleteHandler = null, bool showUI = true)
        {
            MonitorBackgroundSaveAsync(onComplete, saveAsNew, saveNameOverride, saveCompleteHandler, showUI);
        }

        public void SaveAsNewExperience(Action onComplete, bool saveAsNew = false, string saveNameOverride = "", Action<SaveExperienceResponse> saveCompleteHandler = null, bool showUI = true)
        {
            MonitorBackgroundSaveAsync(onComplete, saveAsNew, saveNameOverride, saveCompleteHandler, showUI);
        }

        /// <summary>
        /// Being async void, this cannot be awaited by callers; completion is signalled only
        /// through onComplete, which runs after saveCompleteHandler has received the export
        /// response.
        /// </summary>
        private async void MonitorBackgroundSaveAsync(Action onComplete, bool saveAsNew = false, string saveNameOverride = "", Action<SaveExperienceResponse> saveCompleteHandler = null, bool showUI = true)
        {
            _saveAsNew = saveAsNew;
            _saveNameOverride = saveNameOverride;
            string saveAsNewBannerText = "";
            string saveBannerText = "";

            switch (_currentExperienceType)
            {
                case XRServer.ExperienceType.FactoryLayout:
                case XRServer.ExperienceType.Layout:
                    saveAsNewBannerText = "Saving As New Layout...";
                    saveBannerText = "Saving Current Layout";
                    break;
                case XRServer.ExperienceType.DesignReview:
                    saveAsNewBannerText = "Saving As New Design Review...";
                    saveBannerText = "Saving Current Design Review";
                    break;
            }

            // For an unsupported type both texts stay empty, so the banner shows an empty string.
            var progressBannerText = saveAsNew ? saveAsNewBannerText : saveBannerText;

            if (showUI)
            {
                // Progress goes from 0 straight to 1 with no steps in between.
                ApplicationManager.Instance.ProgressIndicator.ShowProgress(progressBannerText);
                ApplicationManager.Instance.ProgressIndicator.SetProgress(0);
            }

            if (saveAsNew)
            {
                switch (_currentExperienceType)
                {
                    case XRServer.ExperienceType.FactoryLayout:
                    case XRServer.ExperienceType.Layout:
                    case XRServer.ExperienceType.DesignReview:
                        // Runs before GetUpdatedLayout, so the component status is already changed
                        // when the layout data is gathered.
                        BaseComponentManager.Instance.SetSaveAsNewComponentStatus();
                        break;
                }
            }

            switch (_currentExperienceType)
            {
                case XRServer.ExperienceType.FactoryLayout:
                case XRServer.ExperienceType.Layout:
                case XRServer.ExperienceType.DesignReview:
                    // The definitions are given global positions before GetUpdatedLayout collects
                    // the layout data.
                    PathAnalysisManager.Instance.EnsureDefinitionsContainGlobalPositions(BaseComponentManager.Instance.GetPathAnalysisDefinitions());
                    await LayoutBackgroundSaveAsync(BaseComponentManager.Instance.GetUpdatedLayout(), saveCompleteHandler);
                    
                    break;
            }

            if (showUI)
            {
                ApplicationManager.Instance.ProgressIndicator.SetProgress(1);
            }
            onComplete?.Invoke();
        }

        /// <summary>
        /// Expects updatedLayoutData[0] to be a list of disassembled scenery parts or null, and [1]
        /// to be the component array. The loader must be a LoadProductionLayoutFile, or the as-cast
        /// yields null and the next line throws. The loaded Layout object itself is changed and
        /// returned.
        /// </summary>
        protected virtual Layout UpdateLayout(object[] updatedLayoutData)
        {
            // Update the layout parts from  the layout used to render the layout
            Layout productionLayout = (_currentExperienceFileLoader as LoadProductionLayoutFile).ProductionLayout;
            productionLayout.SetLayoutSourceType(LayoutSourceType.XRClientSave);
            // Cleared first, so a null part list at index 0 leaves the layout with no disassembled
            // parts instead of the old ones.
            productionLayout.BaseDisassembledParts.Clear();
            if (updatedLayoutData[0] != null)
            {
                productionLayout.BaseDisassembledParts.AddRange((List<DisassembledSceneryStruct>)updatedLayoutData[0]);
            }
            productionLayout.Components = (LayoutComponent[])updatedLayoutData[1];
            return productionLayout;
        }
        
        private async Task LayoutBackgroundSaveAsync(object[] updatedLayoutData, Action<SaveExperienceResponse> saveCompleteHandler)
        {
            SaveExperienceResponse response = null;

            Layout factoryLayout = UpdateLayout(updatedLayoutData);
            var isDesignReview = _currentExperienceType == XRServer.ExperienceType.DesignReview;
            // Index 3 holds the path analysis definitions and index 4 the tool lines; both are
            // zipped alongside the layout.
            var pathAnalysisDefinitions = (List<PathAnalysisDefinition>)updatedLayoutData[3]; 
            var toolLines = (ToolLines)updatedLayoutData[4];
            var compressedFactoryLayout =
                new SaveLayout().SaveToZipBytes(factoryLayout, isDesignReview, pathAnalysisDefinitions, toolLines);

            // A null result, or one of 10 bytes or fewer, counts as a failed build: for a Layout
            // it becomes the error response "Error: Failed to create Layout data." and nothing is
            // uploaded.
            if (compressedFactoryLayout != null && compressedFactoryLayout.Length > 10)
            {
                string saveName = _saveNameOverride;
                // A fresh id and the override name are kept only for save-as-new; an overwrite
                // replaces both with the loaded experience's values.
                Guid id = Guid.NewGuid();

                if (!_saveAsNew)
                {
                    saveName = ExperienceData.Experience.Name;
                    id = ExperienceData.Experience.Id;
                }
                
                if (!_saveAsNew && String.IsNullOrEmpty(saveName)) {
                    Debug.LogError("Overwrite save requested, but no experience name has been acquired, so WebClientManager will incorrectly treat as Save As New");
                }

                // Both exports get the same arguments; the bool is the overwrite flag, true when
                // not saving as new.
                if (isDesignReview)
                {
                    response = await WebClientManager.Instance.ExportDesignReviewAsync(
                        ApplicationManager.Instance.CurrentBaseCADFile.Id, 
                        compressedFactoryLayout,!_saveAsNew,
                        saveName, id);
                }
                else
                {
                    response = await WebClientManager.Instance.ExportFactoryLayoutAsync(
                        ApplicationManager.Instance.CurrentBaseCADFile.Id, 
                        compressedFactoryLayout,!_saveAsNew, 
                        saveName, id);
                }
            }
            else
            {
                response = new SaveExperienceResponse();
                response.error = $"Error: Failed to create {_currentExperienceType} data.";
            }

            // Receives either the server response or the local error response built above.
            saveCompleteHandler?.Invoke(response);
        }
        
        private void Awake()
        {
            Instance = (SaveExperienceManager) this;
        }

        private void OnDestroy()
        {
            // The static reference is cleared only if it still points at this component, so a
            // newer instance's registration survives.
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
