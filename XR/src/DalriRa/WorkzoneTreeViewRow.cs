/*
 * Renders one workzone as a row in a flat, indented tree view and creates rows for its descendants
 * the same way. All rows are placed directly under one content transform in depth-first order,
 * with depth shown only by padding width, and each row keeps a list of its direct children. Expand
 * and collapse travel down through that list, as do visibility changes from a parent. Toggling a
 * row's own visibility goes through its node, then asks the panel to open or close the workzone.
 * Hovering turns on horizontal scrolling of the title.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DalriRa
{
    public class WorkzoneTreeViewRow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [Header("Indent Padding")]
        [SerializeField]
        private RectTransform _pad;
        [Header("Row Content Container")]
        [SerializeField]
        private RectTransform _rowContentContainer;
        [Header("Workzone Text")]
        [SerializeField]
        private HorizontalTextScroller _textScroller;
        [SerializeField]
        private TextMeshProUGUI _mainTitleText;
        [Header("Expand Icon")]
        [SerializeField]
        private Image _iconImage;
        [SerializeField]
        private Sprite _collapsedIcon;
        [SerializeField]
        private Sprite _expandedIcon;
        [Header("Scan Count")]
        [SerializeField]
        private TextMeshProUGUI _scanCountText;
        [Header("Workzone Visibility State")]
        [SerializeField]
        private Image _workzoneVisibilityImage;
        [SerializeField]
        private Sprite _onSprite;
        [SerializeField]
        private Sprite _mixedSprite;

        private CaldedorPanel _caldedorPanel;
        private WorkzoneNodeData _workzoneNode;
        /// <summary>
        /// Holds rows for direct children only; grandchildren are held by those child rows.
        /// </summary>
        private List<WorkzoneTreeViewRow> _childWorkzoneRows = new List<WorkzoneTreeViewRow>();
        private Transform _contentTransform;
        private WorkzoneTreeViewRow _workzoneUIRowPrefab;
        /// <summary>
        /// Every row starts collapsed, which is why non-root rows are created hidden.
        /// </summary>
        private bool _collapsed = true;

        public MixedToggleStateEnum WorkzoneVisibilityState => _workzoneNode.VisibilityState;

        /// <summary>
        /// Each child is instantiated before its own Initialise runs, so a row's descendants are
        /// appended right after it and the content order is depth-first.
        /// </summary>
        public void Initialise(WorkzoneNodeData workzone, int parentDepth, Transform contentTransform, WorkzoneTreeViewRow workzoneUIRowPrefab, CaldedorPanel caldedorPanel, bool rootElement = false)
        {
            _caldedorPanel = caldedorPanel;
            _workzoneNode = workzone;
            _workzoneNode.SetWorkzoneTreeViewRow(this);
            _mainTitleText.text = workzone.Name;
            _scanCountText.text = workzone.ChildScanNodesCount.ToString();
            // Forces the layout now so the container reflects the new title and count text
            // straight away.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_rowContentContainer);

            _contentTransform = contentTransform;
            _workzoneUIRowPrefab = workzoneUIRowPrefab;

            int depthOfThisRow = 0;
            // Each level adds 20 units of padding; a child of the root gets depth 1 and width 20,
            // and its children get depth 2 and width 40.
            int indent = 20; 
            if (rootElement)
            {
                // The root row has no padding and keeps depth 0.
                _pad.gameObject.SetActive(false);
                depthOfThisRow = 0;
            }
            else
            {
                depthOfThisRow = parentDepth + 1; 
                _pad.GetComponent<LayoutElement>().preferredWidth = depthOfThisRow * indent;

            }

            //check and render children
            if (workzone.ChildWorkzones.Count > 0)
            {
                CreateChildWorkzoneRows(workzone.ChildWorkzones, depthOfThisRow, _contentTransform, _workzoneUIRowPrefab, _caldedorPanel);
            }
            else
            {
                // Leaf rows hide the expand icon, as there is nothing to expand.
                _iconImage.gameObject.SetActive(false);
            }

            if (!rootElement)
            {
                // Non-root rows become visible only through ParentRowStateChanged when their
                // parent is expanded.
                gameObject.SetActive(false);
            }

        }

        public void CreateChildWorkzoneRows(List<WorkzoneNodeData> children, int parentDepth, Transform contentTransform, WorkzoneTreeViewRow workzoneUIRowPrefab, CaldedorPanel caldedorPanel)
        {
            foreach (WorkzoneNodeData childWorkzone in children)
            {
                WorkzoneTreeViewRow row = Instantiate(workzoneUIRowPrefab, contentTransform);
                _childWorkzoneRows.Add(row);
                row.Initialise(childWorkzone, parentDepth, contentTransform, workzoneUIRowPrefab, caldedorPanel, false);
            }
        }

        /// <summary>
        /// Only the direct children are told the new state; each child then decides for its own
        /// subtree.
        /// </summary>
        public void SetCollapsedState(bool collapsed)
        {
            _collapsed = collapsed;
            _iconImage.sprite = _collapsed ? _collapsedIcon : _expandedIcon;
            foreach (WorkzoneTreeViewRow row in _childWorkzoneRows)
            {
                row.ParentRowStateChanged(collapsed);
            }
        }

        public void ParentRowStateChanged(bool parentCollapsed)
        {
            // When a parent collapses, the whole subtree is hidden whatever each row's own state.
            // When it expands, each child is shown and passes on its own collapsed flag; expanding
            // A shows B, but B's children stay hidden if B was left collapsed.
            gameObject.SetActive(!parentCollapsed);

            //stop the traverse if parent is collapsed
            if (parentCollapsed)
            {
                foreach (WorkzoneTreeViewRow row in _childWorkzoneRows)
                {
                    row.ParentRowStateChanged(parentCollapsed);
                }
            }
            else
            {
                foreach (WorkzoneTreeViewRow row in _childWorkzoneRows)
                {
                    //pass this rows collapsed state to the childrens parent collapsed arg
                    row.ParentRowStateChanged(_collapsed);
                }
            }
        }

        //Displayed Workzones UI
        public void OnWorkzoneVisbilityButtonPressed()
        {
            // The node toggles its own visibility first, and the resulting flag decides whether
            // the panel opens or closes this workzone.
            _workzoneNode.OnWorkzoneVisbilityButtonPressed();
            if (_workzoneNode.WorkzoneVisibility)
            {
               _caldedorPanel.OpenWorkzone(_workzoneNode);
            }
            else
            {
                _caldedorPanel.CloseWorkzone(_workzoneNode);
            }
        }

        /// <summary>
        /// Pushes an On or Off state down the whole subtree, updating each row's icon; Mixed is
        /// never produced on this path.
        /// </summary>
        public void ParentWorkzoneVisibilityStateChanged(bool isOn)
        {
            WorkzoneVisibilityStateChanged(isOn ? MixedToggleStateEnum.On : MixedToggleStateEnum.Off);

            foreach (WorkzoneTreeViewRow row in _childWorkzoneRows)
            {
                row.ParentWorkzoneVisibilityStateChanged(isOn);
            }
        }

        public void WorkzoneVisibilityStateChanged(MixedToggleStateEnum workzoneVisibilityState)
        {
            // Activating first lets the Mixed and On cases just swap sprites; Off hides the image
            // again, and any other value leaves it shown with its current sprite.
            _workzoneVisibilityImage.gameObject.SetActive(true);
            switch (workzoneVisibilityState)
            {
                case MixedToggleStateEnum.Off:
                    _workzoneVisibilityImage.gameObject.SetActive(false);
                    break;
                case MixedToggleStateEnum.Mixed:
                    _workzoneVisibilityImage.sprite = _mixedSprite;
                    break;
                case MixedToggleStateEnum.On:
                    _workzoneVisibilityImage.sprite = _onSprite;
                    break;
                default:
                    break;
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            OnHoverStateChanged(true);
        }


        /// <summary>
        /// The title scrolls only while the pointer is over the row, so long names can be read on
        /// hover.
        /// </summary>
        private void OnHoverStateChanged(bool isHovering)
        {
            _textScroller.SetTextScrollingActive(isHovering);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            OnHoverStateChanged(false);
        }

    }
}
