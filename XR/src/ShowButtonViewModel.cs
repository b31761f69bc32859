/*
 * Highlights a button under gaze by showing its back panel and border on gaze enter and hiding
 * them on exit; both start hidden. GetName returns the object's name.
 */
using UnityEngine;
using XR.General;

public class ShowButtonViewModel : MonoBehaviour, IGazeEnterExitHandler
{
    [SerializeField] private GameObject backPanel;
    [SerializeField] private GameObject border;

    public void OnGazeEnter(IGazeRay a)
    {
        backPanel.SetActive(true);
        border.SetActive(true);
    }

    public void OnGazeExit(IGazeRay a)
    {
        backPanel.SetActive(false);
        border.SetActive(false);
    }

    public string GetName()
    {
        return name;
    }

    // Start is called before the first frame update
    private void Start()
    {
        backPanel.SetActive(false);
        border.SetActive(false);
    }
}
