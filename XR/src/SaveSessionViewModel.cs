/*
 * Holds the answer to a save-session prompt: Show resets both flags and shows it, and each answer
 * sets HasAnswer, records the choice in IsSaved and hides the parent hierarchy, so callers can
 * poll HasAnswer.
 */
using UnityEngine;
using XR.Utility;

public class SaveSessionViewModel : MonoBehaviour
{
    public bool HasAnswer { get; private set; }
    public bool IsSaved { get; private set; }

    public void Show()
    {
        HasAnswer = false;
        IsSaved = false;
        gameObject.EnsureActive();
    }

    public void SaveSession()
    {
        IsSaved = true;
        HasAnswer = true;
        gameObject.DeactivateParentHierarchy();
    }

    public void DontSaveSession()
    {
        HasAnswer = true;
        gameObject.DeactivateParentHierarchy();
    }
}
