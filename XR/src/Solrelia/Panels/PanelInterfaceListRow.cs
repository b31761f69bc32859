/*
 * One row in the panel list UI: it shows a panel's name, icon and show/hide state, shows an
 * auto-position button only for free-positioned panels, and sends button presses back to that
 * panel. The owning interface must call LinkPanelsManagerInterface before SetLinkedPanel, because
 * SetLinkedPanel reads the interface's icons. UnlinkPanel hides the row so it can be reused for
 * another panel.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.Panels
{
public class PanelInterfaceListRow : MonoBehaviour
{
   [SerializeField] private TextMeshProUGUI _panelNameText = null;
   [SerializeField] private Image _panelIconImage = null;
   [SerializeField] private Image _showHideStateButtonImage = null;
   [SerializeField] private GameObject _autoPositionButtonContainer = null;
   [SerializeField] private Sprite _defaultPanelIconSprite = null;
   [SerializeField] private CanvasGroup _canvasGroup = null;
   
   private PanelsManagerInterface _panelsManagerInterface;
   private BasePanelBehaviour _linkedPanel;
   
   public void LinkPanelsManagerInterface(PanelsManagerInterface panelsManagerInterface)
   {
      _panelsManagerInterface = panelsManagerInterface;
   }

   public void SetLinkedPanel(BasePanelBehaviour panelToLink)
   {
      _linkedPanel = panelToLink;
      _panelNameText.text = _linkedPanel.DisplayName;
      _panelIconImage.sprite = _linkedPanel.DisplayIcon;
      _showHideStateButtonImage.sprite = _linkedPanel.IsShowing ? _panelsManagerInterface.PanelHiddenIcon : _panelsManagerInterface.PanelShowingIcon;
      _autoPositionButtonContainer.SetActive(_linkedPanel.PositioningMode == PanelPositioningMode.FreePositioned);
      
      // The row is activated first and then the block state is applied, so a temporarily blocked
      // panel ends with its row hidden and an unblocked one stays visible.
      this.gameObject.SetActive(true);
      UpdateTemporaryBlockState();
   }

   public void UnlinkPanel()
   {
      _linkedPanel = null;
      _panelNameText.text = "No Panel Linked";
      _panelIconImage.sprite = _defaultPanelIconSprite;
      this.gameObject.SetActive(false);
   }

   private void UpdateTemporaryBlockState()
   {
      this.gameObject.SetActive(!_linkedPanel.IsTempBlocked);
   }
   
   public void OnRowButtonPressed()
   {
      // Presses on an unavailable panel are ignored; otherwise the panel's showing state is
      // flipped.
      if(_linkedPanel.IsAvailable)
         _linkedPanel.SetPanelIsShowing(!_linkedPanel.IsShowing);
   }

   public void OnAutoPositionButtonPressed()
   {
      _linkedPanel.SetPanelIsAutoArranged();
   }
}
}
