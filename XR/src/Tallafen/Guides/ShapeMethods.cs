/*
 * Menu actions for shapes: adding or removing a label keeps the shape's label text and
 * LabelManager in step. The cycle actions advance an enum setting to its next value with
 * NextEnumValue and then refresh the shape area's button text in AuthorMenuInfoPanel.
 */
using Tallafen.Guides.Labels;
using Tallafen.Guides.UI;
using UnityEngine;
using XR.Utility;

namespace Tallafen.Guides
{
    /// <summary>
    /// Contains the menu options for shapes.
    /// </summary>
    public static class ShapeMethods
    {
        public static void AddShapeLabel(GuideShape shape, string text)
        {
            // The text is stored on the shape before LabelManager creates the label, and removal
            // runs in the reverse order.
            shape.SetLabelText(text);
            LabelManager.Instance.AddShapeLabel(shape);
        }

        public static void RemoveShapeLabel(GuideShape shape)
        {
            LabelManager.Instance.DestroyShapeLabel(shape);
            shape.SetLabelText("");
        }

        public static void CycleShapeAnimation(GuideShape shape)
        {
            // Only arrows and symbols cycle their animation. Other shape types are left unchanged
            // and the button text is not refreshed.
            if (shape.Type == ShapeType.Arrow || shape.Type == ShapeType.Symbol)
            {
                shape.SetAnimation(EnumExtensions.NextEnumValue(shape.CurrentAnimation));
                AuthorMenuInfoPanel.Instance.ShapeArea.UpdateButtonText();
            }
        }

        public static void CycleArrowCurvature(ArrowShape shape)
        {
            shape.SetArrowCurvature(EnumExtensions.NextEnumValue(shape.CurrentCurvature));
            AuthorMenuInfoPanel.Instance.ShapeArea.UpdateButtonText();
        }

        public static void CycleHandSetting(HandShape handShape)
        {
            handShape.SetHandShape(EnumExtensions.NextEnumValue(handShape.HandType));
            AuthorMenuInfoPanel.Instance.ShapeArea.UpdateButtonText();
        }

        public static void SetShapeColor(AreaShape shape, Color color)
        {
            shape.SetColor(color);
        }
    }
}
