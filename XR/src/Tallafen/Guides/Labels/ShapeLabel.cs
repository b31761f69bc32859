/*
 * Shows a world-space label attached to a guide shape, displaying the shape's text and tracking it
 * through the base class. It is destroyed when labels are hidden or on return to title. Its canvas
 * and line follow the shape's active state each frame, and its alpha follows the shapes manager's
 * fade while a fade runs.
 */
using Tallafen.Guides.UI;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.Labels
{
    public class ShapeLabel : BaseLabelWorldSpace
    {
        public GuideShape PairedShape { get; private set; }

        private bool _isFading = false;

        /// <summary>
        /// Initialise function for the shapelabel, used in labelcontroller. Sets all required points for the
        /// line renderer and label.
        /// </summary>
        /// <param name="parentShape">The transform of the shape having the label attached.</param>
        public void Initialise(GuideShape parentShape)
        {
            Type = LabelType.Shape;
            PairedShape = parentShape;

            IsShapeLabel = true;

            LabelText.text = parentShape.Label;

            // The line point is the centre of the shape's bounds, stored relative to the first
            // child of the shape's transform.
            SetLabelPoints(parentShape.Bounds.center, parentShape.ActiveTransform.GetChild(0), parentShape.Bounds, parentShape.ActiveTransform.lossyScale.x);

            LabelsPanel.Instance.OnHideLabels += DestroyLabel;
            GuidesManager.Instance.OnReturnToTitle += DestroyLabel;
            ShapesManager.Instance.OnFadeCoroutineChange += FadingActionListener;

            StartCoroutine(MonitorActiveState());
        }

        /// <summary>
        /// A true value starts a fade coroutine, and a later false ends that coroutine's loop.
        /// </summary>
        private void FadingActionListener(bool isFading)
        {
            _isFading = isFading;
            if (isFading) { StartCoroutine(FadeCanvas()); }
        }

        /// <summary>
        /// The colours are captured once, then alpha tracks FadeProgress each frame. When the fade
        /// stops, alpha is reset to fully opaque.
        /// </summary>
        private IEnumerator FadeCanvas()
        {
            Color canvasBG = CanvasBackground.color;
            Color text = LabelText.color;

            while (_isFading)
            {
                CanvasBackground.color = new Color(canvasBG.r, canvasBG.g, canvasBG.b, ShapesManager.Instance.FadeProgress);
                LabelText.color = new Color(text.r, text.g, text.b, ShapesManager.Instance.FadeProgress);
                yield return null;
            }

            CanvasBackground.color = new Color(canvasBG.r, canvasBG.g, canvasBG.b, 1);
            LabelText.color = new Color(text.r, text.g, text.b, 1);
        }

        /// <summary>
        /// Mirrors the paired shape's active state every frame until the component is disabled.
        /// </summary>
        private IEnumerator MonitorActiveState()
        {
            while (enabled)
            {
                Canvas.enabled = PairedShape.IsCurrentlyActive;
                LineRenderer.enabled = PairedShape.IsCurrentlyActive;
                yield return null;
            }
        }

        /// <summary>
        /// Drops all three subscriptions made in Initialise.
        /// </summary>
        private void OnDestroy()
        {
            LabelsPanel.Instance.OnHideLabels -= DestroyLabel;
            GuidesManager.Instance.OnReturnToTitle -= DestroyLabel;
            ShapesManager.Instance.OnFadeCoroutineChange -= FadingActionListener;
        }
    }
}
