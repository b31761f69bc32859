using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace DalriRa
{
    /// <summary>
    /// Handles the UI actions for a row in the content tab of the main panel. This represents either a Workzone or a CaldedorNode belonging to a Workzone
    /// Two rows relate to each Workzone in a Caldedor project - one positioned at an increasing depth within the same project content panel as the CaldedorNodes and Calibration from that workzone
    /// and Tags from higher level workzones (increasing the depth down the content panel hierarchy) and the other displayed directly below / hidden inside the Workzone row
    /// if the Workzone row is expanded.
    /// </summary>
    public class WorkzoneContentViewRow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [Header("Indent Padding")]
        [SerializeField]
        private RectTransform _pad;
        
        [Header("UI Content")]
        [SerializeField]
        private HorizontalTextScroller _textScroller;
        [SerializeField]
        private TextMeshProUGUI _nameText;
        [SerializeField]
        private GameObject _toggleContainer;
        [SerializeField]
        private Toggle _modelVisibilityToggle;
        
        [Header("Expand Icon")]
        [SerializeField]
        private Toggle _expandToggle;
        [SerializeField]
        private Image _expandIconImage;
        [SerializeField]
        private Sprite _collapsedIcon;       
        [SerializeField]
        private Sprite _expandedIcon;

        public bool CollapsedState
        {
            get { return _collapsed; }
        }
        
        private List<WorkzoneContentViewRow> _childWorkzoneContentRows = new List<WorkzoneContentViewRow>();
        private List<WorkzoneContentViewRow> _childWorkzoneRows = new List<WorkzoneContentViewRow>();
        private bool _collapsed = true;

        private CaldedorNodeData _nodeData;
        
        
        /// <summary>
        /// Initialise the content panel row as a Workzone.
        /// </summary>
        /// <param name="workzone"></param>
        /// <param name="contentTransform"></param>
        /// <param name="workzoneUIRowPrefab"></param>
        public void InitialiseAsWorkzone(WorkzoneNodeData workzone, Transform contentTransform, WorkzoneContentViewRow workzoneUIRowPrefab)
        {
            _nodeData = workzone;
            _nameText.text = workzone.Name; 
            _toggleContainer.SetActive(false);

            const int rowPadding = 20;
            if (workzone.ParentWorkzone is null)
            {
                _pad.gameObject.SetActive(false);
            }
            else
            {
                // Indent is depth times 20. For example, depth 2 gives 40 units.
                _pad.GetComponent<LayoutElement>().preferredWidth = workzone.WorkzoneDepth * rowPadding;   
            }
            
            // A row with no children hides its expand icon, so nothing appears to open.
            if (workzone.ChildWorkzones.Count > 0 || workzone.ChildCaldedorNodes.Count > 0)
            {
                if (workzone.ChildWorkzones.Count > 0)
                {
                    CreateChildWorkzoneRows(workzone.ChildWorkzones, contentTransform, workzoneUIRowPrefab);
                }
                if (workzone.ChildCaldedorNodes.Count > 0)
                {
                    CreateChildContentRows(workzone, contentTransform, workzoneUIRowPrefab);
                }
            }
            else
            {
                _expandIconImage.gameObject.SetActive(false);
            }

            // Registers with the node data before the row is hidden.
            workzone.SetWorkzoneContentViewRow(this);
            gameObject.SetActive(false);
        }


        /// <summary>
        /// Initialise the content panel row as workzone content.
        /// </summary>
        /// <param name="parentWorkzone"></param>
        /// <param name="caldedorNode"></param>
        public void InitialiseAsWorkzoneContent(WorkzoneNodeData parentWorkzone, CaldedorNodeData caldedorNode)
        {
            _nodeData = caldedorNode;
            _nameText.text = caldedorNode.Name;
            
            const int rowPadding = 20;
            
            _pad.GetComponent<LayoutElement>().preferredWidth = (parentWorkzone.WorkzoneDepth + 1) * rowPadding;
            _expandIconImage.gameObject.SetActive(false);

            // Only models show a visibility toggle.
            _toggleContainer.SetActive(_nodeData.NodeType == CaldedorNodeType.Model);
            if (_nodeData.NodeType == CaldedorNodeType.Model)
            {
                ModelHandler modelHandler = (ModelHandler)_nodeData.CaldedorUpdatable;
                if (modelHandler != null)
                {
                    modelHandler.ModelVisibilityForcedDisabled = ModelToggleActiveStateChanged;   
                }
                else
                {
                    // If the model handler does not exist yet, the hookup waits until it is set.
                    // This assignment replaces any earlier callback.
                    _nodeData.OnCaldedorUpdatableEstablished = () =>
                    {
                        ((ModelHandler)_nodeData.CaldedorUpdatable).ModelVisibilityForcedDisabled = ModelToggleActiveStateChanged;
                    };
                }
            }
            
            gameObject.SetActive(false);
        }


        /// <summary>
        /// Create children belonging to the parent workzone (these will appear under the workzone heading).
        /// </summary>
        /// <param name="childWorkzones"></param>
        /// <param name="contentTransform"></param>
        /// <param name="workzoneUIRowPrefab"></param>
        public void CreateChildWorkzoneRows(List<WorkzoneNodeData> childWorkzones, Transform contentTransform, WorkzoneContentViewRow workzoneUIRowPrefab)
        {
            foreach (WorkzoneNodeData childWorkzone in childWorkzones)
            {
                WorkzoneContentViewRow workzoneRow = Instantiate(workzoneUIRowPrefab, contentTransform);
                _childWorkzoneRows.Add(workzoneRow);
                workzoneRow.InitialiseAsWorkzone(childWorkzone, contentTransform, workzoneUIRowPrefab);
            }
        }


        /// <summary>
        /// Create content belonging to the parent workzone (appear under the workzone heading).
        /// </summary>
        /// <param name="parentWorkzone"></param>
        /// <param name="contentTransform"></param>
        /// <param name="workzoneUIRowPrefab"></param>
        public void CreateChildContentRows(WorkzoneNodeData parentWorkzone, Transform contentTransform, WorkzoneContentViewRow workzoneUIRowPrefab)
        {
            foreach (CaldedorNodeData caldedorNodeData in parentWorkzone.ChildCaldedorNodes)
            {
                WorkzoneContentViewRow workzoneContentRow = Instantiate(workzoneUIRowPrefab, contentTransform);
                _childWorkzoneContentRows.Add(workzoneContentRow);
                workzoneContentRow.InitialiseAsWorkzoneContent(parentWorkzone, caldedorNodeData);
            }
        }
        
        
        /// <summary>
        /// Directly set the row visible.
        /// </summary>
        /// <param name="visible"></param>
        public void SetContentVisibility(bool visible)
        {
            gameObject.SetActive(visible);
            
            if (_nodeData.NodeType == CaldedorNodeType.Workzone)
            {
                SetCollapsedState(true);    //  Call on set gameObject active so any child workzone rows or workzone content rows that are children of this container handle their respective active states.
            }
        }
        

        public void SetCollapsedState(bool collapsed)
        {
            _collapsed = collapsed;
            
            _expandToggle.SetIsOnWithoutNotify(_collapsed);
            _expandIconImage.sprite = _collapsed ? _collapsedIcon : _expandedIcon;

            foreach (WorkzoneContentViewRow workzoneContentRow in _childWorkzoneContentRows)
            {
                workzoneContentRow.ParentRowCollapsedStateChanged(collapsed);
            }
            
            foreach (WorkzoneContentViewRow childWorkzoneRow in _childWorkzoneRows)
            {
                childWorkzoneRow.ParentRowCollapsedStateChanged(collapsed);
            }
        }


        /// <summary>
        /// Callback for when the parent row's collapsed state was changed.
        /// </summary>
        /// <param name="parentCollapsed"></param>
        public void ParentRowCollapsedStateChanged(bool parentCollapsed)
        {
            // A row is shown only when its parent is expanded and its own state is On or Mixed.
            // Off rows stay hidden.
            gameObject.SetActive(!parentCollapsed && (_nodeData.VisibilityState == MixedToggleStateEnum.On || _nodeData.VisibilityState == MixedToggleStateEnum.Mixed));

            //  When re-opening the parent row, the workzone shouldn't alter the collapsed status of children workzones since they will still be closed.
            //  When closing the parent row, set any children visible.
            if (parentCollapsed)
            {
                //  Protect redundancy to process child workzones if collapsed state has already been processed
                if (_collapsed != parentCollapsed)
                {
                    foreach (WorkzoneContentViewRow workzoneContentRow in _childWorkzoneContentRows)
                    {
                        workzoneContentRow.ParentRowCollapsedStateChanged(parentCollapsed);
                    }
                    
                    foreach (WorkzoneContentViewRow childWorkzoneRow in _childWorkzoneRows)
                    {
                        childWorkzoneRow.ParentRowCollapsedStateChanged(parentCollapsed);
                    }
                }
            }
            else
            {
                // On expand, children follow this row's own collapsed flag, so nested workzones
                // that stayed collapsed keep their children hidden.
                foreach (WorkzoneContentViewRow workzoneContentRow in _childWorkzoneContentRows)
                {
                    workzoneContentRow.ParentRowCollapsedStateChanged(_collapsed);
                }
                
                foreach (WorkzoneContentViewRow childWorkzoneRow in _childWorkzoneRows)
                {
                    childWorkzoneRow.ParentRowCollapsedStateChanged(_collapsed);
                }
            }
        }


        /// <summary>
        /// Callback for when the row button is pressed.
        /// </summary>
        public void OnRowButtonPressed()
        {
            // Workzones expand or collapse. Models and annotations call their handler's action,
            // which may be null. Other types do nothing.
            switch (_nodeData.NodeType)
            {
                case CaldedorNodeType.Workzone:
                {
                    ToggleCollapsedState();
                    break;
                }
                
                case CaldedorNodeType.Model:
                case CaldedorNodeType.Annotation: 
                {
                    // Does nothing if the handler has not been set yet for this node.
                    _nodeData.CaldedorUpdatable?.GetOnUIRowSelectedAction()?.Invoke();
                    break;
                }
            }
        }
        
        
        /// <summary>
        /// Callback for when the row toggle is pressed.
        /// </summary>
        /// <param name="state"></param>
        public void OnRowTogglePressed(bool state)
        {
            switch (_nodeData.NodeType)
            {
                case CaldedorNodeType.Model:
                case CaldedorNodeType.Annotation: 
                {
                    _nodeData.CaldedorUpdatable?.GetOnUIRowToggleSelectionAction()?.Invoke(state);
                    break;
                }
            }
        }

       
        /// <summary>
        /// Expand or collapse the row.
        /// </summary>
        private void ToggleCollapsedState()
        {
            SetCollapsedState(!_collapsed);
        }


        public void OnPointerEnter(PointerEventData eventData)
        {
            OnHoverStateChanged(true);
        }


        public void OnPointerExit(PointerEventData eventData)
        {
            OnHoverStateChanged(false);
        }


        /// <summary>
        /// Set the content scroller active
        /// </summary>
        /// <param name="isHovering"></param>
        private void OnHoverStateChanged(bool isHovering)
        {
            _textScroller.SetTextScrollingActive(isHovering);
        }


        /// <summary>
        /// Called when the model turns itself off. It updates the toggle without firing
        /// OnRowTogglePressed again.
        /// </summary>
        private void ModelToggleActiveStateChanged(bool activeState)
        {
            _modelVisibilityToggle.SetIsOnWithoutNotify(activeState);
        }
    }
}
