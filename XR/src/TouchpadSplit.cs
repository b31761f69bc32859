/*
 * Touchpad division choices: horizontal split or full.
 */
using UnityEngine;

public enum TouchpadSplit
{
    Horizontal,
    Full
}
