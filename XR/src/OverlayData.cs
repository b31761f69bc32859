/*
 * Serializable overlay settings pairing a name and touchpad split with upper, lower and grip
 * materials and a grip rule.
 */
using UnityEngine;

[System.Serializable]
public struct OverlayData
{
    [SerializeField] public string overlayName;
    [SerializeField] public TouchpadSplit split;
    [SerializeField] public Material upperFull;
    [SerializeField] public Material lower;
    [SerializeField] public Material grip;
    [SerializeField] public GripOn gripOn;
}
