/*
 * Builds hover text for model listing entries (folders, CAD files, guides and panoramic files) and
 * shows it through the shared desktop tooltip manager while the button is interactable. SetFile
 * runs the base binding first, then fills _tipText by selectable type. In scenery view mode it can
 * also mark a CAD file as already loaded by showing the blocking panel. Pointer enter shows the
 * tip, while pointer exit and selection hide it. Start falls back to the singleton tooltip manager
 * when none is assigned.
 */
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using UnityEngine.EventSystems;
using XR.Utility;
using System;

namespace XR.ModelSelect
{
    [RequireComponent(typeof(Image), typeof(Button))]
    public class ModelButtonViewModel : BaseModelButtonViewModel, IPointerEnterHandler, IPointerExitHandler
    {
        private TooltipManagerDesktop _tooltipManager;

        private string _tipText;

        RectTransform _thisRect;

        public override void SetFile(ModelListingSelectable modelListingSelectable, bool isLibrary = false, bool isGuide = false)
        {
            base.SetFile(modelListingSelectable, isLibrary, isGuide);

            // Selectable types not listed below leave the previous tip text unchanged.
            switch (modelListingSelectable.SelectableType)
            {
                case EModelListingSelectableType.ProjectFolder:
                    ProjectFolder folder = modelListingSelectable as ProjectFolder;
                    string tip = "";
                    // Subfolders are listed only when there is at least one. For example, 1
                    // subfolder and 4 items gives "1 Folder, 4 Items", and 0 subfolders and 1 item
                    // gives "1 Item".
                    if (folder.FoldersCount != 0)
                    {
                        tip += folder.FoldersCount.ToString();
                        tip += folder.FoldersCount == 1 ? " Folder, " : " Folders, ";
                    }
                    tip += folder.SelectableCount.ToString();
                    tip += folder.SelectableCount == 1 ? " Item" : " Items";

                    _tipText = tip;
                    break;
                case EModelListingSelectableType.CADFile:
                    CADFile cadFile = modelListingSelectable as CADFile;
                    // Posed models show only their name. Other CAD files also show their size in
                    // brackets.
                    if (cadFile.IsPosedModel)
                    {
                        _tipText = cadFile.Name;
                    }
                    else
                    {
                        // When Id is Guid.Empty, the size is shown in its plain ToString form;
                        // otherwise it is formatted with the ToSizeString helper. Guides and
                        // panoramic files below follow the same rule.
                        _tipText =
                            $"{cadFile.Name} ({(cadFile.Id == Guid.Empty ? cadFile.FileSize.ToString() : cadFile.FileSize.ToSizeString())})";
                    }

                    // The scenery check runs only in scenery view mode and only when the component
                    // manager singleton exists. In any other case the blocking panel keeps its
                    // current state.
                    if (_linkedSelectModelVM.CurrentDataViewMode == EDataViewMode.Scenery &&
                        Tallafen.ProductionLayout.BaseComponentManager.Instance != null)
                    {
                        // Only CAD files whose Outputs is null or empty are checked. The panel is
                        // shown when that id is already loaded as scenery and hidden otherwise, so
                        // a rebound button does not keep a stale block.
                        if (cadFile.Outputs == null || cadFile.Outputs.Length == 0)
                        {
                            //Check whether it's already loaded
                            bool alreadyLoaded =
                                Tallafen.ProductionLayout.BaseComponentManager.Instance
                                    .IsSceneryAlreadyLoaded(cadFile.Id);

                            _blockingPanel.SetPanelActiveState(alreadyLoaded, "Loaded as Scenery");
                        }
                    }
                    break;
                case EModelListingSelectableType.Guide:
                    Guide guide = modelListingSelectable as Guide;
                    _tipText =
                        $"{guide.Name} ({(guide.Id == Guid.Empty ? guide.FileSize.ToString() : guide.FileSize.ToSizeString())})";
                    break;
                case EModelListingSelectableType.Panoramic:
                    PanoramicFile panoFile = modelListingSelectable as PanoramicFile;
                    _tipText =
                        $"{panoFile.Name} ({(panoFile.Id == Guid.Empty ? panoFile.FileSize.ToString() : panoFile.FileSize.ToSizeString())})";
                    break;
            }
        }

        public override void OnSelect()
        {
            // Hiding before the base selection keeps the hover tip from staying on screen after
            // the click.
            _tooltipManager.HideTooltip();

            base.OnSelect();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_button.interactable)
            {
                _tooltipManager.SetNewTooltip(_tipText);
            }          
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (_button.interactable)
            {
                _tooltipManager.HideTooltip();
            }
        }

        #region Unity Functions
        private void Start()
        {
            // An assigned manager is kept, and the shared instance is only a fallback.
            if (_tooltipManager == null)
            {
                _tooltipManager = TooltipManagerDesktop.Instance;
            }

            _thisRect = GetComponent<RectTransform>();
        }
        #endregion
    }
}
