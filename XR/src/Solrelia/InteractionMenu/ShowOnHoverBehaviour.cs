/*
 * Shows a set of objects while the pointer is over this element and hides them on exit. With a
 * linked Toggle on the same GameObject, they show only while it is on. Awake hides the objects
 * and, when linked, starts listening for toggle changes. The hover flag, the toggle state and a
 * one-shot exit block together decide visibility. Muting stops enter and exit from changing
 * visibility, but toggle changes and HideObjects still apply.
 */
namespace Solrelia.InteractionMenu { // open namespace

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


public class ShowOnHoverBehaviour : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField]
    private List<GameObject> _objectsToShow;
    [SerializeField]
    private bool _useLinkedToggle;
    [SerializeField]
    private bool _isHoveredOver;
    [SerializeField]
    private bool _isMuted;

    private Toggle _linkedToggle;
    private bool _toggleIsOn;
    /// <summary>
    /// Set when the toggle turns on during a hover, to swallow the extra exit event that follows.
    /// </summary>
    private bool _blockNextPointerExit;

    private void Awake()
    {
        if (_useLinkedToggle)
        {
            _linkedToggle = GetComponent<Toggle>();
            _linkedToggle.onValueChanged.AddListener(ToggleChanged);
            // Starts from the toggle's current state, since the listener only reports later
            // changes.
            _toggleIsOn = _linkedToggle.isOn;
        }
        SetObjectsActive(false);
    }

    private void ToggleChanged(bool isOn)
    {
        _toggleIsOn = isOn;
        // Toggle changes matter only during a hover, and they apply even when muted.
        if (_isHoveredOver)
        {
            if (_toggleIsOn)
            {
                SetObjectsActive(true);
                _blockNextPointerExit = true; // Block the next pointer exit trigger since a toggle causes an extra pointer exit trigger
            }
            else
            {
                SetObjectsActive(false);
            }
        }
    }

    public virtual void OnPointerEnter(PointerEventData eventData)
    {
        _isHoveredOver = true;
        if (!_isMuted)
        {
            // For example, with a linked toggle that is off, entering leaves the objects hidden.
            if (!_useLinkedToggle || _toggleIsOn)
            {
                SetObjectsActive(true);
            }
        }
    }

    public virtual void OnPointerExit(PointerEventData eventData)
    {
        // Swallows exactly one exit, leaving the hover flag true so a later toggle change still
        // applies.
        if (_blockNextPointerExit)
        {
            _blockNextPointerExit = false;
            return;
        }

        _isHoveredOver = false;
        if (!_isMuted)
        {
            SetObjectsActive(false);
        }
    }

    public void HideObjects()
    {
        SetObjectsActive(false);
    }

    void SetObjectsActive(bool active)
    {
        // A null list is allowed and simply shows nothing.
        if (_objectsToShow != null)
        {
            foreach (GameObject objectToShow in _objectsToShow)
            {
                objectToShow.SetActive(active);
            }
        }
    }
}
} // close namespace
