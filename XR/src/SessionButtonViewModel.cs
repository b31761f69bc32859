/*
 * Button for one session in a list: Show fills the name and optional creator and enables the
 * button, Hide blanks both and disables it, and Selected hands the stored SessionData to
 * OnSelected.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using XR.External;

public class SessionButtonViewModel : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI sessionNameText = null;
    [SerializeField] private TextMeshProUGUI createdByText = null;

    public Action<SessionData> OnSelected;

    private ButtonBehaviour _button;
    private SessionData _sessionData;

    // Public
    public void Show(SessionData session)
    {
        _sessionData = session;
        sessionNameText.text = session.name;

        if (createdByText != null)
        {
            createdByText.text = session.creator;
        }

        // Button finds and caches its ButtonBehaviour on first use.
        Button.interactable = true;
    }

    public void Hide()
    {
        sessionNameText.text = "";

        if (createdByText != null)
        {
            createdByText.text = "";
        }

        Button.interactable = false;
    }

    // UI Events
    public void Selected()
    {
        // OnSelected is not null-checked, so a handler must be assigned before the button is
        // pressed.
        OnSelected(_sessionData);
    }

    // UI References
    private ButtonBehaviour Button
    {
        get
        {
            if (_button == null)
            {
                _button = GetComponent<ButtonBehaviour>();
            }

            return _button;
        }
    }
}
