/*
 * Routes the author menu's button and toggle events to whatever the serialized _infoPanel is
 * showing at that moment. Each handler reads CurrentlyDisplayedObject, CurrentlyDisplayedNode or
 * CurrentlyDisplayedAssembly from the panel. It then calls either that object's own methods or
 * static helpers such as AssemblyMethods, GhostMethods, ShapeMethods and
 * GuidesManipulationHandler. Manipulation and assembled state are coupled: starting manipulation
 * first disassembles the object, and changing the assembled state ends any manipulation. Per-step
 * visibility relies on the StepTracker singleton cached in Start, so it depends on Start having
 * run.
 */
using UnityEngine;
using Solrelia.InteractionMenu;

namespace Tallafen.Guides.UI {
    public class AuthorMenuButtonHandlers : MonoBehaviour {
        /// <summary>
        /// Inspector-assigned panel whose current selection is the target of every handler, so it
        /// must be assigned before any button fires.
        /// </summary>
        [SerializeField]
        private AuthorMenuInfoPanel _infoPanel;

        /// <summary>
        /// Holds StepTracker.Instance from Start onward and is null before that.
        /// </summary>
        private StepTracker _stepTracker;

        /// <summary>
        /// Turning manipulation on forces the object into its disassembled state and notifies the
        /// panel before handing the object over. Turning it off only ends manipulation and does not
        /// restore the assembled state.
        /// </summary>
        public void OnManipulationToggled(bool isOn) {
            if (isOn) {
                SetDisassembled();
                GuidesManipulationHandler.ManipulateObject(_infoPanel.CurrentlyDisplayedObject);
            }
            else {
                GuidesManipulationHandler.EndManipulation();
            }
        }

        public void OnCopyPositionToFutureStepsPressed() {
            _infoPanel.CurrentlyDisplayedObject.CopyToFutureSteps();
        }

        public void OnCopyPositionToPreviousStepsPressed() {
            _infoPanel.CurrentlyDisplayedObject.CopyToPreviousSteps();
        }

        /// <summary>
        /// Changes visibility for the tracked current step only, unlike the Hide handlers below,
        /// which act on ranges of steps.
        /// </summary>
        public void OnVisibilityToggled(bool isOn) {
            _infoPanel.CurrentlyDisplayedObject.SetVisibilityStateOnStep(isOn, _stepTracker.CurrentStep);
        }

        public void OnHideInFutureStepsPressed() {
            _infoPanel.CurrentlyDisplayedObject.HideInFutureSteps();
        }

        public void OnHideInPreviousStepsPressed() {
            _infoPanel.CurrentlyDisplayedObject.HideInPreviousSteps();
        }

        public void OnAssembledStateToggled(bool isOn) {
            //unless we're taking control of the new position via movers, end manipulation as we've changed the position
            GuidesManipulationHandler.EndManipulation();

            // Groups are checked before assembly nodes. For an object that is neither, no state
            // changes, yet the panel is still told isOn.
            if (_infoPanel.CurrentlyDisplayedObject.IsGroup)
                AssemblyMethods.ToggleAssembledState(_infoPanel.CurrentlyDisplayedObject.AsGroup, isOn);
            else if (_infoPanel.CurrentlyDisplayedObject.IsAssemblyNode)
                AssemblyMethods.ToggleAssembledState(_infoPanel.CurrentlyDisplayedObject.AsAssemblyNode, isOn);
            AuthorMenuInfoPanel.Instance.OnAssembledStateChange(isOn);
        }

        /// <summary>
        /// Pushes the object's current assembled state to later steps, using the same
        /// group-then-node dispatch; any other kind of object is ignored.
        /// </summary>
        public void OnCopyAssembledStateForwardPressed() {
            if (_infoPanel.CurrentlyDisplayedObject.IsGroup)
                AssemblyMethods.CopyAssembledStateToFutureSteps(_infoPanel.CurrentlyDisplayedObject.AsGroup);
            else if (_infoPanel.CurrentlyDisplayedObject.IsAssemblyNode)
                AssemblyMethods.CopyAssembledStateToFutureSteps(_infoPanel.CurrentlyDisplayedObject.AsAssemblyNode);
        }

        /// <summary>
        /// Same dispatch as above, but the assembled state is copied to earlier steps.
        /// </summary>
        public void OnCopyAssembledStatePreviousPressed() {
            if (_infoPanel.CurrentlyDisplayedObject.IsGroup)
                AssemblyMethods.CopyAssembledStateToPrevousSteps(_infoPanel.CurrentlyDisplayedObject.AsGroup);
            else if (_infoPanel.CurrentlyDisplayedObject.IsAssemblyNode)
                AssemblyMethods.CopyAssembledStateToPrevousSteps(_infoPanel.CurrentlyDisplayedObject.AsAssemblyNode);
        }

