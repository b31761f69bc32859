/*
 * How joined text pieces are separated: new line or full stop.
 */
using UnityEngine;

public enum TextJoinType
{
    NewLine,
    FullStop
}
