/*
 * Invite row for one user: Show stores the profile, sets the toggle and the name and optional
 * email text, and shows the row; toggling raises Toggled with that profile and state; Hide blanks
 * the texts and hides the row.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.Utility;

[RequireComponent(typeof(Image))]
public class UserButtonViewModel : MonoBehaviour
{
    [SerializeField] private Toggle inviteToggle = null;
    [SerializeField] private TextMeshProUGUI userNameText = null;
    [SerializeField] private TextMeshProUGUI emailText = null;
    
    public Action<UserProfile, bool> Toggled;

    private UserProfile _userName;
    
    private void Awake()
    {
    }

    public void ToggleInvite(bool isOn)
    {
        // Toggled is null-checked, so a row nobody subscribed to does nothing.
        Toggled?.Invoke(_userName, isOn);
    }

    public void Show(UserProfile userName, bool isOn)
    {
        // Stored so later toggle events report the profile last shown.
        _userName = userName;
        inviteToggle.isOn = isOn;
        userNameText.text = userName.Email.EmailName();

        if (emailText != null)
        {
            emailText.text = userName.Email;
        }

        // Show
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        userNameText.text = "";

        if (emailText != null)
        {
            emailText.text = "";
        }

        // Hide
        gameObject.SetActive(false);
    }
}