        /// <summary>
        /// Nothing is deleted here; the press only opens the delete action panel for the current
        /// object.
        /// </summary>
        public void OnDeletePressed() {
            _infoPanel.DeleteActionPanel.ShowPanel(_infoPanel.CurrentlyDisplayedObject);
        }

        public void OnReattachNodePressed() {
            Debug.LogError(System.Reflection.MethodBase.GetCurrentMethod().Name);
            _infoPanel.CurrentlyDisplayedObject.AsAssemblyNode.Reattach();
        }

        /// <summary>
        /// Acts on the guide assembly that owns the displayed node, deleting the assembly itself
        /// and not just the node.
        /// </summary>
        public void OnDeleteAssemblyPressed() {
            _infoPanel.CurrentlyDisplayedNode.Assembly.GuideAssembly.Delete();
        }

        public void OnDeletePopUpCancelPressed() {
            Debug.LogError(System.Reflection.MethodBase.GetCurrentMethod().Name);
        }

        public void OnConfirmDeletePressed() {
            Debug.LogError(System.Reflection.MethodBase.GetCurrentMethod().Name);
        }

        public void OnDeclineDeletePressed() {
            Debug.LogError(System.Reflection.MethodBase.GetCurrentMethod().Name);
        }

        public void OnProductStructurePanelButtonPressed() {
            ProductStructureHandler.ShowProductStructurePanel(_infoPanel.CurrentlyDisplayedObject, _infoPanel.CurrentlyDisplayedNode);
        }

        public void OnGroupsPanelButtonPressed() {
            Debug.LogError(System.Reflection.MethodBase.GetCurrentMethod().Name);
        }

        public void OnResetOrientationPressed() {
            _infoPanel.CurrentlyDisplayedObject.RestoreOrientation();
        }

        /// <summary>
        /// The step panel's actions-required list is rewritten straight after the change so that it
        /// shows the new requirement.
        /// </summary>
        public void OnSelectionRequirementToggled(bool isOn) {
            SelectableMethods.SetSelectionRequirement(_infoPanel.CurrentlyDisplayedObject, isOn);
            GuidesUI.StepPanel.WriteActionsRequiredPanel();
        }

