using System;
using System.Collections;
using UnityEngine;
using XR.General;

/// <summary>
/// Singleton for the management of Time and Motion Specific Licenses
/// </summary>
public class TimeAndMotionLicenseManager : MonoBehaviour
{
    // Members
    private LicensingManager _licensingManager = null;
    private bool _timeAndMotionLicenseAvailable = false;
    private bool _hasCheckedOutTimeAndMotionLicense = false;

    /// <summary>
    /// Readable Bool for if a time and motion license is available for the current session
    /// </summary>
    public bool TimeAndMotionLicenseAvailable { get { return _timeAndMotionLicenseAvailable; } }
    public bool HasCheckedOutTimeAndMotionLicense { get { return _hasCheckedOutTimeAndMotionLicense; } }

    /// <summary>
    /// Instance of the TimeAndMotionLicenseManager
    /// </summary>
    public static TimeAndMotionLicenseManager Instance { get { return _instance; } }
    private static TimeAndMotionLicenseManager _instance = new TimeAndMotionLicenseManager();
    private TimeAndMotionLicenseManager()
    {
        _licensingManager = BaseLicensingManager.Instance;

        // Availability is read once, at construction, and does not follow later licensing changes.
        _timeAndMotionLicenseAvailable = GetTimeAndMotionLicenseAvailability();
    }

    /// <summary>
    /// Try to get the time and motion license.
    /// </summary>
    public void TryGetTimeAndMotionLicense(Action<bool> TryGetLicenseCompleteCallback, IProgressIndicator progressPanel, IErrorDisplay errorPanel)
    {
        // When a licence is already held the callback runs synchronously, without showing the
        // progress panel or starting a coroutine.
        if (_hasCheckedOutTimeAndMotionLicense == false)
            _licensingManager.StartCoroutine(TryGetTimeAndMotionLicenseAsync(TryGetLicenseCompleteCallback, progressPanel, errorPanel));
        else
            TryGetLicenseCompleteCallback.Invoke(true);
    }

    /// <summary>
    /// Runs on the licensing manager's coroutine host, so it keeps running even if this object is
    /// inactive.
    /// </summary>
    public IEnumerator TryGetTimeAndMotionLicenseAsync(Action<bool> TryGetLicenseCompleteCallback, IProgressIndicator progressPanel, IErrorDisplay errorPanel)
    {
        progressPanel.ShowProgress("Acquiring Time and Motion License...");
        progressPanel.SetProgress(0f);

        yield return _licensingManager.GetTimeAndMotionLicense();

        // The licensing error is cleared once it is shown, so a later attempt does not show it
        // again.
        if (_licensingManager.IsTimeAndMotionLicense == false)
        {
            errorPanel.ShowError(title: "Time and Motion License", message: _licensingManager.Error);
            _licensingManager.ClearError();
        }

        progressPanel.SetProgress(1f);
        bool successfulLicenseCheckout = _licensingManager.IsTimeAndMotionLicense;
        if (successfulLicenseCheckout)
        {
            // Only a successful checkout is remembered, so a failed attempt is retried on the next
            // call.
            _hasCheckedOutTimeAndMotionLicense = true;
        }

        // The callback always runs, with false on failure, so callers can close their progress UI.
        TryGetLicenseCompleteCallback.Invoke(successfulLicenseCheckout);
        yield break;
    }

    /// <summary>
    /// Gets if the current session has a time and motion license available
    /// </summary>
    public bool GetTimeAndMotionLicenseAvailability()
    {        
        // With user-based licensing the licence must be reported as available; any other licensing
        // counts as available.
        bool timeAndMotionLicenseAvailable = false;

        // If we are using user based licensing
        if (_licensingManager.UserBasedLicensing)
        {
            // Only available if the licensing reports a time and motion license
            if (_licensingManager.IsTimeAndMotionAvailable)
            {
                timeAndMotionLicenseAvailable = true;
            }
        }
        // Otherwise treat this as a simulator license (or anything else)
        else
        {
            // Note, we treat all non user based license as a potential time and motion license
            timeAndMotionLicenseAvailable = true;
        }
        return timeAndMotionLicenseAvailable;
    }

    /// <summary>
    /// Confirm that we have a valid license for timeandmotion, and then 
    /// fire the onLicenseConfirmed action
    /// </summary>
    public void CheckLicenseBeforeAction(Action onLicenseConfirmed, IProgressIndicator progressPanel, IErrorDisplay errorPanel)
    {
        // onLicenseConfirmed runs only on success; on failure the error panel has already been
        // shown, and nothing else runs.
        TryGetTimeAndMotionLicense(
            (successful) =>
            {
                if (successful)
                {
                    onLicenseConfirmed.Invoke();
                }
            },
            progressPanel,
            errorPanel);
    }
}
