/*
 * Shows a screen-space label that marks a mesh selection as correct or incorrect, using a tick or
 * cross sprite and a background colour, and outlines the mesh in green. The label registers with
 * the step tracker and removes itself, along with the outline, as soon as any step other than its
 * selection step loads.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.CADLoad;

namespace Tallafen.Guides.Labels
{
    public class ScreenSpaceSelectionLabel : BaseLabelScreenSpace, IStepMonitor
    {
        [SerializeField, Header("Type Settings")] private Color _correctSelectionColor = default;
        [SerializeField] private Color _incorrectSelectionColor = default;
        [SerializeField] private Sprite _correctSelectionTick = default;
        [SerializeField] private Sprite _incorrectSelectionCross = default;

        public MeshNodeViewModel ParentMeshNode { get; private set; }

        private StepTracker _stepTracker;
        /// <summary>
        /// The step in which the selection was made; the label lives only while this step is the
        /// one loaded.
        /// </summary>
        private Guid _selectionStep;

        /// <summary>
        /// Overwrites the base initialise to provide parentNode to label creation.
        /// </summary>
        /// <param name="parentNode">The parentNode of the label, required for label hiding</param>
        /// <param name="correctSelection">Whether or not this is a correct selection, false is incorrect</param>
        /// <param name="overwriteName">Overwriteable name if the normal name does not make sense in the context</param>
        public void Initialise(MeshNodeViewModel parentNode, bool correctSelection, Guid step, string overwriteName = "")
        {
            _stepTracker = StepTracker.Instance;
            _stepTracker.StartMonitoring(this);

            Type = correctSelection ? LabelType.CorrectSelection : LabelType.IncorrectSelection;
            ParentMeshNode = parentNode;

            Graphic.gameObject.SetActive(true);
            Graphic.sprite = correctSelection ? _correctSelectionTick : _incorrectSelectionCross;
            CanvasBackground.color = correctSelection ? _correctSelectionColor : _incorrectSelectionColor;

            _selectionStep = step;

            // An empty overwriteName means the node's own name is used, with a leading "MESH_"
            // stripped, so "MESH_Bolt" becomes "Bolt".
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

            // The x component of the node's lossy scale serves as the scale factor.
            SetLabelPoints(firstRaycastPoint, parentNode.transform, parentNode.RendererBounds, parentNode.transform.lossyScale.x);

            ActiveOutlineEffects.Add(parentNode);
            // Draws a green outline of width 2 around the whole mesh.
            ActiveOutlineEffects.UpdateVisuals(parentNode, Color.green, 2, OutlineMode.OutlineAll);
        }

        public void LoadAStep(Guid stepId)
        {
            // Any other step, whether earlier or later, removes the outline and the label.
            if (stepId != _selectionStep)
            {
                ActiveOutlineEffects.Remove(ParentMeshNode);
                DestroyLabel();
            }
        }

        public void UnloadAStep(Guid stepId) { }

        /// <summary>
        /// Unregisters from the step tracker that Initialise added this label to.
        /// </summary>
        private void OnDestroy()
        {
            _stepTracker.StopMonitoring(this);
        }
    }
}