        public void OnLockToggled(bool isOn) {
            Debug.LogErrorFormat("{0}, Value: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, isOn);
        }

        /// <summary>
        /// A group navigates from its core node's CAD node, while any other object uses the panel's
        /// displayed node. A direction not listed falls to default and does nothing.
        /// </summary>
        public void OnTreeNavigationButtonPressed(TreeNavigationButton.ButtonType navigationDirection) {
            CADNode node;

            if (_infoPanel.CurrentlyDisplayedObject.IsGroup)
                node = _infoPanel.CurrentlyDisplayedObject.AsGroup.CoreNode.CADNode;
            else
                node = _infoPanel.CurrentlyDisplayedNode;

            switch (navigationDirection) {
                default: break;
                case TreeNavigationButton.ButtonType.Top:
                    AssemblyMethods.GoToTop(node);
                    break;
                case TreeNavigationButton.ButtonType.Up:
                    AssemblyMethods.WalkUpTree(node);
                    break;
                case TreeNavigationButton.ButtonType.Left:
                    AssemblyMethods.PreviousSibling(node);
                    break;
                case TreeNavigationButton.ButtonType.Down:
                    AssemblyMethods.WalkDownTree(node);
                    break;
                case TreeNavigationButton.ButtonType.Right:
                    AssemblyMethods.NextSibling(node);
                    break;
            }
        }

        public void OnRestoreToCADPositionPressed() {
            AssemblyMethods.RestoreToCADPosition(_infoPanel.CurrentlyDisplayedObject);
        }

        /// <summary>
        /// Async void, so the handler returns at the await. Once DetachNode completes, the panel
        /// switches to the new node and manipulation starts on that node rather than on the
        /// original.
        /// </summary>
        public async void OnDetachNodePressed() {
            GuideAssemblyNode newNode = await AssemblyMethods.DetachNode(_infoPanel.CurrentlyDisplayedNode);
            _infoPanel.ShowInfoForGuidesObject(newNode, false);
            GuidesManipulationHandler.ManipulateObject(newNode);
        }

        /// <summary>
        /// Only ghost-parent objects can receive a ghost; for any other object the press does
        /// nothing.
        /// </summary>
        public void OnAddGhostButtonPressed() {
            if (_infoPanel.CurrentlyDisplayedObject.IsGhostParent)
                GhostMethods.AddGhost(_infoPanel.CurrentlyDisplayedObject.AsGhostParent);
        }

        public void OnAddGhostOnPreviousStepPressed() {
            if (_infoPanel.CurrentlyDisplayedObject.IsGhostParent)
                GhostMethods.AddGhostOnPreviousStep(_infoPanel.CurrentlyDisplayedObject.AsGhostParent);
        }

        /// <summary>
        /// Applies to the panel's displayed assembly rather than to the displayed object.
        /// </summary>
        public void OnLinkAutomoversToggled(bool isOn) {
            GhostMethods.SetLinkAutomoversOn(_infoPanel.CurrentlyDisplayedAssembly, isOn);
        }

        public void OnMaximisePressed() {
            _infoPanel.CurrentlyDisplayedObject.AsMedia.Maximise();
        }

        public void OnHideSceneryToggled(bool isOn) {
            _infoPanel.CurrentlyDisplayedObject.AsAnimatedModel.SetHideScenerySetting(isOn);
        }

        /// <summary>
        /// The as casts produce null when the object is not that shape type, and that null is
        /// passed on to ShapeMethods unchanged.
        /// </summary>
        public void OnCycleShapeAnimationPressed() {
            ShapeMethods.CycleShapeAnimation(_infoPanel.CurrentlyDisplayedObject as GuideShape);
        }

        public void OnCycleArrowCurvaturePressed() {
            ShapeMethods.CycleArrowCurvature(_infoPanel.CurrentlyDisplayedObject as ArrowShape);
        }

        public void OnCycleHandSettingPressed() {
            ShapeMethods.CycleHandSetting(_infoPanel.CurrentlyDisplayedObject as HandShape);
        }

        /// <summary>
        /// Only opens the label input panel on the shape area; no label is created by this press.
        /// </summary>
        public void OnAddShapeLabelPressed() {
            _infoPanel.ShapeArea.SetShapeLabelInputPanelActive(true);
        }

        /// <summary>
        /// The label button is refreshed after removal so its state matches the shape.
        /// </summary>
        public void OnRemoveShapeLabelPressed() {
            ShapeMethods.RemoveShapeLabel(_infoPanel.CurrentlyDisplayedObject.AsShape);
            _infoPanel.ShapeArea.UpdateLabelButton();
        }

        public void OnEditShapeColorPressed() {
            _infoPanel.ShapeArea.SetColorPickerAreaActive(true);
        }

        /// <summary>
        /// The main scale toggle follows isOn with Locked mode. The per-axis handlers below always
        /// pass active: true with their single-axis mode, whatever isOn is.
        /// </summary>
        public void OnScaleShapeToggled(bool isOn) {
            _infoPanel.ShapeArea.SetScalingModeActive(isOn, TransformScaler.ScalingMode.Locked);
        }

        public void OnScaleShapeXToggled(bool isOn) {
            _infoPanel.ShapeArea.SetScalingModeActive(active: true, TransformScaler.ScalingMode.ScaleX);
        }

        public void OnScaleShapeYToggled(bool isOn) {
            _infoPanel.ShapeArea.SetScalingModeActive(active: true, TransformScaler.ScalingMode.ScaleY);
        }

        public void OnScaleShapeZToggled(bool isOn) {
            _infoPanel.ShapeArea.SetScalingModeActive(active: true, TransformScaler.ScalingMode.ScaleZ);
        }

        /// <summary>
        /// Used only by OnManipulationToggled. It mirrors OnAssembledStateToggled with false but
        /// skips EndManipulation, because manipulation is about to begin.
        /// </summary>
        private void SetDisassembled() {
            if (_infoPanel.CurrentlyDisplayedObject.IsGroup)
                AssemblyMethods.ToggleAssembledState(_infoPanel.CurrentlyDisplayedObject.AsGroup, false);
            else if (_infoPanel.CurrentlyDisplayedObject.IsAssemblyNode)
                AssemblyMethods.ToggleAssembledState(_infoPanel.CurrentlyDisplayedObject.AsAssemblyNode, false);
            AuthorMenuInfoPanel.Instance.OnAssembledStateChange(false);
        }

        /// <summary>
        /// Caches the singleton once for OnVisibilityToggled.
        /// </summary>
        private void Start() {
            _stepTracker = StepTracker.Instance;
        }

    }
}
