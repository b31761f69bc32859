/*
 * Drives a lobby UI with three panels (create a session, join a running one, open a saved one)
 * that gather a user name, a session name and settings, then hand the chosen session to a subclass
 * and load the MultiUser scene. Web calls run on BackgroundWorker threads that block on
 * WebClientManager tasks and write their results into shared fields. For each operation, a
 * coroutine polls a completion flag every frame, then updates buttons or shows errors on the main
 * thread. Session and profile lists are fetched again only when the server's checksum changes, and
 * are shown through fixed arrays of buttons paged by index. Start loads saved preferences and
 * server data, OnEnable reloads when the sign-in or host changes, and SaveCreateData writes names
 * and mute state back to PlayerPrefs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.Keyboard;
using XR.Utility;
using XRServer;
using XR.StartUp;
using Solrelia.InteractionMenu;
using System.ComponentModel;

/// <summary>
/// An abstract class to be used by the create and join lobby view panels.
/// </summary>
public abstract class BaseLobbyViewModel : MonoBehaviour
{
    [SerializeField] private StartUpManager _startUpManager;
    
    [SerializeField, Tooltip("The View Model for showing a progress bar.")] 
    private ProgressPanelViewModel progressPanelVM;

    [SerializeField, Tooltip("The View Model for showing an error panel.")] 
    private ErrorPanelViewModel errorPanelVM;

    [SerializeField, Tooltip("The View Model for showing a message panel.")] 
    private MessagePanelViewModel _messagePanelVM;

    [Header("Panel Selection")]
    [SerializeField] private ButtonBehaviour showCreateSessionButton;
    [SerializeField] private ButtonBehaviour showJoinSessionButton;
    [SerializeField] private ButtonBehaviour showSavedSessionsButton;

    [Header("Create A Session")]
    [SerializeField] private GameObject createView;
    [SerializeField] private TMP_InputField createUserName;
    [SerializeField] private TMP_InputField createSessionName;
    [SerializeField] private ButtonBehaviour createSessionButton;
    [SerializeField] private Toggle createAsLayoutToggle;

    [Header("Session Invites")]
    [SerializeField] private GameObject invitePanel;
    [SerializeField] private ButtonBehaviour inviteButton;
    [SerializeField] private TextMeshProUGUI inviteButtonText;
    [SerializeField] private TextMeshProUGUI invitePageText;
    [SerializeField] private TextMeshProUGUI inviteSelectionText;
    [SerializeField] private UserButtonViewModel[] inviteButtons;
    [SerializeField] private ButtonBehaviour invitePageBack;
    [SerializeField] private ButtonBehaviour invitePageNext;

    [Header("Join A Session")]
    [SerializeField] private GameObject joinView;
    [SerializeField] private TMP_InputField joinUserName;
    [SerializeField] private SessionButtonViewModel[] sessionButtons;
    [SerializeField] private ButtonBehaviour pageBack;
    [SerializeField] private ButtonBehaviour pageNext;
    [SerializeField] private GameObject loadingText;

    [Header("Open Saved Session")]
    [SerializeField] private GameObject savedView;
    [SerializeField] private TMP_InputField savedUserName;
    [SerializeField] private SessionButtonViewModel[] savedButtons;
    [SerializeField] private ButtonBehaviour savedPageBack;
    [SerializeField] private ButtonBehaviour savedPageNext;
    [SerializeField] private GameObject savedLoadingText;

    [Header("Collaboration Settings")]
    [SerializeField] private Toggle _createStartMutedToggle;
    [SerializeField] private Toggle _joinStartMutedToggle;
    [SerializeField] private Toggle _openStartMutedToggle;

    /// <summary>
    /// PlayerPrefs keys. USER_NAMES holds a single string that Start splits on commas, so a
    /// remembered name containing a comma comes back as two entries.
    /// </summary>
    private const string USER_NAMES = "MU.UserNames";
    private const string SESSION_NAME = "MU.SessionName";
    private const string START_MUTED = "MU.StartMuted";

    /// <summary>
    /// Remembered user names offered as keyboard suggestions. Start fills this list from
    /// PlayerPrefs and SaveCreateData writes it back.
    /// </summary>
    private readonly List<string> _userNames = new List<string>(50);
    /// <summary>
    /// Users picked in the invite panel. UpdateUserProfiles fills it with every profile on each new
    /// fetch, and CreateMultiUserSession sends their ids only when _isInviteAll is false.
    /// </summary>
    private readonly HashSet<UserProfile> _invitedUsers = new HashSet<UserProfile>();
    /// <summary>
    /// Shared by create, open-saved and server-data loads. Each caller adds its DoWork handler
    /// before RunWorkerAsync, and its monitor removes the handler afterwards; a handler left
    /// attached would run again on the next call. RunWorkerAsync throws if the worker is still
    /// busy, so these operations must not overlap.
    /// </summary>
    private readonly BackgroundWorker _worker = new BackgroundWorker();
    private readonly BackgroundWorker _joinRefreshWorker = new BackgroundWorker();
    private readonly BackgroundWorker _openSavedWorker = new BackgroundWorker();

    private AvatarData _avatarData;
    
    private string _userName;
    private string _userEmail;
    private string _serverHostName;
    private string _sessionName;

    // checksums from web calls
    private string _profilesChecksum = string.Empty;
    /// <summary>
    /// Each checksum starts empty, which forces the first refresh to fetch the full list. Later
    /// refreshes fetch only when the server returns a different, non-empty checksum.
    /// </summary>
    private string _runningChecksum = string.Empty;
    private string _savedChecksum = string.Empty;
    private string _allChecksum = string.Empty;

    /// <summary>
    /// Each flag is set in its worker's finally block and polled every frame by the matching
    /// monitor coroutine, so the coroutine ends even when the web call throws.
    /// </summary>
    private bool _hasWorkerCompleted;
    private bool _hasJoinWorkerCompleted;
    private bool _hasOpenSavedWorkerCompleted;
    private bool _isInviteAll;
    /// <summary>
    /// Last error written by whichever worker ran most recently; empty means success. Every web
    /// operation shares it, and ShowJoinView and ShowSavedView clear it before refreshing.
    /// </summary>
    private string _error;
    /// <summary>
    /// Port of the created or found session. The monitors treat only values above zero as usable.
    /// </summary>
    private int _port;
    private AvatarInfo _avatarInfo;
    private UserProfile[] _userProfiles;
    private SessionData[] _runningSessions;
    private SessionData[] _savedSessions;
    private SessionData[] _allSessions;
    private int _invitePage;
    /// <summary>
    /// One page index shared by the join list and the saved list. Each list's monitor resets it to
    /// zero after a fresh load.
    /// </summary>
    private int _sessionPage;
    private Guid _modelId;
    private string _experience;
    private bool _startMuted;
    /// <summary>
    /// Set at the end of Start. OnEnable does nothing until then, because Unity calls OnEnable
    /// before Start on first activation.
    /// </summary>
    private bool _initialised;

    /// <summary>
    /// Subclass hooks called just before the MultiUser scene loads. They receive the session name,
    /// port and avatar data; the five-argument create overload also gets the default layout's model
    /// id and experience name.
    /// </summary>
    protected abstract void SetCreateGlobalData(string sessionName, int port, AvatarData avatarData);
    protected abstract void SetCreateGlobalData(string sessionName, int port, AvatarData avatarData, Guid modelID, string experienceName);

    protected abstract void SetJoinGlobalData(string sessionName, int port, AvatarData avatarData);
    /// <summary>
    /// Receives the saved session's model id, which is Guid.Empty when none was stored, and its
    /// experience name.
    /// </summary>
    protected abstract void SetOpenGlobalData(string sessionName, int port, AvatarData avatarData, Guid modelId, string experience);

    public void ShowCreateView()
    {
        ShowCreateViewPanel();
    }

    public void ShowJoinView()
    {
        // Clearing _error first stops a failure left from an earlier operation from being reported
        // after this refresh.
        _error = string.Empty;

        showCreateSessionButton.interactable = true;
        showJoinSessionButton.interactable = false;
        showSavedSessionsButton.interactable = true;

        // Copies the shared user name into this panel's field; the field's value-changed listener
        // writes edits straight back to _userName.
        joinUserName.text = _userName;

        // Persists any edits made on the create panel before that panel is hidden.
        SaveCreateData();

        createView.SetActive(false);
        joinView.SetActive(true);
        savedView.SetActive(false);

        JoinRefresh();
    }

    public void ShowSavedView()
    {
        _error = string.Empty;

        showCreateSessionButton.interactable = true;
        showJoinSessionButton.interactable = true;
        showSavedSessionsButton.interactable = false;

        savedUserName.text = _userName;

        SaveCreateData();

        createView.SetActive(false);
        joinView.SetActive(false);
        savedView.SetActive(true);

        SavedRefresh();
    }

    public void Back()
    {
        // Saves before handing control back to StartUpManager, so names and mute state survive
        // leaving the lobby.
        SaveCreateData();

        _startUpManager.SetCurrentUIState(UIState.StartUp);
    }

    public void CreateSession()
    {
        // Either license allows creating. MonitorCreateSession later decides whether the result is
        // collaborative or comments-only.
        if (!BaseLicensingManager.Instance.CollaborationLicense && !BaseLicensingManager.Instance.CommentsLicense)
        {
            errorPanelVM.ShowError("Create Session", "Failed to Create Session.\n\nNo Collaboration License present.", true);
            return;
        }
        
        // Both validations run before the early return, so an invalid name of either kind raises
        // an error panel.
        bool isUserNameValid = IsUserNameValid();
        bool isSessionNameValid = IsSessionNameValid();

        if (!isUserNameValid || !isSessionNameValid)
        {
            Debug.LogWarning("User Name or Session Name contain invalid chars, returning before executing create session code");
            return;
        }

        progressPanelVM.ShowProgress("Creating session...");
        progressPanelVM.SetProgress(0);

        // The flag is reset before the worker starts, so the monitor cannot see a completion left
        // over from an earlier run.
        _hasWorkerCompleted = false;
        _worker.DoWork += CreateMultiUserSession;
        _worker.RunWorkerAsync();

        StartCoroutine(MonitorCreateSession());

        // Saves the entered names and mute state straight away, whatever the web call's outcome.
        SaveCreateData();
    }

    public void ShowInvitePanel()
    {
        // Opens on the first page and restores the label from the current selection state.
        _invitePage = 0;
        UpdateInviteButtons();
        if(_isInviteAll)
            inviteSelectionText.text = "Invite all users";
        else 
            inviteSelectionText.text = $"Invite {_invitedUsers.Count} Users";
        invitePanel.SetActive(true);
    }

    public void InvitePageBack()
    {
        // There is no bound check on the page index here. The back and next buttons are only
        // interactable when UpdateInviteButtons finds a page in that direction.
        --_invitePage;
        UpdateInviteButtons();
    }

    public void InvitePageNext()
    {
        ++_invitePage;
        UpdateInviteButtons();
    }

    public void InviteToggleAll(bool isSelected)
    {
        // UnionWith adds every fetched profile. The HashSet ignores duplicates, so selecting all
        // again does not grow the set.
        if (isSelected)
            _invitedUsers.UnionWith(_userProfiles);
        else
            _invitedUsers.Clear();

        UpdateInviteButtons();
        if(isSelected)
            inviteSelectionText.text = "Invite all users";
        else
            inviteSelectionText.text = "No users invited";
        _isInviteAll = isSelected;
    }

    public void InviteClose()
    {
        // After the panel closes, the invite button's label summarises the selection.
        invitePanel.SetActive(false);
        if(_isInviteAll)
            inviteButtonText.text = $"All Users";
        else
            inviteButtonText.text = $"{_invitedUsers.Count} Users";
    }

    public void JoinPageBack()
    {
        --_sessionPage;
        UpdateRunningSessionButtons();
    }

    public void JoinPageNext()
    {
        ++_sessionPage;
        UpdateRunningSessionButtons();
    }

    public void JoinRefresh()
    {
        // A refresh requested while the previous one is still running is ignored, so only one
        // RefreshRunningSessions handler is attached at a time.
        if (!_joinRefreshWorker.IsBusy)
        {
            // Buttons stay hidden and paging stays disabled until MonitorGetRunningSessions fills
            // them from the new result.
            foreach (var sessionButton in sessionButtons)
            {
                sessionButton.Hide();
            }
            pageBack.interactable = false;
            pageNext.interactable = false;
            loadingText.SetActive(true);

            _hasJoinWorkerCompleted = false;
            _joinRefreshWorker.DoWork += RefreshRunningSessions;
            _joinRefreshWorker.RunWorkerAsync();

            StartCoroutine(MonitorGetRunningSessions());
        }
    }

    public void SavedPageBack()
    {
        --_sessionPage;
        UpdateSavedSessionButtons();
    }

    public void SavedPageNext()
    {
        ++_sessionPage;
        UpdateSavedSessionButtons();
    }

    public void SavedRefresh()
    {
        if (!_openSavedWorker.IsBusy)
        {
            foreach (var sessionButton in savedButtons)
            {
                sessionButton.Hide();
            }
            savedPageBack.interactable = false;
            savedPageNext.interactable = false;
            savedLoadingText.SetActive(true);

            _hasOpenSavedWorkerCompleted = false;
            _openSavedWorker.DoWork += RefreshSavedSessions;
            _openSavedWorker.RunWorkerAsync();

            StartCoroutine(MonitorGetSavedSessions());
        }
        else
        {
            // If a fetch is already running, the list is only cleared; that fetch's monitor
            // repopulates it.
            foreach (var sessionButton in savedButtons)
            {
                sessionButton.Hide();
            }
        }
    }

    public void RefreshServerData()
    {
        StartCoroutine(LoadServerData());
    }

    public void SetJoinMutedState(bool isMuted)
    {
        // Keeps all three panels' mute toggles and the microphone start state in agreement. The
        // next SaveCreateData persists the value.
        _startMuted = isMuted;

        _createStartMutedToggle.isOn = _startMuted;
        _joinStartMutedToggle.isOn = _startMuted;
        _openStartMutedToggle.isOn = _startMuted;

        MenuRowMiscellaneous.Instance.SetMicrophoneEnabledStartState(!_startMuted);
    }

    private void ShowCreateViewPanel()
    {
        showCreateSessionButton.interactable = false;
        showJoinSessionButton.interactable = true;
        showSavedSessionsButton.interactable = true;

        createUserName.text = _userName;
        createSessionName.text = _sessionName;

        joinView.SetActive(false);
        // The layout toggle is shown only when a default layout exists. MonitorCreateSession
        // repeats the same check before using it.
        createAsLayoutToggle.gameObject.SetActive(ApplicationManager.Instance.HasDefaultLayout);
        createView.SetActive(true);
        savedView.SetActive(false);
    }

    private void SaveCreateData()
    {
        // Passes the current name to the list's Append extension with a limit of 50, then writes
        // all three preferences.
        _userNames.Append(_userName, 50);

        PlayerPrefs.SetString(SESSION_NAME, _sessionName);
        PlayerPrefs.SetString(USER_NAMES, _userNames.ToCSV());
        PlayerPrefs.SetInt(START_MUTED, _startMuted ? 1 : 0);
    }
    
    private bool IsUserNameValid()
    {
        // Shows the reason in the error panel and returns false so the caller aborts.
        if (!ValidateCustomName(_userName, "User Name", out var invalidReason))
        {
            errorPanelVM.ShowError("User Name Invalid", invalidReason, true);
            return false;
        }

        return true;
    }
    
    private bool IsSessionNameValid()
    {
        if (!ValidateCustomName(_sessionName, "Session Name", out var invalidReason))
        {
            errorPanelVM.ShowError("Session Name Invalid", invalidReason, true);
            return false;
        }
        
        return true;
    }

    /// <summary>
    /// Returns true if customName is valid. Otherwise false and returns the reason
    /// </summary>
    /// <param name="customName"></param>
    /// <param name="invalidReason"></param>
    /// <returns></returns>
    private bool ValidateCustomName(string customName, string customNameLabel, out string invalidReason)
    {
        // Null and empty are rejected first, so the IndexOfAny calls below always get a string.
        if (string.IsNullOrEmpty(customName))
        {
            invalidReason = $"{customNameLabel} can not be empty";
            return false;
        }

        // Checks against the platform's invalid file-name characters, then its invalid path
        // characters, and reports the first offending character found. For example, "a/b" is
        // rejected with a message naming "/", because "/" is in the file-name set.
        var invalidCharIndex = customName.IndexOfAny(Path.GetInvalidFileNameChars());
        if (invalidCharIndex >= 0)
        {
            invalidReason = $"{customNameLabel} can not contain the \"{customName[invalidCharIndex]}\" character";
            return false;
        }

        invalidCharIndex = customName.IndexOfAny(Path.GetInvalidPathChars());
        if (invalidCharIndex >= 0)
        {
            invalidReason = $"{customNameLabel} can not contain the \"{customName[invalidCharIndex]}\" character";
            return false;
        }

        invalidReason = "";
        return true;
    }
    
    /// <summary>
    /// Runs on _worker's thread, so the blocking .Result calls stall that thread rather than
    /// Unity's frame loop.
    /// </summary>
    private void CreateMultiUserSession(object sender, DoWorkEventArgs e)
    {
        try
        {
            bool isSameSessionFound = false;
            // Refreshes the full session list and looks for an exact, case-sensitive match on the
            // name, so an existing name is refused.
            RefreshAllSessions();
            for (int i = 0; i < _allSessions.Length; i++)
            {
                if (_allSessions[i].name == _sessionName)
                {
                    isSameSessionFound = true;
                    break;
                }
            }

            if (isSameSessionFound)
            {
                _error = "The session name has been used before. Please specify a unique name.";
            }
            else
            {
                string[] users = null;
                // Explicit ids are sent only for a partial selection. With invite-all set, or with
                // nobody chosen, users stays null and the _isInviteAll flag carries the choice.
                if (!_isInviteAll && _invitedUsers.Count > 0)
                {
                    int count = 0;
                    users = new string[_invitedUsers.Count];
                    foreach (var invitedUser in _invitedUsers)
                    {
                        users[count++] = invitedUser.Id.ToString();
                    }
                }
                (int port, string error) = Task.Run(() => WebClientManager.Instance.CreateSessionAsync(_userName, _sessionName, _isInviteAll, users)).Result;
                // The returned port and error become shared state that MonitorCreateSession reads
                // once the flag is set.
                _port = port;
                _error = error;
                if (port >= 0)
                {
                    Debug.Log("Session created with port: " + _port);
                }
            }
        }
        finally
        {
            // Set in finally so the monitor finishes even when a call throws.
            _hasWorkerCompleted = true;
        }
    }
    
    private void RefreshRunningSessions(object sender, DoWorkEventArgs e)
    {
        try
        {
            RefreshRunningSessions();
        }
        finally
        {
            _hasJoinWorkerCompleted = true;
        }
    }

    /// <summary>
    /// Fetches the checksum first, and fetches the full list only when needed. If the stored
    /// checksum is empty, it always fetches. With stored "A" and a new "A" or an empty one, the old
    /// array and _error are kept. With stored "A" and new "B", it fetches the list and stores "B".
    /// </summary>
    private void RefreshRunningSessions()
    {
        (string newChecksum, string _) = Task.Run(() => WebClientManager.Instance.GetRunningSessionsChecksumAsync()).Result;
        if (string.IsNullOrEmpty(_runningChecksum) || (!string.IsNullOrEmpty(newChecksum) && _runningChecksum != newChecksum))
        {
            _runningChecksum = newChecksum;
            (SessionData[] sessions, string error) = Task.Run(() => WebClientManager.Instance.GetRunningSessionsAsync()).Result;
            // The array and the error are replaced together from the same response.
            _runningSessions = sessions;
            _error = error;
        }
    }
    
    private void RefreshSavedSessions(object sender, DoWorkEventArgs e)
    {
        try
        {
            (string newChecksum, string _) = Task.Run(() => WebClientManager.Instance.GetSavedSessionsChecksumAsync(true)).Result;
            // Follows the same checksum rule as RefreshRunningSessions, keyed on _savedChecksum.
            if (string.IsNullOrEmpty(_savedChecksum) || (!string.IsNullOrEmpty(newChecksum) && _savedChecksum != newChecksum))
            {
                _savedChecksum = newChecksum;
                (SessionData[] sessions, string error) = Task.Run(() => WebClientManager.Instance.GetSavedSessionsAsync(true)).Result;
                _savedSessions = sessions;
                _error = error;
            }
        }
        finally
        {
            _hasOpenSavedWorkerCompleted = true;
        }
    }
    
    /// <summary>
    /// Used by CreateMultiUserSession for the duplicate-name check. It keeps its own checksum in
    /// _allChecksum, so it leaves the saved list's cache alone.
    /// </summary>
    private void RefreshAllSessions()
    {
        (string newChecksum, string _) = Task.Run(() => WebClientManager.Instance.GetSavedSessionsChecksumAsync(false)).Result;
        if (string.IsNullOrEmpty(_allChecksum) || (!string.IsNullOrEmpty(newChecksum) && _allChecksum != newChecksum))
        {
            _allChecksum = newChecksum;
            (SessionData[] sessions, string error) = Task.Run(() => WebClientManager.Instance.GetSavedSessionsAsync(true)).Result;
            _allSessions = sessions;
            _error = error;
        }
    }

    private IEnumerator MonitorCreateSession()
    {
        // Polls once per frame until the worker's finally block sets the flag. All UI work after
        // this loop runs on the main thread.
        while (!_hasWorkerCompleted)
        {
            yield return null;
        }
        
        progressPanelVM.SetProgress(1);

        // Detaching here means the next RunWorkerAsync on _worker runs only the handler its own
        // caller attaches.
        _worker.DoWork -= CreateMultiUserSession;
        
        // Success needs both an empty error and a positive port. Otherwise the error panel shows
        // whatever _error holds.
        if (string.IsNullOrEmpty(_error) && _port > 0)
        {
            // The name entered in the lobby overrides any name already in the avatar data.
            _avatarData.userName = _userName;

            // The toggle alone is not enough: the default layout must still exist at the moment
            // the session is created.
            if (createAsLayoutToggle != null && createAsLayoutToggle.isOn && ApplicationManager.Instance.HasDefaultLayout)
            {
                SetCreateGlobalData(_sessionName, _port, _avatarData, 
                    new Guid(ApplicationManager.Instance.DefaultLayoutModelID), 
                    ApplicationManager.Instance.DefaultLayoutExperienceName);
            }
            else
            {
                SetCreateGlobalData(_sessionName, _port, _avatarData);
            }

            // A collaboration license loads the scene at once. With only a comments license, the
            // user must close the message first, and the scene loads from the message's close
            // action.
            if (BaseLicensingManager.Instance.CollaborationLicense)
            {
                LoadMultiUserScene();
            }
            else if (BaseLicensingManager.Instance.CommentsLicense)
            {
                _messagePanelVM.SetCloseAction(() => { LoadMultiUserScene(); });
                _messagePanelVM.ShowMessage("Create Session", "Private Comment Session Created\n\nTo Create Collaborative Sessions, Purchase Collaboration License");
            }
        }
        else
        {
            errorPanelVM.ShowError("Create Session", "Failed to create session.\n" + _error, true);
        }
    }
    
    private IEnumerator MonitorOpenSavedSession()
    {
        // Mirrors MonitorCreateSession for saved sessions, waiting on the same _worker flag and
        // detaching CreateOrJoinSavedSession afterwards.
        while (!_hasWorkerCompleted)
        {
            yield return null;
        }
        
        progressPanelVM.SetProgress(1);

        _worker.DoWork -= CreateOrJoinSavedSession;

        if (string.IsNullOrEmpty(_error) && _port > 0)
        {
            _avatarData.userName = _userName;

            SetOpenGlobalData(_sessionName, _port, _avatarData, _modelId, _experience);

            if (BaseLicensingManager.Instance.CollaborationLicense)
            {
                LoadMultiUserScene();
            }
            else if (BaseLicensingManager.Instance.CommentsLicense)
            {
                _messagePanelVM.SetCloseAction(() => { LoadMultiUserScene(); });
                _messagePanelVM.ShowMessage("Open Saved Session", "Private Comment Session Created.\n\nTo Open Collaborative Sessions, Purchase Collaboration License.");
            }
        }
        else
        {
            errorPanelVM.ShowError("Open Saved Session", "Failed to open session.\n" + _error, true);
        }
    }

    private IEnumerator MonitorGetRunningSessions()
    {
        while (!_hasJoinWorkerCompleted)
        {
            yield return null;
        }

        progressPanelVM.SetProgress(1);

        _joinRefreshWorker.DoWork -= RefreshRunningSessions;
        loadingText.SetActive(false);

        if (string.IsNullOrEmpty(_error))
        {
            // A null or empty result leaves the buttons hidden by JoinRefresh, with paging still
            // disabled.
            if (_runningSessions != null && _runningSessions.Length > 0)
            {
                var maxSessions = sessionButtons.Length;
                // Shows only the first page. Example: with 4 buttons and 9 sessions, buttons 0–3
                // show sessions 0–3, and next is enabled because 9 is greater than 4.
                var numSessions = Mathf.Min(_runningSessions.Length, maxSessions);
                for (int index = 0; index < numSessions; ++index)
                {
                    sessionButtons[index].Show(_runningSessions[index]);
                }
                for (var index = numSessions; index < maxSessions; ++index)
                {
                    sessionButtons[index].Hide();
                }

                _sessionPage = 0;
                pageBack.interactable = false;
                pageNext.interactable = _runningSessions.Length > maxSessions;
            }
        }
        else
        {
            errorPanelVM.ShowError("Get Sessions", "Failed to obtain session list.\n" + _error, true);
        }
    }
    
    private IEnumerator MonitorGetSavedSessions()
    {
        while (!_hasOpenSavedWorkerCompleted)
        {
            yield return null;
        }

        progressPanelVM.SetProgress(1);

        _openSavedWorker.DoWork -= RefreshSavedSessions;
        savedLoadingText.SetActive(false);

        if (string.IsNullOrEmpty(_error))
        {
            // Same first-page fill as the running list, using savedButtons; it also resets the
            // shared _sessionPage.
            if (_savedSessions != null && _savedSessions.Length > 0)
            {
                var maxSessions = savedButtons.Length;
                var numSessions = Mathf.Min(_savedSessions.Length, maxSessions);
                for (int index = 0; index < numSessions; ++index)
                {
                    savedButtons[index].Show(_savedSessions[index]);
                }
                for (var index = numSessions; index < maxSessions; ++index)
                {
                    savedButtons[index].Hide();
                }

                _sessionPage = 0;
                savedPageBack.interactable = false;
                savedPageNext.interactable = _savedSessions.Length > maxSessions;
            }
        }
        else
        {
            errorPanelVM.ShowError("Get Saved Sessions", "Failed to obtain session list.\n" + _error, true);
        }
    }

    /// <summary>
    /// Fills one page of the fixed invite buttons. Example with 6 buttons and 14 profiles on page
    /// index 1: startIndex is 6 and numButtons is 8, so buttons 0–5 show profiles 6–11 and none are
    /// hidden.
    /// </summary>
    private void UpdateInviteButtons()
    {
        var maxButtons = inviteButtons.Length;
        var startIndex = maxButtons * _invitePage;
        var numButtons = _userProfiles.Length - startIndex;
        for (int index = 0; index < numButtons && index < maxButtons; ++index)
        {
            inviteButtons[index].Show(_userProfiles[index + startIndex], _invitedUsers.Contains(_userProfiles[index + startIndex]));
        }
        // Leftover buttons are hidden when numButtons is below the button count. On page index 2
        // of that example, numButtons is 2, so buttons 2–5 are hidden.
        for (var index = numButtons; index < maxButtons; ++index)
        {
            inviteButtons[index].Hide();
        }

        invitePageBack.interactable = _invitePage > 0;
        // numButtons counts every profile from startIndex onward, so it exceeds the button count
        // only when a further page exists. In the example, 8 is greater than 6 on page index 1,
        // but 2 is not on page index 2.
        invitePageNext.interactable = numButtons > maxButtons;

        // The page count rounds up, so 14 profiles on 6 buttons gives 3 pages and the text reads
        // "Page: 2 of 3" on page index 1.
        invitePageText.text = $"Page: {_invitePage + 1} of {(int)Mathf.Ceil((float)_userProfiles.Length / maxButtons)}";
    }

    /// <summary>
    /// Same paging arithmetic as UpdateInviteButtons, applied to _runningSessions and the shared
    /// _sessionPage.
    /// </summary>
    private void UpdateRunningSessionButtons()
    {
        var maxSessions = sessionButtons.Length;
        var startIndex = maxSessions * _sessionPage;
        var numSessions = _runningSessions.Length - startIndex;
        for (int index = 0; index < numSessions && index < maxSessions; ++index)
        {
            sessionButtons[index].Show(_runningSessions[index + startIndex]);
        }
        for (var index = numSessions; index < maxSessions; ++index)
        {
            sessionButtons[index].Hide();
        }

        pageBack.interactable = _sessionPage > 0;
        pageNext.interactable = numSessions > maxSessions;
    }
    
    /// <summary>
    /// Same paging arithmetic again, applied to _savedSessions and savedButtons.
    /// </summary>
    private void UpdateSavedSessionButtons()
    {
        var maxSessions = savedButtons.Length;
        var startIndex = maxSessions * _sessionPage;
        var numSessions = _savedSessions.Length - startIndex;
        for (int index = 0; index < numSessions && index < maxSessions; ++index)
        {
            savedButtons[index].Show(_savedSessions[index + startIndex]);
        }
        for (var index = numSessions; index < maxSessions; ++index)
        {
            savedButtons[index].Hide();
        }

        savedPageBack.interactable = _sessionPage > 0;
        savedPageNext.interactable = numSessions > maxSessions;
    }

    private void JoinSession(SessionData session)
    {
        // Joining requires the collaboration license; unlike create and open, a comments-only
        // license is refused here.
        if (!BaseLicensingManager.Instance.CollaborationLicense)
        {
            errorPanelVM.ShowError("Join Session", "Failed to Join Session.\n\nNo Collaboration License present.", true);
            return;
        }
        
        var isUserNameValid = IsUserNameValid();
        if (!isUserNameValid)
        {
            Debug.LogWarning("User Name contained invalid chars, returning before executing join session code");
            return;
        }
        
        _avatarData.userName = _userName;

        // No web call is needed, because the port comes straight from the chosen session entry.
        SetJoinGlobalData(session.name, session.port, _avatarData);

        SaveCreateData();
        LoadMultiUserScene();
    }
    
    protected void OpenSavedSession(SessionData session)
    {
        if (!BaseLicensingManager.Instance.CollaborationLicense && !BaseLicensingManager.Instance.CommentsLicense)
        {
            errorPanelVM.ShowError("Open Saved Session", "Failed to Open Saved Session.\nNo Collaboration License present.", true);
            return;
        }
        
        var isUserNameValid = IsUserNameValid();
        if (!isUserNameValid)
        {
            Debug.LogWarning("User Name contained invalid chars, returning before executing open saved session code");
            return;
        }
        
        progressPanelVM.ShowProgress("Opening saved session...");
        progressPanelVM.SetProgress(0);

        // The worker and MonitorOpenSavedSession both read these fields, so they are set before
        // the worker starts.
        _sessionName = session.name;
        // A missing model id maps to Guid.Empty. A non-empty value must be valid Guid text, or the
        // Guid constructor throws.
        _modelId = string.IsNullOrEmpty(session.savedModelId) ? Guid.Empty : new Guid(session.savedModelId);
        _experience = session.savedExperienceName;

        _hasWorkerCompleted = false;
        _worker.DoWork += CreateOrJoinSavedSession;
        _worker.RunWorkerAsync();
        
        // _hasWorkerCompleted was reset before the worker started, so the coroutine sees its
        // completion even if it finishes early.
        StartCoroutine(MonitorOpenSavedSession());

        SaveCreateData();
    }

    /// <summary>
    /// Reopens a saved session by reusing a running session with the same name, or by creating a
    /// new session when none is running.
    /// </summary>
    private void CreateOrJoinSavedSession(object sender, DoWorkEventArgs e)
    {
        try
        {
            bool isSessionFound = false;
            // Goes through the running list's checksum cache, which also updates what the join
            // panel will show.
            RefreshRunningSessions();
            for (int i = 0; i < _runningSessions.Length; i++)
            {
                if (_runningSessions[i].name == _sessionName)
                {
                    // A running session with the same name supplies its port, and no create call
                    // is made.
                    _port = _runningSessions[i].port;
                    isSessionFound = true;
                    break;
                }
            }

            if (!isSessionFound)
            {
                (int port, string error) = Task.Run(() => WebClientManager.Instance.CreateSessionAsync(_userName, _sessionName, false, null)).Result;
                _port = port;
                _error = error;
                if (port >= 0)
                {
                    Debug.Log("Session created with port: " + _port);
                }
            }
        }
        finally
        {
            _hasWorkerCompleted = true;
        }
    }

    private void UserToggled(UserProfile user, bool isOn)
    {
        if (isOn)
        {
            _invitedUsers.Add(user);
        }
        else
        {
            _invitedUsers.Remove(user);
        }

        // Any single toggle clears invite-all, even when every user ends up selected, so the label
        // then shows a count.
        _isInviteAll = false;
        inviteSelectionText.text = $"Invite {_invitedUsers.Count} Users";
    }

    private string AddDate(string textWithoutDate)
    {
        // Appends "_" plus today's date in ddMMMyyyy with the invariant culture, so month
        // abbreviations do not change with the device locale. Null or empty text is returned
        // unchanged.
        return string.IsNullOrEmpty(textWithoutDate) ? textWithoutDate : $"{textWithoutDate}_{DateTime.Now.ToString("ddMMMyyyy", CultureInfo.InvariantCulture)}";
    }

    private string RemoveDate(string textWithDate)
    {
        // Strips a trailing stamp in AddDate's format. The stamp is ten characters: "_", two day
        // digits, three month letters and four year digits. For "Teamwork" plus a stamp (length
        // 18), dateIndex is 8 and "Teamwork" is returned. Text that is too short, or whose last
        // ten characters don't parse, comes back unchanged.
        int dateIndex = textWithDate.Length - 10;
        if (dateIndex > 0 && DateTime.TryParseExact(textWithDate.Substring(dateIndex), "_ddMMMyyyy",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateTime))
        {
            return textWithDate.Substring(0, dateIndex);
        }

        return textWithDate;
    }

    private void KeyboardViewModel_KeyboardInvoked(KeyboardViewModel keyboardVM)
    {
        // Only concerned with suggestions for the username and session name text fields
        if (keyboardVM.InputField == createUserName || keyboardVM.InputField == joinUserName)
        {
            // Suggestions are set only when there are remembered names.
            if (_userNames.Count > 0)
            {
                keyboardVM.SetSuggestions(_userNames);
            }
        }
        else if (keyboardVM.InputField == createSessionName)
        {
            // The date is stripped while typing and re-added when this keyboard closes. The close
            // handler unsubscribes itself, so each invocation adds the date once.
            createSessionName.text = RemoveDate(createSessionName.text);
            keyboardVM.RefreshInputText();
            keyboardVM.KeyboardClosed += KeyboardVM_KeyboardClosed;
        }
    }
    
    private void KeyboardVM_KeyboardClosed(KeyboardViewModel keyboardVM)
    {
        createSessionName.text = AddDate(createSessionName.text);
        keyboardVM.KeyboardClosed -= KeyboardVM_KeyboardClosed;
    }

    public void SessionNameOnSelect()
    {
        // Select and end-edit mirror the keyboard path: the stamp is hidden while editing and
        // restored afterwards.
        createSessionName.text = RemoveDate(createSessionName.text);
    }

    public void SessionNameOnEndEdit()
    {
        createSessionName.text = AddDate(createSessionName.text);
    }

    private void GetDataFromWebService(object sender, DoWorkEventArgs e)
    {
        // Get the avatar settings and user profiles
        (AvatarInfo avatarInfo, string errorMessage) = Task.Run(() => WebClientManager.Instance.GetAvatarInfoAsync()).Result;
        _avatarInfo = avatarInfo;
        if(!string.IsNullOrEmpty(errorMessage))
            Debug.LogWarning($"Error in acquiring Collaboration avatar data, error = {errorMessage}");

        UpdateUserProfiles();
    }

    private void UpdateUserProfiles()
    {
        (string newChecksum, string _) = Task.Run(() => WebClientManager.Instance.GetUserProfilesChecksumAsync()).Result;
        // When the profile list is new, every user is invited and invite-all is set. An unchanged
        // checksum keeps the current selection.
        if (string.IsNullOrEmpty(_profilesChecksum) || (!string.IsNullOrEmpty(newChecksum) && _profilesChecksum != newChecksum))
        {
            _profilesChecksum = newChecksum;
            (UserProfile[] profiles, string error) = Task.Run(() => WebClientManager.Instance.GetUserProfilesAsync()).Result;
            _userProfiles = profiles;
            _error = error;
            if (_userProfiles != null)
            {
                _invitedUsers.Clear();
                _invitedUsers.UnionWith(_userProfiles);
            }
            _isInviteAll = true;
        }             
    }

    private IEnumerator LoadServerData()
    {
        // Waits on _worker.IsBusy rather than on a completion flag, because GetDataFromWebService
        // does not set one.
        _worker.DoWork += GetDataFromWebService;
        _worker.RunWorkerAsync();

        progressPanelVM.ShowProgress("Loading user names...");

        while (_worker.IsBusy)
        {
            yield return null;
        }

        progressPanelVM.SetProgress(1);

        _worker.DoWork -= GetDataFromWebService;
        
        // Copies the avatar settings from the server. When none arrived, it uses defaults: grey,
        // torso and head, with no eyewear or headwear.
        if (_avatarInfo != null)
        {
            _avatarData.colour = _avatarInfo.AvatarColour;
            // Any gender other than Female is treated as male.
            _avatarData.isMale = (_avatarInfo.Gender == AvatarGender.Female) ? false : true;
            _avatarData.eyewear = _avatarInfo.Eyewear;
            _avatarData.headwear = _avatarInfo.Headwear;
            _avatarData.body = _avatarInfo.Body;
        }
        else
        {
            _avatarData.colour = Color.grey;
            _avatarData.isMale = true;
            _avatarData.eyewear = AvatarEyewear.None;
            _avatarData.headwear = AvatarHeadwear.None;
            _avatarData.body = AvatarBody.Torso | AvatarBody.Head;
        }

        _avatarData.devicePlatform = DeviceManager.Instance.GetDevicePlatform();

        // The invite button is usable only when the last recorded error is empty.
        if (string.IsNullOrEmpty(_error))
        {
            inviteButton.interactable = true;
        }
        else
        {
            inviteButton.interactable = false;
            errorPanelVM.ShowError("Get User Profiles", "Failed to obtain user profiles.\n" + _error, true);
        }
    }

    private void LoadMultiUserScene()
    {
        // Switches the interaction menu into its connecting mode before loading the MultiUser
        // scene by name.
        InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.MultiUserConnecting);
        SceneManager.LoadScene("MultiUser");
    }

    private void Start()
    {
        // Order matters here: preferences and sign-in data are read before RefreshServerData and
        // ShowCreateViewPanel, which copies _userName and _sessionName into the input fields.
        var userNames = PlayerPrefs.GetString(USER_NAMES, string.Empty);
        if (!string.IsNullOrEmpty(userNames))
        {
            _userNames.AddRange(userNames.Split(','));
        }
        _startMuted = PlayerPrefs.GetInt(START_MUTED, 0) != 0;
        _createStartMutedToggle.isOn = _startMuted;
        _joinStartMutedToggle.isOn = _startMuted;
        _openStartMutedToggle.isOn = _startMuted;
        MenuRowMiscellaneous.Instance.SetMicrophoneEnabledStartState(!_startMuted);

        if (_sessionName == null)
        {
            // _sessionName is seeded only once. Removing and re-adding the date renews a stored
            // stamp to today's, and "Teamwork" is used when nothing was saved.
            _sessionName = AddDate(RemoveDate(PlayerPrefs.GetString(SESSION_NAME, "Teamwork")));
        }

        if (WebClientManager.Instance.IsSignedIn)
        {
            _userName = WebClientManager.Instance.UserName;
            _userEmail = WebClientManager.Instance.SignedInUserName;
        }
        else
        {
            _userName = string.Empty;
            _userEmail = string.Empty;
        }
        _serverHostName = WebClientManager.Instance.HostName;

        RefreshServerData();

        // These listeners keep the shared fields in step with whichever panel is being edited.
        createUserName.onValueChanged.AddListener((name) => _userName = name);
        createSessionName.onValueChanged.AddListener((name) => _sessionName = name);
        joinUserName.onValueChanged.AddListener((name) => _userName = name);
        savedUserName.onValueChanged.AddListener((name) => _userName = name);

        // Session and invite buttons call back into this class when they are picked or toggled.
        for (int index = 0; index < sessionButtons.Length; ++index)
        {
            sessionButtons[index].OnSelected = JoinSession;
        }

        for (int index = 0; index < savedButtons.Length; ++index)
        {
            savedButtons[index].OnSelected = OpenSavedSession;
        }

        for (int index = 0; index < inviteButtons.Length; ++index)
        {
            inviteButtons[index].Toggled = UserToggled;
        }

        ShowCreateViewPanel();

        // The saved-sessions panel is unavailable to signed-out users.
        if (!WebClientManager.Instance.IsSignedIn)
        { 
            showSavedSessionsButton.gameObject.SetActive(false);
        }

        // KeyboardInvoked is static, so OnDestroy must remove this handler.
        KeyboardViewModel.KeyboardInvoked += KeyboardViewModel_KeyboardInvoked;
        _initialised = true;
    }

    private void OnDestroy()
    {
        // Removes the listeners and the static keyboard handler, so a destroyed lobby is not
        // called back.
        createUserName.onValueChanged.RemoveAllListeners();
        createSessionName.onValueChanged.RemoveAllListeners();
        joinUserName.onValueChanged.RemoveAllListeners();
        savedUserName.onValueChanged.RemoveAllListeners();

        KeyboardViewModel.KeyboardInvoked -= KeyboardViewModel_KeyboardInvoked;
    }

    private void OnEnable()
    {
        if (!_initialised)
        {
            return;
        }

        // Keeps the previous identity and host so they can be compared after the current ones are
        // read.
        string currentUserEmail = _userEmail;
        string currentServerHostName = _serverHostName;
        _userName = WebClientManager.Instance.IsSignedIn ? WebClientManager.Instance.UserName : _userName = string.Empty;
        _userEmail = WebClientManager.Instance.IsSignedIn ? WebClientManager.Instance.SignedInUserName : _userEmail = string.Empty;
        _serverHostName = WebClientManager.Instance.HostName;

        // If the user has logged in/out or changed servers, refresh the data on the lobby
        if (currentUserEmail != _userEmail || currentServerHostName != _serverHostName)
        {
            RefreshServerData();
            // ShowCreateViewPanel copies the new user name into the create panel.
            ShowCreateViewPanel();
        }
    }
}
