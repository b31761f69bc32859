/*
 * Adapts the interaction menu to the loaded experience when the scene starts. For a "DesignReview"
 * experience it relabels the layout quick selectable, rewrites the tooltip and label texts of the
 * configured selectables, and switches manipulation to root mode. It then starts a coroutine that
 * later turns the manipulation box toggle on. For any other non-null experience it labels the row
 * "Factory Layout", uses component manipulation and destroys the hover behaviour. With no
 * experience data nothing changes.
 */
using System.Collections;
using Solrelia.InteractionMenu;
using Solrelia.ModelManipulation;
using UnityEngine;

public class InteractionMenuDesignReviewManager : MonoBehaviour
{
    [SerializeField] private QuickSelectableHandler _menuRowLayoutManageQuickSelectable = null;
    /// <summary>
    /// Each entry pairs a selectable with the replacement texts applied only in design review;
    /// entries whose selectable is unassigned are skipped.
    /// </summary>
    [SerializeField] private UIReplacementStruct[] _replacementStructs = null;

    [SerializeField] private InteractionMenuToggle _manipulationBoxToggle = null;
    [SerializeField] private ShowOnHoverBehaviour _manipulationBoxHoverBehaviour = null;
    [System.Serializable]
    private class UIReplacementStruct
    {
        public InteractionMenuSelectable InteractionMenuSelectable = null;
        public string TooltipName = string.Empty;
        public string TooltipDescription = string.Empty;
        public string SelectableName = string.Empty;
    }

    private IEnumerator InitializeDesignReview()
    {
        // The toggle is switched on only after the layout has loaded plus half a second. It is
        // also switched on only when there is no network client or this client is the presenter,
        // so other clients keep it off.
        yield return new WaitUntil(() => Tallafen.ProductionLayout.ProductionLayoutManager.Instance.HasLayoutLoaded);
        yield return new WaitForSeconds(0.5f);

        if (BaseNetworkClientMain.Instance == null || (BaseNetworkClientMain.Instance != null &&
                                                       BaseNetworkClientMain.Instance.IsPresenter))
        {
            _manipulationBoxToggle.LinkedToggle.isOn = true;
        }
    }

    void Start()
    {
        if (XR.External.ExperienceData.Experience != null &&
            (XR.External.ExperienceData.Experience.Type == "DesignReview"))
        {
            _menuRowLayoutManageQuickSelectable.SetDefaultName("Design Review");

            foreach (UIReplacementStruct replacementStruct in _replacementStructs)
            {
                if (replacementStruct.InteractionMenuSelectable != null)
                {
                    replacementStruct.InteractionMenuSelectable.SetTextElements(replacementStruct.TooltipName,
                        replacementStruct.TooltipDescription, replacementStruct.SelectableName);
                }
            }

            ManipulationManager.Instance.ChangeManipulationBoxMode(ManipulationManager.ManipulationBoxMode.RootManipulation,false);
            StartCoroutine(InitializeDesignReview());
        }
        else if (XR.External.ExperienceData.Experience != null)
        {
            _menuRowLayoutManageQuickSelectable.SetDefaultName("Factory Layout");
            ManipulationManager.Instance.ChangeManipulationBoxMode(ManipulationManager.ManipulationBoxMode.ComponentManipulation,false);
            Destroy(_manipulationBoxHoverBehaviour);
        }
    }
}
