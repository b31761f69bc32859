/*
 * Shows a world-space label that marks a mesh selection as correct or incorrect with a tick or
 * cross sprite and a background colour. It is destroyed on a mode change, on return to title, or
 * when a loaded step is in a different task or is at or before the selection step. While alive, a
 * per-frame coroutine hides the canvas and the line whenever the mesh is hidden or inactive in the
 * hierarchy.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.CADLoad;

namespace Tallafen.Guides.Labels
{
    public class SelectionLabel : BaseLabelWorldSpace, IStepMonitor
    {
        [SerializeField, Header("Type Settings")] private Color _correctSelectionColor = default;
        [SerializeField] private Color _incorrectSelectionColor = default;
        [SerializeField] private Sprite _correctSelectionTick = default;
        [SerializeField] private Sprite _incorrectSelectionCross = default;

        public MeshNodeViewModel ParentMeshNode { get; private set; }

        private Guid _selectionStepId;

        /// <summary>
        /// Overwrites the base initialise to provide parentNode to label creation.
        /// </summary>
        /// <param name="parentNode">The parentNode of the label, required for label hiding</param>
        /// <param name="correctSelection">Whether or not this is a correct selection, false is incorrect</param>
        /// <param name="selectionStepId">The guid of the step containing the selection event this label references</param>
        /// <param name="overwriteName">Overwriteable name if the normal name does not make sense in the context</param>
        public void Initialise(MeshNodeViewModel parentNode, bool correctSelection, Guid selectionStepId, string overwriteName = "")
        {
            StepTracker.Instance.StartMonitoring(this);

            Type = correctSelection ? LabelType.CorrectSelection : LabelType.IncorrectSelection;
            ParentMeshNode = parentNode;

            Graphic.gameObject.SetActive(true);
            Graphic.sprite = correctSelection ? _correctSelectionTick : _incorrectSelectionCross;
            CanvasBackground.color = correctSelection ? _correctSelectionColor : _incorrectSelectionColor;

            // An empty overwriteName means the node name is used, with a leading "MESH_" removed,
            // so "MESH_Panel" shows as "Panel".
            if (overwriteName == "")
            {
                name = parentNode.name.StartsWith("MESH_") ? parentNode.name.Remove(0, 5) : parentNode.name;
            }
            else
            {
                name = overwriteName;
            }
            LabelText.text = name;

            Vector3 firstRaycastPoint = parentNode.LabelPoint;

            SetLabelPoints(firstRaycastPoint, parentNode.transform, parentNode.RendererBounds, parentNode.transform.lossyScale.x);

            // These subscriptions are removed again in OnDestroy.
            GuidesManager.Instance.OnModeChange += DestroyLabel;
            GuidesManager.Instance.OnReturnToTitle += DestroyLabel;

            _selectionStepId = selectionStepId;

            StartCoroutine(MonitorActiveState());
        }

        public void LoadAStep(Guid stepId)
        {
            Guid currentTaskId = StepTracker.Instance.CurrentTask;
            bool inDifferentTask = GuidesManager.Instance.DataManager.GetTaskId(_selectionStepId) != currentTaskId;
            // Loading the selection step itself counts as before. For example, with a selection
            // made on step S, loading S or an earlier step destroys the label, while a later step
            // in the same task keeps it.
            bool currentStepIsBefore = StepTracker.Instance.StepIsBefore(stepId, _selectionStepId) || (_selectionStepId == stepId);

            if (inDifferentTask || currentStepIsBefore)
            {
                DestroyLabel();
            }
        }

        public void UnloadAStep(Guid stepId) { }

        /// <summary>
        /// Rechecks visibility every frame; the loop exits once the component is disabled.
        /// </summary>
        private IEnumerator MonitorActiveState()
        {
            while (enabled)
            {
                Canvas.enabled = !ParentMeshNode.IsHidden && ParentMeshNode.gameObject.activeInHierarchy;
                LineRenderer.enabled = !ParentMeshNode.IsHidden && ParentMeshNode.gameObject.activeInHierarchy;
                yield return null;
            }
        }

        /// <summary>
        /// Unregisters from the step tracker and drops both GuidesManager subscriptions made in
        /// Initialise.
        /// </summary>
        private void OnDestroy()
        {
            StepTracker.Instance.StopMonitoring(this);
            GuidesManager.Instance.OnReturnToTitle -= DestroyLabel;
            GuidesManager.Instance.OnModeChange -= DestroyLabel;
        }
    }
}
