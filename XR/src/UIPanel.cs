/*
 * Registers each panel with UINavigationManager.Instance on Awake. Through OnEnable and OnDisable,
 * an enabled panel becomes the current one and the selection moves to its open or close target.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[System.Serializable]
public class UIPanel : MonoBehaviour
{
    [SerializeField]
    private Selectable SelectOnOpen;
    [SerializeField]
    private Selectable SelectOnClose;

    public Selectable DefaultSelectable { get { return SelectOnOpen; } }

    public void OnPanelOpened()
    {
        UINavigationManager.Instance.CurrentUIPanel = this;
        EventSystem.current.SetSelectedGameObject(SelectOnOpen.gameObject);
    }

    public void OnPanelClosed()
    {
        if(UINavigationManager.Instance != null)
        {
            UINavigationManager.Instance.CurrentUIPanel = null;
        }

        if(EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(SelectOnClose.gameObject);
        }
    }

    void Awake()
    {
        // Instance must already exist, so the manager's Awake has to run before any panel's Awake.
        UINavigationManager.Instance.ListOfUIPanels.Add(this);
    }

    void OnEnable()
    {
        OnPanelOpened();
    }

    void OnDisable()
    {
        OnPanelClosed();
    }
}
