/*
 * Title bar for one panel: it shows the panel's name and icon, hides the close button for panels
 * that can't be closed, and hides the auto-position button unless the panel is free-positioned. It
 * forwards close, minimise, auto-position and drag events to the linked panel. The panel may be
 * set in the Inspector or passed through LinkPanelBehaviour, which also triggers the one-time
 * appearance refresh.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.Panels
{
    public class PanelTitleBar : MonoBehaviour
    {
        [SerializeField] private BasePanelBehaviour _linkedPanelBehaviour = null;
        [SerializeField] private TextMeshProUGUI _titleText = null;
        [SerializeField] private Image _iconImage = null;
        [SerializeField] private Button _closeButton = null;
        [SerializeField] private Button _minimiseButton = null;
        [SerializeField] private Button _autoPositionButton = null;
        [SerializeField] private Draggable _draggable = null;

        private bool _hasInitialised;


        private void Initialise()
        {
            if (!_hasInitialised)
            {
                if (_linkedPanelBehaviour == null)
                {
                    Debug.LogError("Attempted to initialise PanelTitleBar with no linked panel behaviour");
                    // Returning before the flag is set leaves the bar uninitialised, so a later
                    // LinkPanelBehaviour call with a real panel can still succeed.
                    return;
                }
                
                UpdateAppearance();

                _hasInitialised = true;
            }
        }

        public void LinkPanelBehaviour(BasePanelBehaviour panelBehaviour)
        {
            _linkedPanelBehaviour = panelBehaviour;
            // Once the bar is initialised, relinking changes the target panel but does not redraw
            // it; call UpdateAppearance afterwards to show the new panel's name and icon.
            Initialise();
        }

        public void UpdateAppearance()
        {
            _titleText.text = _linkedPanelBehaviour.DisplayName;
            _iconImage.sprite = _linkedPanelBehaviour.DisplayIcon;
            _closeButton.gameObject.SetActive(_linkedPanelBehaviour.CanBeClosed);
            _autoPositionButton.gameObject.SetActive(_linkedPanelBehaviour.PositioningMode == PanelPositioningMode.FreePositioned);
        }

        /// <summary>
        /// Each handler ignores the event when no panel is linked, so button or drag events before
        /// linking do nothing.
        /// </summary>
        public void OnCloseButtonPressed()
        {
            if(_linkedPanelBehaviour != null)
                _linkedPanelBehaviour.ClosePanel();
        }
        
        public void OnMinimiseButtonPressed()
        {
            if(_linkedPanelBehaviour != null)
                _linkedPanelBehaviour.MinimisePanel();
        }
        public void OnAutoPositionButtonPressed()
        {
            if(_linkedPanelBehaviour != null)
                _linkedPanelBehaviour.SetPanelIsAutoArranged();
        }
        
        public void OnPanelDragStarted()
        {
            if(_linkedPanelBehaviour != null)
                _linkedPanelBehaviour.PanelDragStarted();
        }

        public void OnPanelDragEnded()
        {
            if(_linkedPanelBehaviour != null)
                _linkedPanelBehaviour.PanelDragEnded();
        }

        public void SetAutoPositionButtonActive(bool active)
        {
            _autoPositionButton.gameObject.SetActive(active);
        }
    }
}
