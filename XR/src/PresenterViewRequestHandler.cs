/*
 * Shows one pending view request row with the requester's text, and stores the reject and accept
 * callbacks passed to SetPresenterViewRequestHandler.
 */
using System;
using UnityEngine;
using TMPro;

public class PresenterViewRequestHandler : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI _requesterName = null;

    public Action RejectAction;

    public Action AcceptAction;

    public void SetPresenterViewRequestHandler(string requesterName, Action rejectAction, Action acceptAction)
    {
        _requesterName.text = requesterName;
        RejectAction = rejectAction;
        AcceptAction = acceptAction;
    }

    public void RejectRequest()
    {
        if(RejectAction != null)
            RejectAction();
        // The row destroys itself after running a callback, or even when none was set, so each row
        // answers at most once.
        Destroy(this.gameObject);
    }

    public void AcceptRequest()
    {
        if (AcceptAction != null)
            AcceptAction();
        Destroy(this.gameObject);
    }
}
