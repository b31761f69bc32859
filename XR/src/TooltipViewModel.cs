/*
 * Shows a tooltip after a delay and hides it after a set time, using two timestamps where 0 means
 * inactive. ShowTooltip sets the text and either starts the delay or, if the tooltip is already
 * visible, extends the display. Update fires each timer once, toggles the tooltip root and
 * rebuilds the parent layout. HideTooltip cancels both timers and disables the component until the
 * next ShowTooltip.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using XR.CADLoad;

public class TooltipViewModel : MonoBehaviour
{
  [Tooltip("The root object for displaying tooltips.")] [SerializeField]
  private GameObject toolTipRoot;

  [Tooltip("The tooltip text object.")] [SerializeField]
  private TextMeshProUGUI toolTipText;

  [SerializeField] private float tooltipDelayTime = 1.0f;
  [SerializeField] private float tooltipShowTime = 5.0f;

  private RectTransform _parentRectTransform;
  private float _tipDelayTime;
  private float _tipShowTime;

  // Hides the tooltip immediately and cancels any pending show
  public void HideTooltip()
  {
    try
    {
      _tipDelayTime = 0f;
      _tipShowTime = 0f;
      toolTipRoot.SetActive(false);
      enabled = false;
      LayoutRebuilder.ForceRebuildLayoutImmediate(_parentRectTransform);
    }
    catch (Exception ex)
    {
      Debug.LogError("Exception: " + ex.Message);
    }
  }

  public void ShowTooltipForMNVM(MeshNodeViewModel mnvm) {
    // For a renderer leaf node, the parent MeshNodeViewModel's name is shown if there is one;
    // otherwise the node's own name is used.
    if (mnvm.IsRendererLeafNode) {
      // we are looking at a single renderer leaf node, and want to display
      // the name of the parent mesh
      var mnvm_parent = mnvm.transform.parent.GetComponent<MeshNodeViewModel>();
      if (mnvm_parent != null) {
        ShowTooltip(mnvm_parent.name);
        return;        
      }
    }
    
    ShowTooltip(mnvm.name);
  }

  public void ShowTooltip(string tip)
  {
    // Null or empty text is ignored, leaving any pending or visible tooltip as it was.
    if (string.IsNullOrEmpty(tip))
    {
      return;
    }

    toolTipText.text = tip;
    if (toolTipRoot.activeInHierarchy)
    {
      _tipShowTime = Time.time + tooltipShowTime;
    }
    else
    {
      // Each call while hidden restarts the delay. With the default values, a tip appears 1 s
      // after the last call and hides 5 s after that.
      _tipDelayTime = Time.time + tooltipDelayTime;
    }

    enabled = true;
  }

  private void Awake()
  {
    // Requires a parent; its RectTransform is rebuilt whenever the tooltip toggles, so the layout
    // resizes around it.
    _parentRectTransform = transform.parent.GetComponent<RectTransform>();
  }

  private void Update()
  {
    if (_tipDelayTime > 0 && Time.time > _tipDelayTime)
    {
      _tipDelayTime = 0f;
      _tipShowTime = Time.time + tooltipShowTime;
      toolTipRoot.SetActive(true);

      LayoutRebuilder.ForceRebuildLayoutImmediate(_parentRectTransform);
    }

    if (_tipShowTime > 0 && Time.time > _tipShowTime)
    {
      _tipShowTime = 0f;
      toolTipRoot.SetActive(false);

      LayoutRebuilder.ForceRebuildLayoutImmediate(_parentRectTransform);
    }
  }
}
