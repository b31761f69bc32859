using System;
using UnityEngine;

public class SharedAnchorManager : MonoBehaviour
{
    private const string NO_ANCHOR = "NoAnchor";

    // Reference to the anchor name -- called anchorId
    private string _anchorName = default;

    // Properties
    public string AnchorId => !Guid.TryParse(_anchorName, out Guid parsedGuid) || parsedGuid == Guid.Empty ? NO_ANCHOR : _anchorName; // If id isn't created return no anchor
    public static string DefaultAnchorId => NO_ANCHOR;
}
