/*
 * Grip setting choices: never, always, or together with upper or lower.
 */
using UnityEngine;

public enum GripOn
{
    Never,
    Always,
    WithUpper,
    WithLower
}
