using TMPro;
using UnityEngine;

/// <summary>
/// Writes "Version: " followed by Application.version into the attached TextMeshProUGUI at Start
/// and whenever inspector values are validated, also in edit mode.
/// </summary>
[RequireComponent( typeof(TextMeshProUGUI) )]
[ExecuteInEditMode]
public class VersionNumberTextDisplay : MonoBehaviour
{
    private void SetVersion()
    {
        GetComponent<TextMeshProUGUI>().text = string.Format("Version: {0}", Application.version);
    }

    void Start()
    {
        SetVersion();
    }

    private void OnValidate()
    {
        SetVersion();
    }
}
