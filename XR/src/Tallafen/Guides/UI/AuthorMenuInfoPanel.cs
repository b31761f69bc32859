/*
 * Drives the author menu's info panel. It tracks which guides object and CAD node are shown, fills
 * the name, type, thumbnail, assembled-state and toggle widgets for them, and keeps outline
 * highlighting in step with that selection. A selection arrives through ShowInfoForGuidesObject or
 * ShowInfoForNode, and both end in NewObjectSelected. That method clears old outlines, outlines
 * the new target, and notifies the IAuthorPanelElement children in two passes before rebuilding
 * the layout. Instance is set in Awake; the element list, the manipulation-state subscription and
 * step monitoring are set up in Start and released in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DalvoNia;
using Tallafen.Guides.AssemblyGroups;
using XR.Keyboard;
using Tallafen.ProductionLayout;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// Start registers this with StepTracker as an IStepMonitor, whose step hooks here are
    /// LoadAStep and UnloadAStep. It also acts as an IHandheldMenuPanel for the handheld menu.
    /// </summary>
    public class AuthorMenuInfoPanel : MonoBehaviour, IStepMonitor, IHandheldMenuPanel
    {
        [SerializeField] private AuthorMenuTabbedPanelManager _tabbedPanelManager;
        [SerializeField] private TransformScaler _transformScaler;
        [SerializeField] private DeleteActionPanel _deleteActionPanel;
        [SerializeField] private GuidesTransformConstraintsPanel _transformConstraintsPanel;
        [SerializeField] private GhostArea _ghostArea;
        [SerializeField] private ShapeArea _shapeArea;
        [SerializeField] private GroupsPanel _groupsPanel;
        /// <summary>
        /// This panel and _objectHighlightedPanel are shown one at a time; every path that
        /// activates one deactivates the other, except SetPanelActiveState(false), which hides
        /// both.
        /// </summary>
        [SerializeField] private GameObject _noObjectHighlightedPanel;
        [SerializeField] private GameObject _objectHighlightedPanel;

        [Header("Basic Information")]
        [SerializeField] private TMP_InputField _nameText = default;
        [SerializeField] private TextMeshProUGUI _typeText = default;
        [SerializeField] private Image _thumbnailImage = default;
        [SerializeField] private TextMeshProUGUI _assembledStateText = default;

        [Header("Toggles")]
        [SerializeField] private Toggle _manipulationToggle = default;
        [SerializeField] private Toggle _assembledStateToggle = default;
        [SerializeField] private SpriteSwapToggle _visibilityStateToggle = default;
        [SerializeField] private Toggle _hideSceneryToggle = default;

        [Header("Mode Visuals")]
        [SerializeField] private Color _manipulationModeColor = default;
        [SerializeField] private GameObject _manipulationModeVisuals = default;
        [SerializeField] private GameObject _scaleModeVisuals = default;

        [Header("VR")]
        [SerializeField] private AuthorMenu _authorMenu = default;
        [SerializeField] private HandheldMenuPanelButton _handheldMenuPanelButton = default;

        public static AuthorMenuInfoPanel Instance { get; private set; }
        public GuidesObject CurrentlyDisplayedObject { get; private set; }
        public CADNode CurrentlyDisplayedNode { get; private set; }

        /// <summary>
        /// Resolves the assembly that owns the shown object: an Assembly returns itself, and a node
        /// or group returns its ParentAssembly. Any other type, or no object, yields null. For
        /// example, a displayed AssemblyNodeGroup returns the group's ParentAssembly.
        /// </summary>
        public GuideAssembly CurrentlyDisplayedAssembly
        {
            get
            {
                if (!CurrentlyDisplayedObject) return null;
                switch (CurrentlyDisplayedObject.ObjectType)
                {
                    case GuideObjectType.Assembly:
                        return CurrentlyDisplayedObject.AsAssembly;
                    case GuideObjectType.AssemblyNode:
                        return CurrentlyDisplayedObject.AsAssemblyNode.ParentAssembly;
                    case GuideObjectType.AssemblyNodeGroup:
                        return CurrentlyDisplayedObject.AsGroup.ParentAssembly;
                    default:
                        return null;
                }
            }
        }

        public DeleteActionPanel DeleteActionPanel => _deleteActionPanel;
        public GhostArea GhostArea => _ghostArea;
        public ShapeArea ShapeArea => _shapeArea;
        public GroupsPanel GroupsPanel => _groupsPanel;
        public Color ManipulationVisualsColor => _manipulationModeColor;
        /// <summary>
        /// AsReadOnly wraps the live list, so callers see later outline changes but cannot add or
        /// remove entries.
        /// </summary>
        public ReadOnlyCollection<IOutlinable> CurrentlyActiveOutlines => _currentlyActiveOutlines.AsReadOnly();

        public bool IsActive => _isActive;
        public AuthorMenu AuthorMenu => _authorMenu;
        public HandheldMenuPanelButton HandheldMenuPanelButton => _handheldMenuPanelButton;

        private IAuthorPanelElement[] _authorPanelElements;
        /// <summary>
        /// Everything this panel has added to ActiveOutlineEffects; a highlighted group contributes
        /// its members' CAD nodes rather than itself.
        /// </summary>
        private List<IOutlinable> _currentlyActiveOutlines = new List<IOutlinable>();
        /// <summary>
        /// Objects whose outline was removed because manipulation turned on, kept so the outline
        /// can be restored when manipulation turns off.
        /// </summary>
        private List<IOutlinable> _temporarilyDisabledOutlines = new List<IOutlinable>();

        private KeyboardViewModel _keyboard;

        private RectTransform _rectTransform;
        private bool _isActive;

        /// <summary>
        /// Shared by OnAssembledStateChange and SetAssembledStateText so both show the same
        /// wording.
        /// </summary>
        private const string ASSEMBLED_TEXT = "Assembled";
        private const string DISASSEMBLED_TEXT = "Disassembled";

        #region Step Monitoring

        public void LoadAStep(System.Guid stepId)
        {

        }

        /// <summary>
        /// Returns the panel to its empty state when a step is unloaded: manipulation stops, every
        /// outline tracked here is removed, and the displayed object is cleared.
        /// </summary>
        public void UnloadAStep(System.Guid stepId)
        {
            GuidesManipulationHandler.EndManipulation();
            ClearOutlineEffects();
            SetNoObjectHighlightedPanelActive();
        }

        #endregion

        #region Mode Visibility Methods
        /// <summary>
        /// Showing redraws the remembered object with a forced refresh, or shows the empty panel
        /// when there is none. Hiding deactivates both child panels but keeps
        /// CurrentlyDisplayedObject, so showing again restores it.
        /// </summary>
        public void SetPanelActiveState(bool active)
        {
            if (active)
            {
                if (CurrentlyDisplayedObject)
                {
                    ShowInfoForGuidesObject(CurrentlyDisplayedObject, true);
                }
                else
                {
                    SetNoObjectHighlightedPanelActive();
                }
            }
            else
            {
                _objectHighlightedPanel.SetActive(active);
                _noObjectHighlightedPanel.SetActive(active);
            }

            _isActive = active;
        }

        /// <summary>
        /// Picking the already-shown object again is ignored unless forceRefresh is set. A node
        /// that belongs to a group redirects to the group without forcing. A ghost redirects to its
        /// parent with forcing and then switches to the ghosts tab. In both redirects the nested
        /// call does all the work. This is async void, so callers continue before the thumbnail
        /// finishes loading.
        /// </summary>
        public async void ShowInfoForGuidesObject(GuidesObject guidesObject, bool forceRefresh = false)
        {
            if (!forceRefresh && guidesObject == CurrentlyDisplayedObject) return;

            _noObjectHighlightedPanel.SetActive(false);
            _objectHighlightedPanel.SetActive(true);

            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.AssemblyNode:

                    // If we are selecting the CAD node of an assembly node in a group, show the group instead
                    if (guidesObject.AsAssemblyNode.IsInGroup)
                    {
                        ShowInfoForGuidesObject(guidesObject.AsAssemblyNode.Group, false);
                        return;
                    }
                    
                    break;

                case GuideObjectType.Ghost:
                    ShowInfoForGuidesObject(guidesObject.AsGhost.Parent, true);
                    _tabbedPanelManager.ShowGhostsPanel();

                    return;
            }

            // These are stored before the thumbnail await, so CurrentlyDisplayedAssembly and the
            // repeat-selection check already see the new object while the thumbnail loads.
            CurrentlyDisplayedObject = guidesObject;
            CurrentlyDisplayedNode = guidesObject.IsAssemblyNode ? guidesObject.AsAssemblyNode.CADNode : null;

            // Everything below runs only after the thumbnail task completes.
            await SetSprite(CurrentlyDisplayedObject);
            SetNameText(CurrentlyDisplayedObject);
            SetTypeText(CurrentlyDisplayedObject);
            SetAssembledStateText(CurrentlyDisplayedObject);
            SetVisibilityToggleState(CurrentlyDisplayedObject);
            SetHideSceneryToggleState(CurrentlyDisplayedObject);

            GhostArea.NewObjectHighlighted(CurrentlyDisplayedObject);

            _transformConstraintsPanel.UpdateActiveConstrainableObject(guidesObject);

            // For an assembly node the CAD node is passed along, so NewObjectSelected outlines the
            // node's geometry rather than the guides object.
            NewObjectSelected(guidesObject, guidesObject.IsAssemblyNode ? guidesObject.AsAssemblyNode.CADNode : null);
        }
        
        /// <summary>
        /// Shows a raw CAD node picked inside an assembly, always redrawing without a repeat check.
        /// If the node already backs a guides object, it hands over to ShowInfoForGuidesObject.
        /// Otherwise it shows the node's own thumbnail, name and type and broadcasts the assembly
        /// together with the node.
        /// </summary>
        public void ShowInfoForNode(GuideAssembly assembly, Transform nodeTransform)
        {
            _noObjectHighlightedPanel.SetActive(false);
            _objectHighlightedPanel.SetActive(true);

            CADNode cadNode = assembly.CADAssembly.GetNode(nodeTransform);

            // Ensure that the selected CAD node has a ComponentInstance.
            if (cadNode.Transform.GetComponent<ComponentInstance>() == null)
            {
                // The model count is raised only when a ComponentInstance has to be added. The new
                // instance is parented under the parent of the assembly's top node.
                GuideModelsManager.Instance.IncreaseModelCount();
                ComponentInstance.EnsureComponentInstance(cadNode.Transform.gameObject,
                    cadNode.Assembly.TopNodeObject.transform.parent);
            }

            // Set before the hand-off below, which then overwrites both with the values for the
            // node's guides object.
            CurrentlyDisplayedObject = assembly;
            CurrentlyDisplayedNode = cadNode;
            
            // If the CADNode is actually part of a GuidesAssemblyNode(or group), then show info for that GuidesObject. Otherwise carry on like normal.
            if (cadNode.GuidesNodeComponent != null)
            {
                ShowInfoForGuidesObject(cadNode.GuidesNodeComponent, true);
                return;
            }

            // This overload is async void and not awaited, so the thumbnail can appear after the
            // name and type.
            SetSprite(cadNode);
            SetNameText(cadNode);
            SetTypeText(cadNode);

            NewObjectSelected(assembly, cadNode);
        }

        /// <summary>
        /// Updates only the label and the toggle. SetIsOnWithoutNotify keeps the toggle's listeners
        /// from firing, so an outside state change is not replayed as a user action.
        /// </summary>
        public void OnAssembledStateChange(bool isAssembled)
        {
            _assembledStateText.text = isAssembled ? ASSEMBLED_TEXT : DISASSEMBLED_TEXT;
            _assembledStateToggle.SetIsOnWithoutNotify(isAssembled);
        }

        /// <summary>
        /// With forceClear the current object is dropped and the empty panel is shown. Otherwise
        /// the current object is redrawn with a forced refresh.
        /// </summary>
        public void Refresh(bool forceClear = false)
        {
            if (forceClear) CurrentlyDisplayedObject = null;

            if (CurrentlyDisplayedObject != null)
                ShowInfoForGuidesObject(CurrentlyDisplayedObject, true);
            else
                SetNoObjectHighlightedPanelActive();
        }

        /// <summary>
        /// After the delete panel opens or closes, the layout is rebuilt so this panel resizes to
        /// fit it.
        /// </summary>
        public void SetDeleteMenuActiveState(bool active)
        {
            if (active)
                _deleteActionPanel.ShowPanel(CurrentlyDisplayedObject);
            else
                _deleteActionPanel.HidePanel();

            RebuildLayout();
        }

        /// <summary>
        /// Clears only CurrentlyDisplayedObject; CurrentlyDisplayedNode keeps its last value.
        /// </summary>
        public void SetNoObjectHighlightedPanelActive()
        {
            CurrentlyDisplayedObject = null;
            _noObjectHighlightedPanel.SetActive(true);
            _objectHighlightedPanel.SetActive(false);
        }
        #endregion

        #region Util Methods
        /// <summary>
        /// Drops the object's outline if this panel tracks it. It then empties the panel in every
        /// case except a tool activator with a linked ghost, which leaves the current display
        /// untouched.
        /// </summary>
        public void ObjectDeleted(GuidesObject guidesObject)
        {
            if (_currentlyActiveOutlines.Contains(guidesObject))
                DisableOutlineOnObject(guidesObject);

            if (!guidesObject.IsToolActivator || (guidesObject.IsToolActivator && !guidesObject.AsToolActivator.HasLinkedGhost))
                SetNoObjectHighlightedPanelActive();
        }

        /// <summary>
        /// Iterates over a copy because DisableOutlineOnObject removes entries from the list being
        /// walked.
        /// </summary>
        public void ClearOutlineEffects()
        {
            foreach (var outline in _currentlyActiveOutlines.ToArray())
            {
                DisableOutlineOnObject(outline);
            }
        }

        /// <summary>
        /// Forces an immediate layout pass on the RectTransform cached in Awake, so size changes
        /// show in the same frame.
        /// </summary>
        public void RebuildLayout()
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(_rectTransform);
        }

        /// <summary>
        /// Does nothing when no object is shown. A group rename is applied only when no group of
        /// the new name exists in the assembly. Otherwise the field is reset to the old name. Every
        /// other object renames itself. In all cases the panel is then redrawn and the groups panel
        /// refreshed.
        /// </summary>
        public void UpdateName(string newName)
        {
            if (CurrentlyDisplayedObject != null)
            {
                // If the object is a group, we need to make sure that renaming it doesn't cause the assembly's outline count to become invalid (i.e. 2 AssemblyNodeGroups both named 'Group1')
                //  It requires special handling as they are both inside the assembly's groups list
                if (CurrentlyDisplayedObject.IsGroup)
                {
                    if (!CurrentlyDisplayedAssembly.GroupExists(newName))
                    {
                        CurrentlyDisplayedObject.AsGroup.ParentAssembly.ChangeGroupName(CurrentlyDisplayedObject.Name, newName);
                    }
                    else
                    {
                        SetNameText(CurrentlyDisplayedObject);
                    }
                }
                else
                {
                    CurrentlyDisplayedObject.SetName(newName);
                }

                ShowInfoForGuidesObject(CurrentlyDisplayedObject, true);
                _groupsPanel.RefreshGroupPanel(CurrentlyDisplayedObject, null);
            }
        }

        public void OnNameTextClicked()
        {
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Outlines the CAD node when one is given, otherwise the guides object. Every panel
        /// element gets NewObjectHighlighted before any gets LateNewObjectHighlighted. This lets
        /// late handlers such as AuthorPanelArea read the visibility that AuthorPanelSelectable set
        /// in the first pass.
        /// </summary>
        private void NewObjectSelected(GuidesObject guidesObject, CADNode cadNode)
        {
            ClearOutlineEffects();
            OutlineObject(cadNode == null ? guidesObject : (IOutlinable) cadNode);

            foreach (var panelElement in _authorPanelElements)
            {
                panelElement.NewObjectHighlighted(guidesObject, cadNode);
            }

            // The tab manager is told between the two passes.
            _tabbedPanelManager.OnNewObjectHighlighted(guidesObject);
            LateNewObjectSelected(guidesObject, cadNode);
        }

        /// <summary>
        /// Second notification pass over the same elements. It ends with a layout rebuild because
        /// areas may have been shown or hidden.
        /// </summary>
        private void LateNewObjectSelected(GuidesObject guidesObject, CADNode cadNode)
        {
            foreach (var panelElement in _authorPanelElements)
            {
                if (panelElement.ToString() == "TreeNavigation")
                {
                    Debug.Log("");
                }

                panelElement.LateNewObjectHighlighted(guidesObject, cadNode);
            }

            RebuildLayout();
        }

        /// <summary>
        /// Handles GuidesManipulationHandler.ManipulationStateChange, which Start subscribes. It
        /// tints and sets the toggle silently and shows or hides the mode visuals. When
        /// manipulation turns on, an outlined object, or an assembly node whose CAD node is
        /// outlined, loses its outline and is remembered. When it turns off, only a remembered
        /// object is outlined again.
        /// </summary>
        private void OnManipulationStateChange(GuidesObject guidesObject, bool isOn)
        {
            _manipulationToggle.image.color = isOn ? _manipulationModeColor : Color.white;
            _manipulationToggle.SetIsOnWithoutNotify(isOn);

            // Toggle the visuals for manipulation mode
            _manipulationModeVisuals.SetActive(isOn);

            if (guidesObject != null)
            {
                if (isOn)
                {
                    if (_currentlyActiveOutlines.Contains(guidesObject) || (guidesObject.IsAssemblyNode && _currentlyActiveOutlines.Contains(guidesObject.AsAssemblyNode.CADNode)))
                    {
                        _temporarilyDisabledOutlines.Add(guidesObject);
                        DisableOutlineOnObject(guidesObject);
                    }
                }
                else
                {
                    if (_temporarilyDisabledOutlines.Contains(guidesObject))
                    {
                        _temporarilyDisabledOutlines.Remove(guidesObject);
                        OutlineObject(guidesObject);
                    }
                }
            }
        }

        /// <summary>
        /// A group expands into outlines on each member's CAD node with the group colour. Any other
        /// outlinable that has an Outline is added to ActiveOutlineEffects and to this panel's
        /// list, excluded from the highlighted-objects outline manager, and drawn in OutlineAll
        /// mode. Outlinables with no Outline are skipped.
        /// </summary>
        private void OutlineObject(IOutlinable outlinable, bool asGroup = false)
        {
            if (outlinable as AssemblyNodeGroup != null)
            {
                // For a node group, outline the nodes instead
                foreach (var node in (outlinable as AssemblyNodeGroup).NodesInGroup)
                {
                    OutlineObject(node.CADNode, true);
                }
            }
            else
            {
                if (outlinable.Outline != null)
                {
                    ActiveOutlineEffects.Add(outlinable);
                    _currentlyActiveOutlines.Add(outlinable);

                    // If the IOutlineable is a CADNode, use the HighlightObjectOutlineManager AddToExclusionList option that takes in a CADNode. This allows descendent CADNodes to also ignore the HighlightObjectsOutlineManager's effects
                    if (outlinable as CADNode != null)
                        HighlightedObjectOutlineEffectManager.AddToExclusionList(outlinable as CADNode);
                    else
                        HighlightedObjectOutlineEffectManager.AddToExclusionList(outlinable);

                    // asGroup is true only for members reached through group expansion, so a node
                    // selected on its own uses the object colour.
                    Color outlineColour = asGroup ? GuidesSettings.Instance.HighlightedGroupColor : GuidesSettings.Instance.HighlightedObjectColor;
                    ActiveOutlineEffects.UpdateVisuals(outlinable, outlineColour, 3, OutlineMode.OutlineAll);
                }
            }
        }

        /// <summary>
        /// Undoes OutlineObject. A group recurses into its members. Anything else leaves the
        /// exclusion list, using the CADNode overload for CAD nodes, and is removed from
        /// ActiveOutlineEffects and this panel's list.
        /// </summary>
        private void DisableOutlineOnObject(IOutlinable outlinable)
        {
            if (outlinable as AssemblyNodeGroup != null)
            {
                // For a node group, disable the outlines on the nodes in the group instead
                foreach (var node in (outlinable as AssemblyNodeGroup).NodesInGroup)
                {
                    DisableOutlineOnObject(node);
                }
            }
            else
            {
                if (outlinable as CADNode != null)
                    HighlightedObjectOutlineEffectManager.RemoveFromExclusionList(outlinable as CADNode);
                else
                    HighlightedObjectOutlineEffectManager.RemoveFromExclusionList(outlinable);

                ActiveOutlineEffects.Remove(outlinable);

                _currentlyActiveOutlines.Remove(outlinable);
            }
        }

        /// <summary>
        /// SetTextWithoutNotify fills the field without raising its change events, so displaying a
        /// name does not count as an edit.
        /// </summary>
        private void SetNameText(GuidesObject guidesObject)
        {
            _nameText.SetTextWithoutNotify(guidesObject.Name);
        }

        private void SetNameText(CADNode node)
        {
            _nameText.SetTextWithoutNotify(node.CADName);
        }

        /// <summary>
        /// Maps the object type to a label. Assembly shares the "Assembly Node" label, media items
        /// split into Image or Video, and any type not listed leaves the label empty.
        /// </summary>
        private void SetTypeText(GuidesObject guidesObject)
        {
            string text = "";
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Component:
                    text = "Component";
                    break;
                case GuideObjectType.Assembly:
                case GuideObjectType.AssemblyNode:
                    text = "Assembly Node";
                    break;
                case GuideObjectType.AssemblyNodeGroup:
                    text = "Group";
                    break;
                case GuideObjectType.Shape:
                    text = "Shape";
                    break;
                case GuideObjectType.ToolActivator:
                    text = "Tool Activator";
                    break;
                case GuideObjectType.MediaItem:
                    text = guidesObject.AsMedia.IsImage ? "Image" : "Video";
                    break;
                case GuideObjectType.AnimatedModel:
                    text = "Animated Model";
                    break;
                case GuideObjectType.PointCloud:
                    text = "Point Cloud";
                    break;
            }

            _typeText.text = text;
        }

        /// <summary>
        /// Defaults to Assembled; only nodes and groups report their real state.
        /// </summary>
        private void SetAssembledStateText(GuidesObject guidesObject)
        {
            string text = ASSEMBLED_TEXT;
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.AssemblyNode:
                    text = guidesObject.AsAssemblyNode.IsAssembled ? ASSEMBLED_TEXT : DISASSEMBLED_TEXT;
                    break;
                case GuideObjectType.AssemblyNodeGroup:
                    text = guidesObject.AsGroup.IsAssembled ? ASSEMBLED_TEXT : DISASSEMBLED_TEXT;
                    break;
            }

            _assembledStateText.text = text;
        }

        private void SetVisibilityToggleState(GuidesObject guidesObject)
        {
            _visibilityStateToggle.SetToggleVisuals(guidesObject.IsCurrentlyActive);
        }

        /// <summary>
        /// Only animated models update the toggle; for other types it keeps whatever state it last
        /// had.
        /// </summary>
        private void SetHideSceneryToggleState(GuidesObject guidesObject)
        {
            if (guidesObject.ObjectType == GuideObjectType.AnimatedModel)
            {
                _hideSceneryToggle.SetIsOnWithoutNotify(GuidesManager.Instance.DataManager.GetHideScenerySettingForAnimations(guidesObject.AsAnimatedModel));
            }
        }

        private void SetTypeText(CADNode node)
        {
            _typeText.text = "Assembly Node";
        }

        /// <summary>
        /// Assembly nodes fetch their thumbnail from the CAD node asynchronously, while other
        /// objects use their stored Thumbnail right away. It returns a Task so
        /// ShowInfoForGuidesObject can await it.
        /// </summary>
        private async Task SetSprite(GuidesObject guidesObject)
        {
            if (guidesObject.IsAssemblyNode)
            {
                _thumbnailImage.sprite = await guidesObject.AsAssemblyNode.CADNode.GetThumbnail();
            }
            else
            {
                _thumbnailImage.sprite = guidesObject.Thumbnail;
            }
        }

        /// <summary>
        /// async void overload used by ShowInfoForNode, which cannot await it.
        /// </summary>
        private async void SetSprite(CADNode node)
        {
            _thumbnailImage.sprite = await node.GetThumbnail();
        }

        /// <summary>
        /// Unsubscribes first so each subscription fires once, then commits the typed text as the
        /// new name.
        /// </summary>
        private void OnNameInputKeyboardClosed(KeyboardViewModel keyboardVM)
        {
            _keyboard.KeyboardClosed -= OnNameInputKeyboardClosed;
            UpdateName(_nameText.text);
        }
        #endregion

        #region Unity Message Methods
        private void Awake()
        {
            // A second instance destroys only this component and keeps the existing Instance.
            if (Instance != null)
            {
                Destroy(this);
                return;
            }

            Instance = this;

            // Cached for RebuildLayout.
            _rectTransform = GetComponent<RectTransform>();
        }

        private void Start()
        {
            GuidesManipulationHandler.ManipulationStateChange += OnManipulationStateChange;

            // Includes inactive children, because areas and selectables deactivate their own
            // GameObjects when hidden.
            _authorPanelElements = GetComponentsInChildren<IAuthorPanelElement>(true);

            StepTracker.Instance.StartMonitoring(this);
        }

        private void OnDestroy()
        {
            GuidesManipulationHandler.ManipulationStateChange -= OnManipulationStateChange;
            StepTracker.Instance.StopMonitoring(this);
        }
        #endregion
    }
}
