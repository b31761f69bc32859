/*
 * Resizes the grid cells so that two columns fill the container width, and keeps the cell height.
 * The resize runs on enable. It runs again, after two end-of-frame waits, whenever Update sees the
 * value from GetActiveChildCount change.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using XR.Utility;

[RequireComponent(typeof(GridLayoutGroup))]
public class GridLayoutFitFixer : MonoBehaviour
{
    private GridLayoutGroup _gridLayout;
    private RectTransform _modelButtonContainer;
    /// <summary>
    /// Holds the last seen count, so that only one resize coroutine starts for each change.
    /// </summary>
    private int _activeChildCount = 0;

    private void OnEnable()
    {
        UpdateModelButtonGridLayout();
    }

    private void Update()
    {
        if (_activeChildCount != transform.GetActiveChildCount())
        {
            _activeChildCount = transform.GetActiveChildCount();
            StartCoroutine(UpdateGridLayoutNextFrame());
        }
    }

    public void UpdateModelButtonGridLayout()
    {
        if (_gridLayout == null) 
            _gridLayout = this.GetComponent<GridLayoutGroup>();
        if (_modelButtonContainer == null)
            _modelButtonContainer = _gridLayout.GetComponent<RectTransform>();

        if (_modelButtonContainer != null && _gridLayout != null)
        {
            float cellHeight = _gridLayout.cellSize.y;
            // Example: a width of 500 and horizontal spacing of 20 give cells 240 wide, two per
            // row with the gap between them.
            float cellWidth = (_modelButtonContainer.rect.width - _gridLayout.spacing.x) / 2;
            _gridLayout.cellSize = new Vector2(cellWidth, cellHeight);
        }
    }

    private IEnumerator UpdateGridLayoutNextFrame()
    {
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        this.UpdateModelButtonGridLayout();
    }
}
