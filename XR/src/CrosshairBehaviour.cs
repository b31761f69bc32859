/*
 * Singleton handle that shows or hides the whole crosshair GameObject; the last instance to awake
 * becomes Instance.
 */
using UnityEngine;

public class CrosshairBehaviour : MonoBehaviour
{
    public static CrosshairBehaviour Instance { get; private set; }
    
    private void Awake()
    {
        Instance = this;
    }
    
    public void SetActiveState(bool active)
    {
        gameObject.SetActive(active);
    }
}
