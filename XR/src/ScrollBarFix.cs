using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Whenever the scrollbar's value changes, sends it a new pointer-up event built on the current
/// EventSystem, which ends the press immediately.
/// </summary>
[RequireComponent(typeof(Scrollbar))]
public class ScrollBarFix : MonoBehaviour
{
    Scrollbar _scrollbar;

    private void PointerUpOnSelect( float value )
    {
        _scrollbar.OnPointerUp(new PointerEventData(EventSystem.current));
    }

    private void Awake()
    {
        _scrollbar = GetComponent<Scrollbar>();

        _scrollbar.onValueChanged.AddListener(PointerUpOnSelect);
    }
}
