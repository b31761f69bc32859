/*
 * Builds hover text for a project folder or experience entry when the button is bound, and shows
 * it through the shared desktop tooltip manager. SetFile fills _tipText. OnPointerEnter shows the
 * tip only while the button is interactable, and OnPointerExit hides it under the same condition.
 * Selecting the button also hides the tip before the base selection runs. Start falls back to the
 * singleton tooltip manager when none is assigned.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using XR.External;

namespace XR.ModelSelect
{
    public class ExperienceButtonViewModel : BaseExperienceButtonViewModel, IPointerExitHandler
    {
        private TooltipManagerDesktop _tooltipManager;

        private string _tipText;

        RectTransform _thisRect;

        public override void SetFile(ModelListingSelectable modelListingSelectable)
        {
            base.SetFile(modelListingSelectable);

            // Any other selectable type leaves the previous tip text unchanged.
            switch (modelListingSelectable.SelectableType)
            {
                case EModelListingSelectableType.ProjectFolder:
                    ProjectFolder folder = modelListingSelectable as ProjectFolder;
                    string tip = "";
                    // The folder part is left out when there are no subfolders, so 0 subfolders
                    // and 3 experiences gives "3 Experiences", while 2 and 1 gives "2 Folders, 1
                    // Experience". Only a count of exactly 1 takes the singular.
                    if (folder.FoldersCount != 0)
                    {
                        tip += folder.FoldersCount.ToString();
                        tip += folder.FoldersCount == 1 ? " Folder, " : " Folders, ";
                    }
                    tip += folder.SelectableCount.ToString();
                    tip += folder.SelectableCount == 1 ? " Experience" : " Experiences";
                    _tipText = tip;
                    break;
                case EModelListingSelectableType.Experience:
                    Experience ex = modelListingSelectable as Experience;
                    _tipText = $"{ex.Name} ({ex.AssociatedCADFile.Name})";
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

        public override void OnPointerEnter(PointerEventData eventData)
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
