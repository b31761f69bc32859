/*
 * Pen tool that redraws a short two-point indicator line at its object's position every frame
 * while the object is active. Start supplies its name and slot position offset, with no rotation
 * offset.
 */
using System.Collections;
using UnityEngine;

namespace Tallafen.ProductionLayout
{
    public class Pen : LayoutTool
    {
        [SerializeField]
        private LineRenderer _lineRenderer;

        private readonly Vector3 POSITION_OFFSET = new Vector3(0.035f, -0.01f, 0.09f);
        private readonly Vector3 ROTATION_OFFSET = Vector3.zero;

        private const string NAME = "Pen";

        public override void SetToolActiveState(bool active)
        {
            base.SetToolActiveState(active);
            StartCoroutine(ShowIndicator());
        }

        private IEnumerator ShowIndicator()
        {
            // The do-while draws at least once, even when the call is a deactivation. The second
            // point sits 1 cm along the object's right axis and 1 cm along its up axis.
            do
            {
                _lineRenderer.SetPosition(0, ToolObject.transform.position);
                _lineRenderer.SetPosition(1, ToolObject.transform.position + ToolObject.transform.right * 0.01f + ToolObject.transform.up * 0.01f);
                yield return null;
            } while (ToolObject.activeSelf);
        }

        private void Start()
        {
            SetValues(NAME, POSITION_OFFSET, ROTATION_OFFSET);
        }
    }
}
