namespace Solrelia.Checklists { // open namespace

using UnityEngine;
using System;

/// <summary>
/// Colour and icon shown for one step status.
/// </summary>
[Serializable]
public class StepStatusIndicatorSettings
{
    public Color Color;
    public Sprite Sprite;
}

} // close namespace
