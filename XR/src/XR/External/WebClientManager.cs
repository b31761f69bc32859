/*
 * Wraps the connection to one web service and keeps it as a static instance, which Create replaces
 * whenever the base URL changes, first checking in feature licenses and signing the old instance
 * out. Public methods build relative paths, hand-escaped form bodies or multipart uploads and pass
 * them to a few private helpers: GetXMLAsync for typed XML reads, GetTextAsync for text,
 * PostTextAsync for URL-encoded posts, DownloadToFileAsync for streaming to disk and
 * ExportExperienceFileAsync for experience uploads. Both HTTP clients share one handler and
 * therefore one cookie container. Most methods catch exceptions and return ErrorHandler's message
 * instead of throwing, and many return early while the manager is disabled.
 */
using Ionic.Zip;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Solrelia.Checklists;
using UnityEngine;
using UnityEngine.Networking;
using XR.General;
using XR.MetaData;
using XR.Utility;

namespace XR.External
{
  public class WebClientManager
  {
    public const string DEFAULT_TVP_URL = "https://solrelia.example";
    /// <summary>
    /// Content type for every PostTextAsync body and the OIDC sign-in body; callers build those
    /// bodies by hand as name=value pairs joined by '&amp;' and must escape the values themselves.
    /// </summary>
    private const string CONTENT_TYPE_URLENCODED = "application/x-www-form-urlencoded";
    /// <summary>
    /// Response header that TryReadCacheIDFromResponse reads; its first value must parse as a Guid
    /// or the Guid constructor throws into the caller's catch block.
    /// </summary>
    private const string RESPONSE_STRING_CACHE_ID = "X-Cache-ID";
    /// <summary>
    /// Downloads smaller than this (160 KiB) are copied in one CopyToAsync call with no progress in
    /// between, even when a progress sink is given.
    /// </summary>
    private const long SMALL_FILE_SIZE = 163840L;
    /// <summary>
    /// Above this size (2 MiB) the chunked readers read 32 KiB at a time instead of 16 KiB, which
    /// halves the number of reads and progress reports.
    /// </summary>
    private const long LARGE_BUFFER_THRESHOLD = 2097152L;
    /// <summary>
    /// Default request timeout in seconds. DownloadAllModelDataAsync bounds its call by the
    /// server's listing timeout within it.
    /// </summary>
    private const int TIMEOUT = 30;

    /// <summary>
    /// Resolves relative paths against BaseAddress. The private constructor, which is the only way
    /// to build an instance, replaces this field-initialised client with one built on the shared
    /// cookie handler.
    /// </summary>
    private HttpClient _client = new HttpClient();
    /// <summary>
    /// Client without a base address, used for absolute URLs by TestEndPoint (when useTVP is false)
    /// and by MakeDirectCallAsync.
    /// </summary>
    private HttpClient _clientUnbased = new HttpClient();
    /// <summary>
    /// Gate read by most request methods. CheckValidTVPAsync sets it from the result of its probe,
    /// and SetEnabled sets it directly.
    /// </summary>
    private bool _isEnabled = true;
    /// <summary>
    /// Only Create assigns this, so Instance stays null until Create has run at least once.
    /// </summary>
    private static WebClientManager _instance;
    /// <summary>
    /// The same container is handed to both clients through one handler, so a cookie stored from
    /// either client's responses is visible to IsSignedIn and SignOut.
    /// </summary>
    private CookieContainer _cookies = null;
    /// <summary>
    /// Stays Guid.Empty until TryReadCacheIDFromResponse finds the cache-ID header. After that it
    /// is kept for the life of this instance.
    /// </summary>
    private Guid _serverID = Guid.Empty;

    #region Public properties
    /// <summary>
    /// Null until Create has been called.
    /// </summary>
    public static WebClientManager Instance
    {
      get { return _instance; }
    }
    public bool IsEnabled
    {
      get => _isEnabled;
    }
    public string WebURL
    {
      // Uri formatting applies here, so a base URL with an empty path reads back with a trailing
      // '/'.
      get => _client.BaseAddress.ToString();
    }
    public string HostName
    {
      get => _client.BaseAddress.Host;
    }
    public Guid ServerID
    {
      get => _serverID;
    }
    #endregion

    #region Public properties
    /// <summary>
    /// Needs both at least one cookie in the shared container and a non-empty name recorded by
    /// SignInAsync. SignOut clears the name, which on its own is enough to make this false.
    /// </summary>
    public bool IsSignedIn
    {
      get { return _cookies.Count > 0 && !string.IsNullOrEmpty(SignedInUserName); }
    }
    /// <summary>
    /// Set only by a successful SignInAsync and cleared by SignOut. SignInOIDCAsync does not set
    /// it.
    /// </summary>
    public string SignedInUserName { get; private set; }

    public string UserName
    {
      // Returns an empty string when nobody is signed in; otherwise it returns the signed-in name
      // passed through EmailName.
      get { return SignedInUserName == null ? string.Empty : SignedInUserName.EmailName(); }
    }
    #endregion

    #region WebClientManager constructors
    /// <summary>
    /// Builds a single handler around a fresh cookie container and gives it to both clients, so
    /// cookies are shared between them. Both clients get the 30-second timeout.
    /// </summary>
    private WebClientManager(Uri baseAddress)
    {
      _serverID = Guid.Empty;
      _cookies = new CookieContainer();
      var handler = new HttpClientHandler()
      {
        CookieContainer = _cookies,
        UseCookies = true
      };
      _client = new HttpClient(handler);
      _client.Timeout = TimeSpan.FromSeconds(TIMEOUT);
      // Relative paths in this class resolve against this address under standard URI rules. A path
      // starting with '/' replaces the address's whole path, while one without keeps that path
      // when the address ends in '/'. For example, with a base ending in '/api/', '/Guides'
      // resolves at the host root but 'Guides' resolves under '/api/'.
      _client.BaseAddress = baseAddress;

      _clientUnbased = new HttpClient(handler);
      _clientUnbased.Timeout = TimeSpan.FromSeconds(TIMEOUT);
    }

    /// <summary>
    /// Creates a new instance only when none exists or the base address differs by Uri equality. An
    /// invalid URL throws from the Uri constructor before any state changes. The old instance is
    /// signed out before it is replaced, so its cookies for the old base address are marked
    /// expired. Returns whether a new instance was created.
    /// </summary>
    public static bool Create(string webURL)
    {
      var baseAddress = new Uri(webURL);
      var isChanged = false;
      if (_instance == null || _instance._client.BaseAddress != baseAddress)
      {
        isChanged = true;
        if (_instance != null)
        {
          // release licenses not released
          BaseLicensingManager.Instance.CheckInAllFeatureLicenses();
        }

        if (_instance != null && _instance.IsSignedIn)
        {
          _instance.SignOut();
        }
        _instance = new WebClientManager(baseAddress);
      }
      // Raised on every call, even when isChanged is false, so listeners hear about repeat calls
      // with the same URL as well.
      ApplicationManager.Instance.NotifyTVPConnectionChanged();
      return isChanged;
    }

    #endregion

    /// <summary>
    /// Probes the server with an empty POST to the base address itself. It counts as reachable only
    /// on a 200 with a positive Content-Length and a body that doesn't mention starting up; in that
    /// case it also records the server ID. It does not check _isEnabled first, so a successful
    /// probe can turn a disabled manager back on. Returns an empty string on success and a message
    /// otherwise.
    /// </summary>
    public async Task<string> CheckValidTVPAsync()
    {
      System.Net.Http.HttpResponseMessage response = null;
      var error = string.Empty;
      
      var isOK = false;
      try
      {
        response = await _client.PostAsync(string.Empty, new StringContent(string.Empty));
        // A missing Content-Length counts as -1, so a 200 reply without a length fails the probe
        // and reports the status message.
        var length = response.Content.Headers.ContentLength ?? -1;
        if ((response.StatusCode == HttpStatusCode.OK) && (length > 0))
        {
          error = await response.Content.ReadAsStringAsync();
          // A 200 body that mentions the server starting up is replaced by a service-unavailable
          // style message, and the probe fails.
          if (error.Contains("Setting up") || error.Contains("starting up"))
          {
            error = $"A network error was detected while attempting to connect to the {ApplicationManager.XR_PRODUCT_GROUP_NAME} Web Service:\n" +
                  $"The remote server returned an error: ({HttpStatusCode.ServiceUnavailable}) StartupInProgress.";
          }
          else
          {
            TryReadCacheIDFromResponse(response);
            isOK = true;
          }
        }
        else
        {
          error = $"Call failed with {response.StatusCode}. Please try again later.";
        }
      }
      catch (Exception ex)
      {
        // response is still null if PostAsync itself threw, so ErrorHandler then has no method,
        // URI or status to log.
        error = ErrorHandler(response, ex);
      }
      // Written on every path, including exceptions, so the latest probe alone decides IsEnabled.
      _isEnabled = isOK;
      return isOK ? string.Empty : error;
    }

    /// <summary>
    /// Disabling also signs out when signed in. The flag is set before that, and any exception from
    /// SignOut is swallowed, so the flag change always stands.
    /// </summary>
    public void SetEnabled(bool isEnabled)
    {
      _isEnabled = isEnabled;
      if (!isEnabled && IsSignedIn)
      {
        try
        {
          SignOut();
        }
        catch (Exception)
        {
        }
      }
    }

    /// <summary>
    /// Clears the name first, then marks every cookie stored for the base address as expired so
    /// later requests no longer send it. Cookies for other hosts reached through the unbased client
    /// are left as they are. Listeners are told afterwards.
    /// </summary>
    public void SignOut()
    {
      SignedInUserName = null;
      foreach (Cookie cookie in _cookies.GetCookies(_client.BaseAddress))
      {
        cookie.Expired = true;
      }
      ApplicationManager.Instance.NotifyTVPConnectionChanged();
    }

    /// <summary>
    /// Returns NotFound without sending anything while disabled. With useTVP the endpoint is
    /// relative to the base address; otherwise it must be an absolute URL for the unbased client.
    /// HEAD is the default, and useHead false sends GET instead.
    /// </summary>
    public async Task<HttpStatusCode> TestEndPoint(string endPoint, bool useTVP = true, bool useHead = true)
    {
      if (!_isEnabled)
      {
        return HttpStatusCode.NotFound;
      }
      var client = useTVP ? _client : _clientUnbased;
      System.Net.Http.HttpResponseMessage response = null;
      try
      {
        if (useHead)
        {
          response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, endPoint));
        }
        else
        {
          response = await client.GetAsync(endPoint);
        }
      }
      catch (Exception ex)
      {
        ErrorHandler(response, ex);
      }
      // SeeOther stands for no response at all. For example, a timeout leaves response null and
      // yields SeeOther, while a missing page yields the server's own 404.
      var result = response == null ? HttpStatusCode.SeeOther : response.StatusCode;
      Debug.Log($"[WebServer] EndPoint({endPoint}) = {result}");
      return result;
    }

    /// <summary>
    /// Sends a GET to an absolute URL through the unbased client, ignoring _isEnabled. Returns true
    /// only for status 200; exceptions are logged and give false.
    /// </summary>
    public async Task<bool> MakeDirectCallAsync(string url)
    {
      HttpResponseMessage response = null;
      try
      {
        response = await _clientUnbased.GetAsync(url);
        return response.StatusCode == HttpStatusCode.OK;
      }
      catch (Exception ex)
      {
        ErrorHandler(response, ex);
      }
      return false;
    }

    #region Preferences access methods

    /// <summary>
    /// The only GetXMLAsync call with readID set, so apart from CheckValidTVPAsync this is the one
    /// read that can record the server ID.
    /// </summary>
    public async Task<(Functionality[], string)> GetClientFunctionalityAsync()
    {
      return await GetXMLAsync<Functionality[]>("/ClientApp/Functionality", true);
    }

    public async Task<(Preference[], string)> GetPreferencesAsync()
    {
      // The machine value from ApplicationManager is placed into the path as is, without escaping.
      return await GetXMLAsync<Preference[]>($"/ClientApp/{ApplicationManager.Instance.Machine}/Preferences");
    }

    public async Task<(ServerSoftwareDataList, string)> GetServerSoftwareDataListAsync()
    {
      return await GetXMLAsync<ServerSoftwareDataList>("/ClientApp/ServerSoftware");
    }

    public async Task<(Feature[], string)> GetAvailableUserFeaturesAsync()
    {
      return await GetXMLAsync<Feature[]>("/License/UserFeatures");
    }

    public async Task<(OidcProvider[], string)> GetOIDCProvidersAsync()
    {
      return await GetXMLAsync<OidcProvider[]>("/ClientApp/OidcProviders");
    }

    public async Task<(AvatarInfo, string)> GetAvatarInfoAsync()
    {
      const string URL = "MultiUserSessions/avatar?email=";
      // The signed-in name is interpolated into the query without escaping. A null name
      // interpolates as nothing, giving a query that ends in 'email='.
      return await GetXMLAsync<AvatarInfo>($"{URL}{SignedInUserName}");
    }

    public async Task<(SessionData[], string)> GetRunningSessionsAsync()
    {
      const string URL = "MultiUserSessions/GetRunning";
      return await GetXMLAsync<SessionData[]>(URL);
    }

    public async Task<(List<LibraryComponentCategory>, string)> GetLibraryComponentCategoriesAsync()
    {
      var (result, error) = await GetXMLAsync<LibraryComponentCategoryPage>("/LibraryComponents/Categories?ContentCounts=true&HideCommon=false");
      // Unwraps the page. On any failure the page is null, so the list is null and the error text
      // is passed through.
      return (result?.LibraryComponentCategories, error);
    }

    public async Task<(ItemData, string)> RequestItemDataAsync(Guid id, string itemName)
    {
      // itemName is inserted into the path exactly as given.
      return await GetXMLAsync<ItemData>($"/binarymodels/{id}/{itemName}");
    }

    public async Task<(UserProfile[], string)> GetUserProfilesAsync()
    {
      const string URL = "/UserData/UserProfiles";
      return await GetXMLAsync<UserProfile[]>(URL);
    }
    #endregion

    #region Checklists access
    public async Task<(ChecklistIdentifier[], string)> GetAvailableChecklistsAsync()
    {
      const string URL = "MultiUserSessions/Templates?DataType=Checklist";
      var (result, error) = await GetXMLAsync<AvailableChecklists>(URL);
      // On failure the wrapper is null, so the null-conditional yields a null array alongside the
      // error text.
      return (result?.ChecklistIdentifiers, error);
    }

    public async Task<(ChecklistInstanceIdentifier[], string)> GetChecklistInstancesAsync(string sessionName)
    {
      const string PATH = "MultiUserSessions/TemplateInstances?DataType=Checklist&HasFile=True&SessionName=";
      // EscapeDataString keeps the session name from breaking the query; for example 'A&B' is sent
      // as 'A%26B'.
      var (result, error) = await GetXMLAsync<TemplateInstances>($"{PATH}{Uri.EscapeDataString(sessionName)}");
      return (result?.Instances, error);
    }
    #endregion

    #region Session related requests
    /// <summary>
    /// '&amp;withcommentsonly=true' is appended when commentedOnly is false and left off when it is
    /// true. Each returned session is decoded in place before the array is returned.
    /// </summary>
    public async Task<(SessionData[], string)> GetSavedSessionsAsync(bool commentedOnly)
    {
      const string URL = "MultiUserSessions/GetPrevious?getinfo=true";
      var (sessions, error) = await GetXMLAsync<SessionData[]>($"{URL}{(commentedOnly ? string.Empty : "&withcommentsonly=true")}");
      if (sessions != null)
      {
        foreach (var session in sessions)
        {
          // Decodes in place, so the returned array already holds the decoded text.
          session.DecodeStringContent();
        }
      }
      return (sessions, error);
    }

    public async Task<(SessionComment[], string)> GetCommentsAsync(string sessionName, Guid modelId)
    {
      // Guid.Empty leaves the model segment off, which lists comments for the whole session. Any
      // other id adds '/Model/{id}' to narrow the list to that model.
      var (comments, error) = await GetXMLAsync<SessionComment[]>(
        $"MultiUserSessions/CommentList/Session/{Uri.EscapeDataString(sessionName)}" +
        $"{(modelId == Guid.Empty ? string.Empty : $"/Model/{modelId}")}");

      if (comments != null)
      {
        foreach (var comment in comments)
        {
          // Comment text arrives HTML-encoded. For example, "&amp;" becomes "&". Empty text is
          // left as is.
          if (!string.IsNullOrEmpty(comment.Text)) comment.Text = WebUtility.HtmlDecode(comment.Text);
        }
      }
      return (comments, error);
    }

    /// <summary>
    /// Reads the comment info as an array and keeps only its first element. An empty or missing
    /// array gives null with the error text; commentId goes into the path unescaped. Non-empty text
    /// is HTML-decoded, as in GetCommentsAsync.
    /// </summary>
    public async Task<(SessionComment, string)> GetCommentAsync(string commentId)
    {
      var (comments, error) = await GetXMLAsync<SessionComment[]>($"MultiUserSessions/CommentInfo/{commentId}");
      var result = comments != null && comments.Length > 0 ? comments[0] : null;
      if ((result != null) && !string.IsNullOrEmpty(result.Text))
      {
        result.Text = WebUtility.HtmlDecode(result.Text);
      }
      return (result, error);
    }

    /// <summary>
    /// Uses only the first entry of the returned array, after SetExperienceReferences has run on
    /// it. An empty array or a failed call is logged and returns null. When the server replied 200
    /// with no entries, that error text is empty.
    /// </summary>
    public async Task<(CADFile, string)> GetCADFileAsync(Guid modelID, bool includeThumbnail)
    {
      // The bool is formatted by interpolation, so the query carries 'True' or 'False'.
      var (data, result) = await GetXMLAsync<CADFile[]>($"/Models/{modelID}/info?image={includeThumbnail}");
      if (data?.Length > 0)
      {
        data[0].SetExperienceReferences();
        return (data[0], string.Empty);
      }
      Debug.LogError($"GetCADFileAsync(${modelID}) Error: {result}");
      return (null, result);
    }
    #endregion


    #region Body Data listings

    /// <summary>
    /// Sends a GET relative to the base address and returns the body text on 200. Any other status
    /// leaves the content empty and sets an error naming the status; while disabled, nothing is
    /// sent. Success is signalled by an empty error, because a 200 with an empty body also returns
    /// empty content.
    /// </summary>
    public async Task<(string, string)> GetTextAsync(string url)
    {
      if (!_isEnabled)
      {
        return (string.Empty, "not enabled");
      }
      HttpResponseMessage response = null;
      string content = string.Empty;
      var error = string.Empty;
      try
      {
        response = await _client.GetAsync(url);
        if (response.StatusCode == HttpStatusCode.OK)
        {
          content = await response.Content.ReadAsStringAsync();
        }
        else
        {
          error = $"Error: the server {response.StatusCode}";
        }
      }
      catch (Exception ex)
      {
        error = ErrorHandler(response, ex);
      }
      return (content, error);
    }

    /// <summary>
    /// Chooses between two checksum endpoints by the flag and returns the raw text and error from
    /// GetTextAsync.
    /// </summary>
    public async Task<(string, string)> GetModelDataChecksumAsync(bool useMinimalChecksum)
    {
      return await GetTextAsync(useMinimalChecksum ? "models/checksum?includeexp=true" : "binarymodels?crc_only=true");
    }

    public async Task<(string, string)> GetUserProfilesChecksumAsync()
    {
      return await GetTextAsync("UserData/UserProfiles?crc_only=true");
    }

    public async Task<(string, string)> GetRunningSessionsChecksumAsync()
    {
      return await GetTextAsync("MultiUserSessions/GetRunning?crc_only=true");
    }

    /// <summary>
    /// Adds 'all=true&amp;' when commentedOnly is false. For example, false gives
    /// 'MultiUserSessions/GetPrevious?all=true&amp;getinfo=true&amp;crc_only=true' and true gives
    /// 'MultiUserSessions/GetPrevious?getinfo=true&amp;crc_only=true'.
    /// </summary>
    public async Task<(string, string)> GetSavedSessionsChecksumAsync(bool commentedOnly)
    {
      const string PATH = "MultiUserSessions/GetPrevious?";
      var url = $"{PATH}{(commentedOnly ? string.Empty : "all=true&")}getinfo=true&crc_only=true";
      return await GetTextAsync(url);
    }


    #endregion

    /// <summary>
    /// Declared async void, so callers can't await it or see its errors; the result reaches
    /// ApplicationManager only through SetDefaultLayoutDetails. Any reply shape other than the two
    /// accepted ones, including the empty content of a failed call, sets both details to empty
    /// strings.
    /// </summary>
    public async void GetDefaultLayoutAsync()
    {
      var (response, error) = await GetTextAsync("userdata/DefaultLayout");
      // Splits on both '=' and '&', so 'a=X&b=Y' gives four parts with the values at indexes 1 and
      // 3. A six-part reply (three pairs) also passes, but its third value is ignored.
      var parameterList = !string.IsNullOrEmpty(response) ?
        response.Split(new char[] { '=', '&' }) :
        new string[0];

      var isOK = parameterList.Length == 4 || parameterList.Length == 6;
      ApplicationManager.Instance.SetDefaultLayoutDetails(isOK ? parameterList[1] : string.Empty, isOK ? parameterList[3] : string.Empty);
    }

    /// <summary>
    /// Ignores _isEnabled. Returns null on a non-200 status or an exception, and exceptions are
    /// logged by ErrorHandler.
    /// </summary>
    public async Task<Texture2D> GetCompanyLogoAsync()
    {
      Texture2D tex = null;
      HttpResponseMessage response = null;
      try
      {
        response = await _client.GetAsync("userdata/companylogo.png");
        if (response.StatusCode == HttpStatusCode.OK)
        {
          // 2x2 is only a starting size; LoadImage resizes the texture to the decoded image.
          tex = new Texture2D(2, 2);
          tex.LoadImage(await response.Content.ReadAsByteArrayAsync());
        }
      }
      catch (Exception ex)
      {
        ErrorHandler(response, ex);
      }
      return tex;
    }

    /// <summary>
    /// Reads the anchor into memory using headers-first streaming, so progress can be reported
    /// while the body arrives. The buffer is sized from Content-Length, so data comes back only for
    /// a 200 with a known positive length; otherwise data stays null and the status is returned. If
    /// the request threw before headers arrived, the status stays ServiceUnavailable.
    /// </summary>
    public async Task<(HttpStatusCode, byte[])> DownloadWorldAnchorAsync(string name, IProgress<float> progress = null)
    {
      var returnCode = HttpStatusCode.ServiceUnavailable;
      HttpResponseMessage response = null;
      Stream content = null;
      byte[] data = null;
      try
      {
        response = await _client.GetAsync($"MultiUserSessions/Anchor/{name}", HttpCompletionOption.ResponseHeadersRead);
        returnCode = response.StatusCode;
        var length = response.Content.Headers.ContentLength ?? -1L;
        if ((response.StatusCode == HttpStatusCode.OK) && (length > 0))
        {
          // Reported before reading starts. The finally block always ends the progress at 1.0,
          // even when the download fails.
          progress?.Report(0.0f);
          content = await response.Content.ReadAsStreamAsync();
          data = new byte[length];
          // For example, a 3 MiB anchor is read 32 KiB at a time and a 1 MiB anchor 16 KiB at a
          // time.
          var chunkSize = length > LARGE_BUFFER_THRESHOLD ? 32768 : 16384;
          var readCount = 0L;
          while (readCount < length)
          {
            var remainder = length - readCount;
            // The last read is shortened to the bytes still expected so it never writes past the
            // end of data. For example, a length of 40000 with 16384-byte chunks reads 16384,
            // 16384, then 7232.
            if (remainder < chunkSize) chunkSize = (int)remainder;
            var bytesRead = await content.ReadAsync(data, (int)readCount, chunkSize);
            if (bytesRead == 0) break;
            readCount += bytesRead;
            progress?.Report(1.0f * readCount / length);
          }
        }
        else
        {
          Debug.LogWarning($"Failed to download file: {returnCode}");
        }
      }
      catch (Exception ex)
      {
        ErrorHandler(response, ex);
      }
      finally
      {
        content?.Dispose();
        progress?.Report(1.0f);
      }
      return (returnCode, data);
    }

    /// <summary>
    /// Fetches one listing page whose XML type comes from the query, then puts the selectables the
    /// query already holds first and this page's after them, so results build up page by page in
    /// order. If no page was obtained, the result carries only the error. CAD file pages get their
    /// experience references set before their selectables are taken.
    /// </summary>
    public async Task<ListingPageResult> DownloadSelectableDataPageAsync(BaseListingPageQuery query)
    {
      if (!_isEnabled)
      {
        return new ListingPageResult("not enabled");
      }
      var pageType = query.GetPageType();
      var error = string.Empty;
      System.Net.Http.HttpResponseMessage response = null;
      BaseSelectablesPage obtainedPage = null;
      try
      {
        response = await _client.GetAsync(query.GetPaginatedQueryURL());
        if (response.StatusCode == HttpStatusCode.OK)
        {
          // The page type is known only at run time, so the non-generic reader is used and its
          // result is cast.
          var page = await response.Content.ReadAsXMLAsync(pageType);
          obtainedPage = page as BaseSelectablesPage;
        }
        else
        {
          // The server's body is preferred as the error text. With no body, or no Content-Length
          // at all (null > 0 is false), a fixed message carrying the status is used instead.
          error = response.Content.Headers.ContentLength > 0 ?
            await response.Content.ReadAsStringAsync() :
            $"Failed to get client application preferences ({response.StatusCode})";
        }
      }
      catch (Exception ex)
      {
        error = ErrorHandler(response, ex);
      }
      // Covers an exception, a non-200 status, and a page of some other type. In the last case the
      // error is empty.
      if (obtainedPage == null)
      {
        return new ListingPageResult(error);
      }
      var cadFilesPage = obtainedPage as ListingPageCADFiles;
      if (cadFilesPage != null)
      {
        foreach (var cadFile in cadFilesPage.CADFiles)
        {
          cadFile.SetExperienceReferences();
        }
      }
      var selectables = new List<ModelListingSelectable>();
      if (query.SelectablesAlreadyOnPage != null)
      {
        selectables.AddRange(query.SelectablesAlreadyOnPage);
      }
      selectables.AddRange(obtainedPage.GetSelectables());
      // Total comes from the server's page, not from the merged count.
      return new ListingPageResult(selectables.ToArray(), obtainedPage.Total, query, error);
    }

    /// <summary>
    /// Saves the raw reply of a recursive folder listing, including read-only, all-user and
    /// orphaned folders with content counts, to fileName.
    /// </summary>
    public async Task DownloadProjectDataAsync(string fileName, IProgress<float> progress = null)
    {
      const string Get_ALL_PROJECT_LIST = "/userdata/folders?recursive=true&includereadonly=true&includeallusers=true&contentcounts=true" +
                                          "&IncludeOrphaned=true";
      await DownloadToFileAsync(Get_ALL_PROJECT_LIST, fileName, progress);
    }

    public async Task DownloadAllModelDataAsync(string fileName, IProgress<float> progress = null)
    {
      // The shared client's timeout can't change once it has sent a request, so the server's
      // timeout bounds this one call through a token (within the client's own timeout). A value
      // of 0 or less keeps the default.
      var timeoutInSeconds = PreferenceManager.Instance.ModelListingTimeoutSeconds;
      // Disposed when the method ends, which is after the awaited download has finished or failed.
      using var timeout = new System.Threading.CancellationTokenSource();
      if (timeoutInSeconds > 0)
      {
        Debug.Log($"[WebServer] Custom Model Listing Web Call Timeout value obtained, setting /models call timeout to {timeoutInSeconds} seconds");
        timeout.CancelAfter(TimeSpan.FromSeconds(timeoutInSeconds));
      }
      // The token reaches only GetAsync, which with headers-first completion returns once headers
      // arrive. So the limit bounds the wait for headers, not the later body copy. A cancellation
      // is caught inside DownloadToFileAsync, logged, and reported as -1 progress.
      await DownloadToFileAsync("models", fileName, progress, timeout.Token);
    }

    /// <summary>
    /// The callback runs after the download whether or not it succeeded, because this method
    /// ignores the success flag from DownloadToFileAsync.
    /// </summary>
    public async Task DownloadCADModelAsync(Guid id, string fileName, System.Action cacheDataCallback, IProgress<float> progress = null)
    {
      await DownloadToFileAsync($"binarymodels/{id}", fileName, progress);
      cacheDataCallback?.Invoke();
    }

    public async Task DownloadGuidesAsync(string fileName, IProgress<float> progress = null)
    {
      await DownloadToFileAsync("Guides", fileName, progress);
    }

    public async Task DownloadScanDataAsync(string fileName, IProgress<float> progress = null)
    {
      await DownloadToFileAsync("NonProc", fileName, progress);
    }

    public async Task DownloadPanoramicDataAsync(string fileName, IProgress<float> progress = null)
    {
      await DownloadToFileAsync("360Viewer", fileName, progress);
    }

    /// <summary>
    /// Uses the same 'NonProc/{id}' path as DownloadDocumentFileAsync and
    /// DownloadNonProcMediaAsync; of the three, only this one runs a callback afterwards.
    /// </summary>
    public async Task DownloadScanModelAsync(Guid id, string fileName, System.Action cacheDataCallback, IProgress<float> progress = null)
    {
      await DownloadToFileAsync($"NonProc/{id}", fileName, progress);
      cacheDataCallback?.Invoke();
    }

    public async Task DownloadPanoramaPackageAsync(Guid id, string fileName, System.Action cacheDataCallback, IProgress<float> progress = null)
    {
      await DownloadToFileAsync($"360Viewer/{id}", fileName, progress);
      cacheDataCallback?.Invoke();
    }

    public async Task DownloadDocumentDataAsync(string fileName, IProgress<float> progress = null)
    {
      await DownloadToFileAsync("NonProc?datatype=Document", fileName, progress);
    }

    public async Task DownloadDocumentFileAsync(Guid id, string fileName, IProgress<float> progress = null)
    {
      await DownloadToFileAsync($"NonProc/{id}", fileName, progress);
    }

    public async Task DownloadNonProcMediaAsync(Guid id, string fileName, IProgress<float> progress = null)
    {
      await DownloadToFileAsync($"NonProc/{id}", fileName, progress);
    }

    /// <summary>
    /// The overload with a name adds it as an extra path segment without escaping. The callback
    /// runs regardless of the outcome.
    /// </summary>
    public async Task DownloadExperienceAsync(Guid id, string name, string fileName, System.Action cacheDataCallback, IProgress<float> progress = null)
    {
      await DownloadToFileAsync($"Experiences/{id}/{name}", fileName, progress);
      cacheDataCallback?.Invoke();
    }

    public async Task DownloadExperienceAsync(Guid id, string fileName, System.Action cacheDataCallback, IProgress<float> progress = null)
    {
      await DownloadToFileAsync($"Experiences/{id}", fileName, progress);
      cacheDataCallback?.Invoke();
    }

    public async Task DownloadOutputAsync(Guid outputID, string fileName, System.Action cacheDataCallback, IProgress<float> progress = null)
    {
      await DownloadToFileAsync($"Output/{outputID}", fileName, progress);
      cacheDataCallback?.Invoke();
    }

    public async Task DownloadGuideAsync(Guid id, string fileName, System.Action cacheDataCallback, IProgress<float> progress = null)
    {
      await DownloadToFileAsync($"Guides/{id}", fileName, progress);
      cacheDataCallback?.Invoke();
    }

    /// <summary>
    /// The only download wrapper here that returns DownloadToFileAsync's success flag, so its
    /// callers can detect a failed or short download.
    /// </summary>
    public async Task<bool> DownloadCommentAsync(Guid commentId, string fileName, IProgress<float> progress = null)
    {
      return await DownloadToFileAsync($"MultiUserSessions/Comment/{commentId}", fileName, progress);
    }

    public async Task DownloadTemplateOriginalFileAsync(Guid templateID, string fileName, IProgress<float> progress = null)
    {
      await DownloadToFileAsync($"MultiUserSessions/Templates/{templateID}", fileName, progress);
    }

    public async Task DownloadTemplateInstanceFileAsync(Guid templateInstanceID, string fileName, IProgress<float> progress = null)
    {
      await DownloadToFileAsync($"MultiUserSessions/TemplateInstances/{templateInstanceID}", fileName, progress);
    }

    #region Export Data

    /// <summary>
    /// idOverride is a plain Guid here, so it always converts to a non-null Guid? and an Id part is
    /// always sent, Guid.Empty included.
    /// </summary>
    public async Task<SaveExperienceResponse> ExportFactoryLayoutAsync(Guid modelId, byte[] data, bool shouldOverwrite, string nameOverride, Guid idOverride)
    {
      return await ExportExperienceFileAsync(
        tallafenType: "FactoryLayout",
        fileName: "layout.tallafen",
        modelId: modelId,
        data: data,
        shouldOverwrite: shouldOverwrite,
        nameOverride: nameOverride,
        idOverride: idOverride);
    }


    public async Task<SaveExperienceResponse> ExportDesignReviewAsync(Guid modelId, byte[] data, bool shouldOverwrite, string nameOverride, Guid idOverride)
    {
      return await ExportExperienceFileAsync(
        tallafenType: "DesignReview",
        fileName: "designreview.tallafen",
        modelId: modelId,
        data: data,
        shouldOverwrite: shouldOverwrite,
        nameOverride: nameOverride,
        idOverride: idOverride);
    }


    /// <summary>
    /// No idOverride is passed, so no Id part is sent. The experience name is fixed to the type
    /// name.
    /// </summary>
    public async Task<SaveExperienceResponse> ExportWaypointExperienceAsync(Guid modelId, byte[] data, bool overwrite)
    {
      const string WAYPOINTS_NAME = "Waypoints";
      return await ExportExperienceFileAsync(
        tallafenType: WAYPOINTS_NAME,
        fileName: "waypoints.tallafen",
        modelId: modelId,
        data: data,
        shouldOverwrite: overwrite,
        nameOverride: WAYPOINTS_NAME);
    }

    /// <summary>
    /// Neither overwrite nor id is given, so both parts are left out of the upload.
    /// </summary>
    public async Task<SaveExperienceResponse> ExportConfigurationExperienceAsync(Guid modelId, byte[] data)
    {
      const string TYPE = "SwapConfiguration";
      return await ExportExperienceFileAsync(tallafenType: TYPE, fileName: "configuration.tallafen", modelId: modelId, data: data, nameOverride: TYPE);
    }

    #endregion

    #region Authentication
    /// <summary>
    /// Posts the credentials as a form body. Success records the name so IsSignedIn can become true
    /// and notifies listeners; any cookie from the reply is kept in the shared container. Returns
    /// an empty string on success and a message otherwise. A post that threw returns
    /// PostTextAsync's error, or a generic message when that error is empty.
    /// </summary>
    public async Task<string> SignInAsync(string name, string password)
    {
      if (!_isEnabled)
      {
        return "server not enabled";
      }
      var parameters = new StringBuilder();

      // EscapeDataString encodes '&', '=' and '+' inside the values, so a password such as 'a&b=c'
      // is sent as 'a%26b%3Dc' and can't split into extra fields.
      parameters.Append(Uri.EscapeUriString("Email") + "=" + Uri.EscapeDataString(name) + "&");
      parameters.Append(Uri.EscapeUriString("Password") + "=" + Uri.EscapeDataString(password));
      var (response, error) = await PostTextAsync("SignIn", parameters.ToString());
      var result = string.Empty;
      if (response != null)
      {
        var contentText = await response.Content.ReadAsStringAsync();
        var success = false;
        if (response.StatusCode == HttpStatusCode.OK)
        {
          // This is a substring match, so any 200 body containing 'successful' counts as a
          // sign-in. Any other body becomes part of the returned message.
          success = contentText.Contains("successful");
          if (success)
          {
            SignedInUserName = name;
            ApplicationManager.Instance.NotifyTVPConnectionChanged();
          }
        }
        if (!success)
        {
          Debug.Log($"Failed to sign in [{response.StatusCode}] {contentText}");
          result = $"Failed to sign in: {contentText}";
        }
      }
      else
      {
        result = string.IsNullOrEmpty(error) ? "Failed to sign in" : error;
      }
      return result;
    }

    #endregion
    #region Licensing

    /// <summary>
    /// Requests a machine license of the pro or free kind. A 200 gives the raw license bytes.
    /// Accepted (202) marks a license error and NoContent (204) marks the machine unregistered,
    /// both keeping the body text as the error; any other status wraps the body in a retry message.
    /// A post that threw copies its error.
    /// </summary>
    public async Task<LicenseResult> RequestLicenseAsync(string machineId)
    {
      var licenceType = ApplicationManager.Instance.IsProApp ? "pro" : "free";
      var parameters = new StringBuilder();
      parameters.AppendFormat($"MachineId={Uri.EscapeUriString(machineId)}&");
      parameters.AppendFormat($"LicenceType={licenceType}&");
      parameters.AppendFormat($"MachineType={ApplicationManager.Instance.Machine}&");
      parameters.Append($"UserName={Environment.UserName}");
      var (response, error) = await PostTextAsync("License/GetMachineLicenseFile", parameters.ToString());

      var result = new LicenseResult();
      if (response != null)
      {
        if (response.StatusCode == HttpStatusCode.OK)
        {
          var byteArray = await response.Content.ReadAsByteArrayAsync();
          result.license = byteArray;
        }
        else
        {
          var contentText = await response.Content.ReadAsStringAsync();
          result.error = contentText;
          if (response.StatusCode == HttpStatusCode.Accepted)
          {
            result.isLicenseError = true;
          }
          else if (response.StatusCode == HttpStatusCode.NoContent)
          {
            result.isUnregistered = true;
          }
          else
          {
            result.error = $"Call failed with {response.StatusCode}:\n{result.error}\nPlease try again later.";
          }
        }
      }
      else
      {
        result.error = error;
      }
      return result;
    }

    /// <summary>
    /// Any non-200 status with a fallback set retries once with the fallback and an empty fallback,
    /// so the chain stops after two requests. For example, feature 'A' with fallback 'B': a 404 for
    /// A returns whatever B yields. An exception returns a null response, which skips the fallback.
    /// </summary>
    public async Task<LicenseResult> RequestFeatureLicenseAsync(string machineId, string feature, string fallbackFeature = "")
    {
      var parameters = new StringBuilder();
      parameters.Append($"MachineId={Uri.EscapeUriString(machineId)}");
      parameters.Append($"&Feature={Uri.EscapeUriString(feature)}");

      var (response, error) = await PostTextAsync("License/GetMachineLicenseFeatureFile", parameters.ToString());

      var result = new LicenseResult();
      if (response != null)
      {
        if (response.StatusCode == HttpStatusCode.OK)
        {
          var byteArray = await response.Content.ReadAsByteArrayAsync();
          result.license = byteArray;
        }
        else
        {
          if (!string.IsNullOrEmpty(fallbackFeature))
          {
            // The recursive result is returned as is, so the status mapping below applies only to
            // the last request made.
            return await RequestFeatureLicenseAsync(machineId, fallbackFeature, string.Empty);
          }
          var contentText = await response.Content.ReadAsStringAsync();
          result.error = contentText;
          if (response.StatusCode == HttpStatusCode.Accepted)
          {
            result.isLicenseError = true;
          }
          else if (response.StatusCode == HttpStatusCode.NoContent)
          {
            result.isUnregistered = true;
          }
          else
          {
            result.error = $"Call failed with {response.StatusCode}:\n{result.error}\nPlease try again later.";
          }
        }
      }
      else
      {
        result.error = error;
      }
      return result;
    }

    /// <summary>
    /// Same status mapping and single fallback retry as RequestFeatureLicenseAsync, against the
    /// checkout endpoint.
    /// </summary>
    public async Task<LicenseResult> CheckoutUserLicenseFeatureFileAsync(string machineId, string feature, string fallbackFeature = "")
    {
      var parameters = new StringBuilder();
      parameters.Append($"MachineId={Uri.EscapeUriString(machineId)}");
      parameters.Append($"&Feature={Uri.EscapeUriString(feature)}");

      var (response, error) = await PostTextAsync("License/CheckoutUserLicenseFeatureFile", parameters.ToString());

      var result = new LicenseResult();
      if (response != null)
      {
        if (response.StatusCode == HttpStatusCode.OK)
        {
          var byteArray = await response.Content.ReadAsByteArrayAsync();
          result.license = byteArray;
        }
        else
        {
          if (!string.IsNullOrEmpty(fallbackFeature))
          {
            return await CheckoutUserLicenseFeatureFileAsync(machineId, fallbackFeature, string.Empty);
          }
          var contentText = await response.Content.ReadAsStringAsync();
          result.error = contentText;
          if (response.StatusCode == HttpStatusCode.Accepted)
          {
            result.isLicenseError = true;
          }
          else if (response.StatusCode == HttpStatusCode.NoContent)
          {
            result.isUnregistered = true;
          }
          else
          {
            result.error = $"Call failed with {response.StatusCode}:\n{result.error}\nPlease try again later.";
          }
        }
      }
      else
      {
        result.error = error;
      }
      return result;
    }

    /// <summary>
    /// Returns an empty string on 200. For Accepted or NoContent the body text is returned as is;
    /// other statuses wrap it in a retry message, and an exception returns the post error.
    /// </summary>
    public async Task<string> CheckinUserLicenseFeatureFileAsync(string featureCheckoutID, string featureCheckinKey)
    {
      var parameters = new StringBuilder();
      parameters.Append($"CheckoutId={Uri.EscapeUriString(featureCheckoutID)}");
      // The check-in key is sent only when it is non-empty; the checkout id is always sent.
      if (!string.IsNullOrEmpty(featureCheckinKey))
      {
        parameters.Append($"&CheckinKey={Uri.EscapeDataString(featureCheckinKey)}");
      }
      var (response, error) = await PostTextAsync("License/CheckinUserLicenseFeatureFile", parameters.ToString());

      var result = string.Empty;
      if (response != null)
      {
        if (response.StatusCode == HttpStatusCode.OK)
        {
          // return empty on no error
          return result;
        }
        var contentText = await response.Content.ReadAsStringAsync();
        result = contentText;
        if (response.StatusCode != HttpStatusCode.Accepted && response.StatusCode != HttpStatusCode.NoContent)
        {
          result = $"Call failed with {response.StatusCode}:\n{result}\nPlease try again later.";
        }
      }
      else
      {
        result = error;
      }
      return result;
    }

    /// <summary>
    /// Uses the same status mapping as RequestLicenseAsync. On 200 the body bytes become the
    /// renewed license.
    /// </summary>
    public async Task<LicenseResult> RetainUserLicenseFeatureFileAsync(string featureCheckoutID)
    {
      var (response, error) = await PostTextAsync("License/RetainCheckout", $"CheckoutId={Uri.EscapeUriString(featureCheckoutID)}");

      var result = new LicenseResult();
      if (response != null)
      {
        if (response.StatusCode == HttpStatusCode.OK)
        {
          var byteArray = await response.Content.ReadAsByteArrayAsync();
          result.license = byteArray;
        }
        else
        {
          var contentText = await response.Content.ReadAsStringAsync();
          result.error = contentText;
          if (response.StatusCode == HttpStatusCode.Accepted)
          {
            result.isLicenseError = true;
          }
          else if (response.StatusCode == HttpStatusCode.NoContent)
          {
            result.isUnregistered = true;
          }
          else
          {
            result.error = $"Call failed with {response.StatusCode}:\n{result.error}\nPlease try again later.";
          }
        }
      }
      else
      {
        result.error = error;
      }
      return result;
    }

    /// <summary>
    /// The key is always sent, even when empty. The status mapping matches the other license calls,
    /// but the body is appended to the post error instead of replacing it.
    /// </summary>
    public async Task<LicenseResult> CheckinRetainedUserLicenseFeatureFileAsync(string featureCheckoutID, string featureCheckinKey)
    {
      var parameters = new StringBuilder();
      parameters.Append($"CheckoutId={Uri.EscapeUriString(featureCheckoutID)}&");
      parameters.Append($"CheckinKey={Uri.EscapeDataString(featureCheckinKey)}");
      var (response, error) = await PostTextAsync("License/RetainCheckoutReturn", parameters.ToString());

      var result = new LicenseResult();
      // PostTextAsync returns a response only when nothing threw, so this is empty whenever
      // response is non-null, and the appended text is just the body. When response is null, this
      // holds the post's error.
      result.error = error;
      if (response != null)
      {
        if (response.StatusCode == HttpStatusCode.OK)
        {
          var byteArray = await response.Content.ReadAsByteArrayAsync();
          result.license = byteArray;
        }
        else
        {
          result.error = result.error + await response.Content.ReadAsStringAsync();
          if (response.StatusCode == HttpStatusCode.Accepted)
          {
            result.isLicenseError = true;
          }
          else if (response.StatusCode == HttpStatusCode.NoContent)
          {
            result.isUnregistered = true;
          }
          else
          {
            result.error = $"Call failed with {response.StatusCode}:\n{result.error}\nPlease try again later.";
          }
        }
      }
      return result;
    }


    /// <summary>
    /// Declared async void, so it returns to the caller before the post completes, and the caller
    /// can't await it or observe its outcome.
    /// </summary>
    public async void HeartbeatUserLicenseFeatureFileAsync(string featureCheckoutID)
    {
      var (response, error) = await PostTextAsync("License/HeartbeatUserLicenseFeatureFile", $"CheckoutId={Uri.EscapeUriString(featureCheckoutID)}");
      if (response != null && response.StatusCode != HttpStatusCode.OK)
      {
        if (string.IsNullOrEmpty(error))
        {
          error = await response.Content.ReadAsStringAsync();
        }
      }
    }

    /// <summary>
    /// Reports a license failure code and returns the server's reply text on 200. Any other
    /// outcome, including a non-200 reply, returns a fixed connection message rather than the
    /// post's own error.
    /// </summary>
    public async Task<string> LicenseErrorAsync(string machineId, int errorCode)
    {
      var parameters = new StringBuilder();

      var licenceType = ApplicationManager.Instance.IsProApp ? "pro" : "free";

      parameters.AppendFormat($"MachineId={Uri.EscapeUriString(machineId)}&");
      parameters.AppendFormat($"LicenceType={licenceType}&");
      parameters.AppendFormat($"MachineType={ApplicationManager.Instance.Machine}&");
      parameters.AppendFormat($"ErrorReason={errorCode}");

      var (httpResponseMessage, error) = await PostTextAsync("License/GetMachineLicenseFailure", parameters.ToString());
      if (httpResponseMessage != null && httpResponseMessage.StatusCode == HttpStatusCode.OK)
      {
        error = await httpResponseMessage.Content.ReadAsStringAsync();
      }
      else
      {
        error = "Could not connect to the Web Service - please try again later.";
      }
      return error;
    }

    #endregion

    #region Multi-user Sessions
    /// <summary>
    /// Starts a session valid for ten years from now, inviting either all users or the listed users
    /// (InviteAll takes precedence when set). On 200 the body is parsed as the session port; -1
    /// means failure. Conflict (409) gives a join-instead message, and other statuses give the body
    /// text or a generic message.
    /// </summary>
    public async Task<(int, string)> CreateSessionAsync(string userName, string sessionName, bool isAllUsers, string[] users)
    {
      if (!_isEnabled)
      {
        return (-1, "server not enabled");
      }
      var parameters = new StringBuilder();
      parameters.AppendFormat("name={0}&", Uri.EscapeDataString(sessionName));
      parameters.AppendFormat("creator={0}", Uri.EscapeDataString(userName));
      // ValidTo is local time formatted with seven fractional digits and the local UTC offset.
      parameters.AppendFormat("&ValidTo={0}", Uri.EscapeUriString(DateTime.Now.AddYears(10).ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz")));
      if (isAllUsers)
      {
        parameters.AppendFormat("&InviteAll=true");
      }
      else if ((users != null) && (users.Length > 0))
      {
        foreach (var user in users)
        {
          // Each invitee is sent as its own repeated InviteeUserId field.
          parameters.AppendFormat("&InviteeUserId={0}", Uri.EscapeUriString(user));
        }
      }
      var (response, error) = await PostTextAsync("MultiUserSessions/Start", parameters.ToString());
      var port = -1;
      if (response != null)
      {
        var contentText = await response.Content.ReadAsStringAsync();
        if (response.StatusCode == HttpStatusCode.OK)
        {
          port = int.Parse(contentText);
        }
        else if (response.StatusCode == HttpStatusCode.Conflict)
        {
          error = "The session could not be opened as it may currently be running - try to join the session";
        }
        else if (string.IsNullOrEmpty(error))
        {
          error = string.IsNullOrEmpty(contentText) ? "The session could not be created." : contentText;
        }
      }
      return (port, error);
    }

    /// <summary>
    /// Declared async void. It returns nothing and is skipped while disabled; the reply is read but
    /// no result or error reaches the caller.
    /// </summary>
    public async void NotifyConnectToSessionAsync(string id, string sessionName)
    {
      if (!_isEnabled)
      {
        return;
      }
      var parameters = new StringBuilder();
      parameters.AppendFormat("MachineId={0}&", Uri.EscapeDataString(id));
      parameters.AppendFormat("SessionName={0}", Uri.EscapeDataString(sessionName));
      var (response, error) = await PostTextAsync("MultiUserSessions/UserConnection", parameters.ToString());
      if (response != null)
      {
        var contentText = await response.Content.ReadAsStringAsync();
      }
    }

    /// <summary>
    /// An empty string means the session closed. A non-200 status returns the body or a fixed
    /// message, and a post that threw returns its error.
    /// </summary>
    public async Task<string> CloseSessionAsync(string sessionName)
    {
      if (!_isEnabled)
      {
        return "not enabled";
      }
      var (response, error) = await PostTextAsync("MultiUserSessions/Stop", $"name={Uri.EscapeDataString(sessionName)}");
      var result = string.Empty;
      if (response != null)
      {
        var contentText = await response.Content.ReadAsStringAsync();
        if (response.StatusCode != HttpStatusCode.OK)
        {
          result = !string.IsNullOrEmpty(contentText) ? contentText : "Failed to close session.";
        }
      }
      else
      {
        result = error;
      }
      return result;
    }
    #endregion

    /// <summary>
    /// Sends the session name and model id, plus the experience name when one is given. Returns
    /// PostTextAsync's error, which is empty on success. A non-200 status replaces it with the
    /// body, or with a fixed fallback message when the body is empty.
    /// </summary>
    public async Task<string> SaveSessionAsync(string sessionName, Guid modelId, string experienceName)
    {
      const string PATH = "MultiUserSessions/Save";
      if (!_isEnabled)
      {
        return "not enabled";
      }
      var parameters = new StringBuilder();
      parameters.AppendFormat($"{UnityWebRequest.EscapeURL("SessionName")}={Uri.EscapeDataString(sessionName)}");
      parameters.AppendFormat($"&{UnityWebRequest.EscapeURL("ModelId")}={UnityWebRequest.EscapeURL(modelId.ToString())}");
      if (!string.IsNullOrEmpty(experienceName))
      {
        parameters.AppendFormat($"&{UnityWebRequest.EscapeURL("ExperienceName")}={UnityWebRequest.EscapeURL(experienceName)}");
      }

      var (response, error) = await PostTextAsync(PATH, parameters.ToString());
      if (response != null)
      {
        if (response.StatusCode != HttpStatusCode.OK)
        {
          error = await response.Content.ReadAsStringAsync();
          if (string.IsNullOrEmpty(error))
          {
            error = "Failed to close session.";
          }
        }
      }
      return error;
    }

    #region Comment support
    /// <summary>
    /// Uses the same error pattern as SaveSessionAsync. The Guid is sent in its default hyphenated
    /// form.
    /// </summary>
    public async Task<string> DeleteCommentAsync(Guid commentID)
    {
      const string PATH = "MultiUserSessions/DeleteComments";
      var (response, error) = await PostTextAsync(PATH, $"Id={UnityWebRequest.EscapeURL(commentID.ToString())}");
      if (response != null)
      {
        if (response.StatusCode != HttpStatusCode.OK)
        {
          error = await response.Content.ReadAsStringAsync();
          if (string.IsNullOrEmpty(error))
          {
            error = "Failed to delete Comment";
          }
        }
      }
      return error;
    }
    #endregion

    /// <summary>
    /// Creates a template instance for a session and returns its id, parsed from the 200 body. An
    /// unparsable body gives Guid.Empty with an error quoting that body. Another status gives
    /// Guid.Empty with a fixed message, and a post that threw gives Guid.Empty with its error.
    /// </summary>
    public async Task<(Guid, string)> CheckoutNewTemplateInstanceAsync(Guid templateID, string templateName, string templateDescription, string sessionName)
    {
      var parameters = new StringBuilder();
      parameters.AppendFormat($"Name={UnityWebRequest.EscapeURL(templateName)}&");
      parameters.AppendFormat($"Description={UnityWebRequest.EscapeURL(templateDescription)}&");
      parameters.AppendFormat($"SessionName={Uri.EscapeDataString(sessionName)}");

      var (response, error) = await PostTextAsync($"MultiUserSessions/NewTemplateInstance/{templateID}", parameters.ToString());
      var result = Guid.Empty;
      if (response != null)
      {
        var content = await response.Content.ReadAsStringAsync();
        if (response.StatusCode == HttpStatusCode.OK)
        {
          if (!Guid.TryParse(content, out result))
          {
            error = $"Failed to checkout Checklist - invalid Guid returned ({content})";
          }
        }
        else
        {
          error = "Failed to checkout Checklist";
        }
      }
      return (result, error);
    }

    /// <summary>
    /// A non-200 status gives a fixed message that doesn't include the server's body. An exception
    /// gives the post error.
    /// </summary>
    public async Task<string> DeleteTemplateInstanceAsync(Guid templateInstanceID)
    {
      const string PATH = "MultiUserSessions/DeleteTemplateInstances";
      var (response, error) = await PostTextAsync(PATH, $"Id={UnityWebRequest.EscapeURL(templateInstanceID.ToString())}");
      if (response != null)
      {
        var content = await response.Content.ReadAsStringAsync();
        if (response.StatusCode != HttpStatusCode.OK)
        {
          error = "Failed to delete Checklist Instance";
        }
      }
      return error;
    }

    /// <summary>
    /// Requests a trial license for the given contact and machine. Returns empty on 200, a fixed
    /// message on any other status, and the post error on an exception.
    /// </summary>
    public async Task<string> RegisterAsync(string userName, string company, string email, string machineId, string machineName)
    {
      var parameters = new StringBuilder();
      parameters.AppendFormat($"{UnityWebRequest.EscapeURL("ContactName")}={UnityWebRequest.EscapeURL(userName)}&");
      parameters.AppendFormat($"{UnityWebRequest.EscapeURL("CompanyName")}={UnityWebRequest.EscapeURL(company)}&");
      parameters.AppendFormat($"{UnityWebRequest.EscapeURL("EmailAddress")}={UnityWebRequest.EscapeURL(email)}&");
      parameters.AppendFormat($"{UnityWebRequest.EscapeURL("MachineId")}={UnityWebRequest.EscapeURL(machineId)}&");
      parameters.AppendFormat($"{UnityWebRequest.EscapeURL("MachineDesc")}={UnityWebRequest.EscapeURL(machineName)}");

      var (response, error) = await PostTextAsync("License/RequestTrialLicense", parameters.ToString());
      if (response != null)
      {
        if (response.StatusCode != HttpStatusCode.OK)
        {
          var content = await response.Content.ReadAsStringAsync();
          error = "Failed to register";
        }
      }
      return error;
    }


    #region OIDC Handler

    /// <summary>
    /// Posts the id token as a form field, with the access token as a bearer header, and ignores
    /// _isEnabled. Any 200 counts as success whatever the body says. Unlike SignInAsync it neither
    /// records SignedInUserName nor notifies listeners, so IsSignedIn stays false after this call
    /// unless SignInAsync has set a name.
    /// </summary>
    public async Task<string> SignInOIDCAsync(string idToken, string accessToken, string userName)
    {
      HttpResponseMessage response = null;
      var error = string.Empty;
      try
      {
        var content = new StringContent($"{Uri.EscapeUriString("id_token")}=" +
          Uri.EscapeUriString(idToken), Encoding.UTF8, CONTENT_TYPE_URLENCODED);
        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "OidcSignIn"))
        {
          // The header is added to this single request, not to the client's defaults, so later
          // calls don't send the access token.
          request.Headers.Add("Authorization", "Bearer " + accessToken);
          request.Content = content;
          response = await _client.SendAsync(request);
          var contentMessage = await response.Content.ReadAsStringAsync();
          Debug.Log("[WebServer] OidcSignIn: response=" + contentMessage);
          if (response.StatusCode != HttpStatusCode.OK)
          {
            error = $"Call failed with {response.StatusCode}. Please try again later.";
          }
        }
      }
      catch (Exception ex)
      {
        error = ErrorHandler(response, ex);
      }
      return error;
    }

    #endregion

    #region Guide Exporting functionality

    /// <summary>
    /// Returns the guide name on 200, null while disabled, and an error string otherwise. A non-200
    /// reply without an exception returns an empty string, so callers must compare the result with
    /// guideName rather than test it for emptiness.
    /// </summary>
    public async Task<string> ExportGuideAsync(string guideId, byte[] data, string guideName, bool overwrite, string folderId, string layoutId)
    {
      if (!_isEnabled)
      {
        return null;
      }
      var returnCode = HttpStatusCode.ServiceUnavailable;
      HttpResponseMessage response = null;
      var error = string.Empty;
      try
      {
        var multiPartContent = new MultipartFormDataContent();
        multiPartContent.Add(new StringContent(guideName), "Name");
        multiPartContent.Add(new StringContent(guideId), "Id");
        multiPartContent.Add(new StringContent(overwrite.ToString()), "Overwrite");
        if (!string.IsNullOrEmpty(folderId))
        {
          multiPartContent.Add(new StringContent(folderId), "Folder");
        }
        if (!overwrite)
        {
          // layoutId is sent whenever overwrite is false. A null value there makes StringContent
          // throw ArgumentNullException, which ErrorHandler reports as an invalid call.
          multiPartContent.Add(new StringContent(layoutId), "Layout");
        }
        multiPartContent.Add(new ByteArrayContent(data), "file", "guide.tallafen");
        response = await _client.PostAsync("Guides", multiPartContent);
        returnCode = response.StatusCode;
        var contentRead = await response.Content.ReadAsStringAsync();
      }
      catch (Exception ex)
      {
        error = ErrorHandler(response, ex);
      }
      return returnCode == HttpStatusCode.OK ? guideName : error;
    }


    #endregion

    #region Upload functionality
    /// <summary>
    /// Uploads one image or video to the upload folder and returns the first file id from the JSON
    /// reply. An id that doesn't parse leaves Guid.Empty with no error text.
    /// </summary>
    public async Task<(Guid, string)> ExportNonProcMediaAsync(byte[] data, string mediaType)
    {
      if (!_isEnabled)
      {
        return (Guid.Empty, "not enabled");
      }
      HttpResponseMessage response = null;
      var uploadedMediaGuid = Guid.Empty;

      var error = string.Empty;
      try
      {
        var isVideo = mediaType == "PathAnalysisVideo";
        // Only 'PathAnalysisVideo' is treated as a video and named .mp4; every other type is named
        // 'Image_' plus the local day, month abbreviation, two-digit year and time, with a .png
        // extension.
        var mediaName = $"{(isVideo ? "PathAnalysisVideo" : "Image")}_" +
                        DateTime.Now.ToString("ddMMMyy-HHmmss") +
                        (isVideo ? ".mp4" : ".png");

        var multiPartContent = new MultipartFormDataContent();
        multiPartContent.Add(new StringContent("Self"), "UploadFolder");
        multiPartContent.Add(new StringContent(mediaType), "DataType");
        multiPartContent.Add(new ByteArrayContent(data), "file", mediaName);

        response = await _client.PostAsync("NonProc/Upload", multiPartContent);
        if (response.StatusCode == HttpStatusCode.OK)
        {
          var contentText = await response.Content.ReadAsStringAsync();
            if (!string.IsNullOrEmpty(contentText))
            {
              var result = GetUploadNonProcMediaResponseFromJSON(contentText);
              // An empty files list throws IndexOutOfRangeException, which the catch turns into
              // the generic exception message.
              Guid.TryParse(result.files[0].fileId, out uploadedMediaGuid);
            }
            else
            {
              error = "No content available";
            }
          }
        else
        {
          error = $"media export failed with code {response.StatusCode}";
        }
      }
      catch (Exception ex)
      {
        error = ErrorHandler(response, ex);
      }
      return (uploadedMediaGuid, error);
    }

    /// <summary>
    /// Works like ExportNonProcMediaAsync, but returns the status and, on failure, the body text
    /// instead of an id. It reads the same flag through IsEnabled.
    /// </summary>
    public async Task<(HttpStatusCode, string)> ExportImageAsync(byte[] data, string imageType)
    {
      if (!IsEnabled)
      {
        return (HttpStatusCode.ServiceUnavailable, "not available");
      }
      var returnCode = HttpStatusCode.ServiceUnavailable;
      HttpResponseMessage response = null;
      var error = string.Empty;
      // Only '360ViewerImage' gets the '360Image' prefix; any other type is named 'Image_'.
      var imageName = $"{(imageType == "360ViewerImage" ? "360Image" : "Image")}_" +
                      DateTime.Now.ToString("ddMMMyy-HHmmss") +
                      ".png";
      try
      {
        var multiPartContent = new MultipartFormDataContent();
        multiPartContent.Add(new StringContent("Self"), "UploadFolder");
        multiPartContent.Add(new StringContent(imageType), "DataType");
        multiPartContent.Add(new ByteArrayContent(data), "file", imageName);
        response = await _client.PostAsync("NonProc/Upload", multiPartContent);
        returnCode = response.StatusCode;
        var contentRead = await response.Content.ReadAsStringAsync();
        if (returnCode != HttpStatusCode.OK)
        {
          error = contentRead;
        }
      }
      catch (Exception ex)
      {
        error = ErrorHandler(response, ex);
      }
      return (returnCode, error);
    }

    public async Task<(HttpStatusCode, string)> UploadWorldAnchorAsync(string name, byte[] anchor)
    {
      if (!_isEnabled)
      {
        return (HttpStatusCode.ServiceUnavailable, "not enabled");
      }
      HttpResponseMessage response = null;
      var returnCode = HttpStatusCode.ServiceUnavailable;
      var error = string.Empty;
      try
      {
        var multiPartContent = new MultipartFormDataContent();
        multiPartContent.Add(new StringContent("Self"), "WorldAnchor");
        multiPartContent.Add(new ByteArrayContent(anchor), "file", "sharedanchor.dat");
        response = await _client.PostAsync($"MultiUserSessions/Anchor/{name}", multiPartContent);
        // The error is set only by exceptions, so a non-200 status comes back with empty error
        // text. After an exception the status stays ServiceUnavailable.
        returnCode = response.StatusCode;
      }
      catch (Exception ex)
      {
        error = ErrorHandler(response, ex);
      }
      return (returnCode, error);
    }

    /// <summary>
    /// Passes a null file name, so only comment.data can supply an attachment.
    /// </summary>
    public async Task<(Guid, string)> UploadCommentAsync(CommentData comment, bool shouldOverwrite)
    {
      return await UploadCommentAsync(comment, null, shouldOverwrite);
    }

    // Handle the upload of the specified file - make use of the CommentData to supply other session details
    // to form the comment metadata
    public async Task<(Guid, string)> UploadCommentAsync(CommentData comment, string fileName, bool shouldOverwrite)
    {
      // Builds the comment form from CommentData, sending optional fields only when they are
      // non-empty. In-memory data takes priority over a file path as the attachment. Returns the
      // new comment id parsed from a 200 body, or Guid.Empty with the reason phrase on any other
      // status.
      if (!_isEnabled)
      {
        return (Guid.Empty, "not enabled");
      }
      HttpResponseMessage response = null;
      var commentGuid = Guid.Empty;
      var error = string.Empty;
      FileStream fileStream = null;
      try
      {
        var multiPartContent = new MultipartFormDataContent();
        multiPartContent.Add(new StringContent(comment.sessionName), "SessionName");
        multiPartContent.Add(new StringContent(comment.modelId.ToString()), "ModelId");
        multiPartContent.Add(new StringContent("0,0,0"), "ModelRotation");

        multiPartContent.Add(new StringContent(string.IsNullOrEmpty(comment.displayOffset) ? "0,0,0" : comment.displayOffset), "DisplayOffset");
        // Read before the overwrite check, so BaseNetworkClientMain.Instance and its local user
        // must exist even for overwrites; a null there throws into the catch.
        var author = BaseNetworkClientMain.Instance.LocalUserBehaviour.AvatarData.userName;
        if (shouldOverwrite)
        {
          // Overwrite mode sends the existing id and flag and replaces the author with the
          // comment's own, so the original author is kept.
          multiPartContent.Add(new StringContent(comment.commentId.ToString()), "Id");
          multiPartContent.Add(new StringContent(shouldOverwrite.ToString()), "Overwrite");
          author = comment.author;
        }
        multiPartContent.Add(new StringContent(author), "Author");
        if (!string.IsNullOrEmpty(comment.componentInstance))
        {
          multiPartContent.Add(new StringContent(comment.componentInstance), "ComponentInstanceId");
        }
        if (!string.IsNullOrEmpty(comment.type))
        {
          multiPartContent.Add(new StringContent(comment.type), "CommentType");
        }
        if (!string.IsNullOrEmpty(comment.text))
        {
          multiPartContent.Add(new StringContent(comment.text), "CommentText");
        }
        if (!string.IsNullOrEmpty(comment.userPosition))
        {
          multiPartContent.Add(new StringContent(comment.userPosition), "UserPosition");
        }
        if (!string.IsNullOrEmpty(comment.userRotation))
        {
          multiPartContent.Add(new StringContent(comment.userRotation), "UserRotation");
        }
        if (!string.IsNullOrEmpty(comment.modelPosition))
        {
          multiPartContent.Add(new StringContent(comment.modelPosition), "ModelPosition");
        }
        if (!string.IsNullOrEmpty(comment.experienceName))
        {
          multiPartContent.Add(new StringContent(comment.experienceName), "ExperienceName");
        }
        if (!string.IsNullOrEmpty(comment.PlacementType))
        {
          multiPartContent.Add(new StringContent(comment.PlacementType), "PlacementType");
        }
        if (comment.data != null)
        {
          // The part is named from the type and extension; for example type 'Photo' with extension
          // 'png' gives 'Photo.png'.
          multiPartContent.Add(new ByteArrayContent(comment.data), "file", comment.type + "." + comment.fileExtension);
        }
        else if (fileName != null)
        {
          fileStream = File.OpenRead(fileName);
          // A file on disk goes under the part name 'document', not 'file', with only its file
          // name and no directory.
          multiPartContent.Add(new StreamContent(fileStream), "document", Path.GetFileName(fileName));
        }

        response = await _client.PostAsync("MultiUserSessions/Comment", multiPartContent);
        if (response.StatusCode == HttpStatusCode.OK)
        {
          // extract a result from the content to retrieve the document guid etc
          var commentGuidString = await response.Content.ReadAsStringAsync();
          if (commentGuid == Guid.Empty)
          {
            // A 200 body that isn't a Guid leaves Guid.Empty with no error text.
            Guid.TryParse(commentGuidString, out commentGuid);
          }
        }
        else
        {
          error = $"Failed to upload comment ({response.ReasonPhrase})";
        }
      }
      catch (Exception ex)
      {
        error = ErrorHandler(response, ex);
      }

      // Closed only after the request has finished or failed, so the file stays open for the whole
      // upload.
      fileStream?.Close();

      return (commentGuid, error);
    }

    /// <summary>
    /// PUTs the author, the current session name, and only the fields that were given. Returns the
    /// id it was passed; the status isn't inspected, so only an exception produces error text.
    /// </summary>
    public async Task<(Guid, string)> UpdateCommentAsync(Guid commentID, Vector3? newDisplayOffset = null, string newCommentText = null)
    {
      if (!_isEnabled) return (Guid.Empty, "not enabled");

      HttpResponseMessage response = null;
      var error = string.Empty;
      try
      {
        var multiPartContent = new MultipartFormDataContent();
        multiPartContent.Add(new StringContent(BaseNetworkClientMain.Instance.LocalUserBehaviour.AvatarData.userName), "Author");
        multiPartContent.Add(new StringContent(MultiUserGlobals.SessionName), "SessionName");

        if (newDisplayOffset.HasValue)
        {
          multiPartContent.Add(new StringContent(newDisplayOffset.Value.ToFullString()), "DisplayOffset");
        }

        if (!string.IsNullOrEmpty(newCommentText))
        {
          multiPartContent.Add(new StringContent(newCommentText), "CommentText");
        }

        // The reply status is never read.
        response = await _client.PutAsync($"MultiUserSessions/Comment/{commentID.ToString()}", multiPartContent);
      }
      catch (Exception ex)
      {
        error = ErrorHandler(response, ex);
      }
      return (commentID, error);
    }

    /// <summary>
    /// Ad hoc checklists go to their own endpoint without a template instance id; the others are
    /// posted as comments tied to the instance. The author is UserName rather than the avatar name
    /// used for comments, and the session name is escaped inside its multipart value. The zip is
    /// attached only when it is non-empty.
    /// </summary>
    public async Task<string> UploadChecklistAsync(Checklist checklist, Guid templateInstanceID, bool isAdhoc)
    {
      var error = string.Empty;
      HttpResponseMessage response = null;
      try
      {
        var multiPartContent = new MultipartFormDataContent();
        multiPartContent.Add(new StringContent(Uri.EscapeDataString(checklist.SessionName)), "SessionName");
        multiPartContent.Add(new StringContent(checklist.ModelId.ToString()), "ModelId");
        multiPartContent.Add(new StringContent(UserName), "Author");
        multiPartContent.Add(new StringContent("Checklist"), "Type");
        multiPartContent.Add(new StringContent(checklist.UserPosition), "UserPosition");
        multiPartContent.Add(new StringContent(checklist.UserRotation), "UserRotation");
        multiPartContent.Add(new StringContent(checklist.ModelPosition), "ModelPosition");
        multiPartContent.Add(new StringContent("0,0,0"), "ModelRotation");
        if (!isAdhoc)
        {
          multiPartContent.Add(new StringContent(templateInstanceID.ToString()), "TemplateInstanceId");
        }
        if (!string.IsNullOrEmpty(checklist.ExperienceName))
        {
          multiPartContent.Add(new StringContent(checklist.ExperienceName), "ExperienceName");
        }
        if (checklist.ZipData != null && checklist.ZipData.Length > 0)
        {
          multiPartContent.Add(new ByteArrayContent(checklist.ZipData), "file", "Checklist.zip");
        }
        // Both paths start with '/', so they resolve from the host root and ignore any path in the
        // base address.
        response = await _client.PostAsync(isAdhoc ? "/MultiUserSessions/UploadAdhocChecklist" : "/MultiUserSessions/Comment", multiPartContent);
        if (response.StatusCode != HttpStatusCode.OK)
        {
          var contentText = await response.Content.ReadAsStringAsync();
          error = "Failed to upload Checklist";
        }
      }
      catch (Exception ex)
      {
        error = ErrorHandler(response, ex);
      }
      return error;
    }

    /// <summary>
    /// Posts an experience with a fixed name and type that never overwrites, attaching the zip only
    /// when it is non-empty. Returns empty on 200 and a fixed message otherwise.
    /// </summary>
    public async Task<string> UploadMaterialConfigurationAsync(Guid modelId, byte[] zipBytes)
    {
      var error = string.Empty;
      HttpResponseMessage response = null;
      try
      {
        var multiPartContent = new MultipartFormDataContent();
        multiPartContent.Add(new StringContent("MaterialConfiguration"), "Name");
        multiPartContent.Add(new StringContent("MaterialConfiguration"), "Type");
        multiPartContent.Add(new StringContent(modelId.ToString()), "Models");
        multiPartContent.Add(new StringContent("False"), "Overwrite");
        if (zipBytes != null && zipBytes.Length > 0)
        {
          multiPartContent.Add(new ByteArrayContent(zipBytes), "file", "MaterialConfiguration.tallafen");
        }
        response = await _client.PostAsync("Experiences", multiPartContent);
        if (response.StatusCode != HttpStatusCode.OK)
        {
          var contentText = await response.Content.ReadAsStringAsync();
          error = "Failed to upload material configuration";
        }
      }
      catch (Exception ex)
      {
        error = ErrorHandler(response, ex);
      }
      return error;
    }
    #endregion

    #region Private access methods

    /// <summary>
    /// The shared typed GET. It returns default(T) with a message while disabled, and any parse
    /// error from ReadAsXMLAsync is caught and reported like a network error. Success is signalled
    /// by an empty error.
    /// </summary>
    async Task<(T, string)> GetXMLAsync<T>(string requestUri, bool readID = false)
    {
      if (!_isEnabled)
      {
        return (default(T), "not enabled");
      }
      HttpResponseMessage response = null;
      var error = string.Empty;
      var content = default(T);
      try
      {
        response = await _client.GetAsync(requestUri);
        if (response.StatusCode == HttpStatusCode.OK)
        {
          // Parsed only on 200; the header read that follows runs only when readID is set.
          content = await response.Content.ReadAsXMLAsync<T>();
          if (readID)
          {
            TryReadCacheIDFromResponse(response);
          }
        }
        else
        {
          // The server's body becomes the error, with a status message used when that body is
          // empty.
          error = await response.Content.ReadAsStringAsync();
          if (string.IsNullOrEmpty(error))
          {
            error = $"Web Service call failed ({response.StatusCode})";
          }
        }
      }
      catch (Exception ex)
      {
        error = ErrorHandler(response, ex);
      }
      return (content, error);
    }

    /// <summary>
    /// Sends a form body the caller has already built and escaped, without checking _isEnabled.
    /// Returns the response for every status, leaving status handling to the caller.
    /// </summary>
    async Task<(HttpResponseMessage, string)> PostTextAsync(string uri, string contentText)
    {
      HttpResponseMessage response = null;
      var error = string.Empty;
      try
      {
        var content = new StringContent(contentText, Encoding.UTF8, CONTENT_TYPE_URLENCODED);
        // The response is assigned as the last step, so a non-null response always comes with an
        // empty error, and a null one means ErrorHandler supplied the error.
        response = await _client.PostAsync(uri, content);
      }
      catch (Exception ex)
      {
        error = ErrorHandler(response, ex);
      }
      return (response, error);
    }

    /// <summary>
    /// Streams a GET reply to fileName, creating or truncating the file, and returns whether the
    /// whole body was written. Only a 200 with a positive Content-Length is written; anything else,
    /// including replies without a length, writes nothing and returns false.
    /// </summary>
    async Task<bool> DownloadToFileAsync(string requestUri, string fileName, IProgress<float> progress = null, System.Threading.CancellationToken cancellationToken = default)
    {
      HttpResponseMessage response = null;
      var isOk = false;
      Stream content = null;
      FileStream fileStream = null;

      try
      {
        // Headers-first completion lets the body stream to disk without buffering it all in
        // memory.
        response = await _client.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        var length = response.Content.Headers.ContentLength ?? -1;
        if ((response.StatusCode == HttpStatusCode.OK) && (length > 0))
        {
          progress?.Report(0.0f);
          content = await response.Content.ReadAsStreamAsync();
          // FileShare.None keeps other openers out until the stream is disposed after the finally
          // block.
          fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None);

          // Chunked copying happens only with a progress sink and at least 160 KiB. For example, a
          // 100 KiB file with progress takes the single-copy path, reports only 0 and then 1, and
          // counts as success once the copy returns.
          if ((progress != null) && (length >= SMALL_FILE_SIZE))
          {
            var chunkSize = length > LARGE_BUFFER_THRESHOLD ? 32768 : 16384;
            var buffer = new byte[chunkSize];

            var readCount = 0L;
            int bytesRead;
            while ((bytesRead = await content.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
              await fileStream.WriteAsync(buffer, 0, bytesRead);
              readCount += bytesRead;
              // For example, 1 MiB written of a 4 MiB body reports 0.25.
              progress?.Report(1.0f * readCount / length);
            }
            // A stream that ends early leaves readCount short, so isOk is false and the final
            // report is -1 even though a partial file is left on disk.
            isOk = readCount == length;
          }
          else
          {
            await content.CopyToAsync(fileStream);
            isOk = true;
          }
        }
        else
        {
          Debug.LogWarning($"[WebServer] Failed to download file: {response.StatusCode}");
          var text = length > 0 ? await response.Content.ReadAsStringAsync() : "failed to download file";
        }
      }
      catch (Exception ex)
      {
        ErrorHandler(response, ex);
      }
      finally
      {
        // Progress finishes at 1.0 on success and at -1.0 on failure, which reads as not cached.
        progress?.Report(isOk ? 1.0f : -1.0f);
      }
      // Disposed after the finally block, so the final progress report happens while the file is
      // still open.
      fileStream?.Dispose();
      content?.Dispose();
      return isOk;
    }

    /// <summary>
    /// Posts one experience file and parses the JSON reply into a SaveExperienceResponse. Once
    /// enabled the result is never null; a missing reply gets an empty one. The status then decides
    /// the outcome: 200 sets experienceName to nameOverride, ServiceUnavailable (also the value
    /// kept when the post threw) gives a permissions message, and anything else gives a generic
    /// failure.
    /// </summary>
    async Task<SaveExperienceResponse> ExportExperienceFileAsync(
        string tallafenType,
        string fileName,
        Guid modelId,
        byte[] data,
        bool? shouldOverwrite = null,
        string nameOverride = null,
        Guid? idOverride = null)
    {
      if (!_isEnabled)
      {
        return null;
      }
      SaveExperienceResponse saveResponse = null;
      HttpResponseMessage response = null;
      HttpStatusCode returnCode = HttpStatusCode.ServiceUnavailable;
      try
      {
        var multiPartContent = new MultipartFormDataContent();
        // nameOverride must not be null. Otherwise StringContent throws, the status stays
        // ServiceUnavailable and the permissions message is returned.
        multiPartContent.Add(new StringContent(nameOverride), "Name");
        multiPartContent.Add(new StringContent(tallafenType), "Type");
        multiPartContent.Add(new StringContent(modelId.ToString()), "Models");
        if (shouldOverwrite != null)
        {
          multiPartContent.Add(new StringContent(shouldOverwrite.ToString()), "Overwrite");
        }
        if (idOverride != null)
        {
          // The nullable Guid formats as its hyphenated string.
          multiPartContent.Add(new StringContent(idOverride.ToString()), "Id");
        }
        multiPartContent.Add(new ByteArrayContent(data), "file", fileName);
        response = await _client.PostAsync("Experiences", multiPartContent);
        // The status is captured before the body is parsed, so it still drives the message below
        // even if parsing throws.
        returnCode = response.StatusCode;
        var result = await response.Content.ReadAsStringAsync();
        saveResponse = GetSaveExperienceResponseFromJSON(result);
        XR.Utility.VerboseDebug.Log($"[WebServer] Export {tallafenType}:[{returnCode}] {result}");
      }
      catch (Exception ex)
      {
        ErrorHandler(response, ex);
      }
      // Covers an exception before or during parsing, so the status switch always has an object to
      // write to.
      if (saveResponse == null)
      {
        saveResponse = new SaveExperienceResponse();
      }
      switch (returnCode)
      {
        case HttpStatusCode.OK:
          saveResponse.experienceName = nameOverride;
          break;
        case HttpStatusCode.ServiceUnavailable:
          saveResponse.error = $"Error: Unable to Save {tallafenType} - Check Permissions";
          break;
        default:
          saveResponse.error = $"Error: {tallafenType} Save Failed";
          break;
      }

      return saveResponse;
    }

    /// <summary>
    /// Records the server ID once per instance; after it is set, later responses are not read.
    /// </summary>
    void TryReadCacheIDFromResponse(HttpResponseMessage response)
    {
      if (_serverID != Guid.Empty)
      {
        return;
      }
      IEnumerable<string> values;
      if ((response != null) && (response.Headers != null) && (response.Headers.TryGetValues(RESPONSE_STRING_CACHE_ID, out values)))
      {
        // A header value that isn't a Guid throws FormatException, which the callers' catch blocks
        // turn into an error; in CheckValidTVPAsync that makes the probe fail.
        _serverID = new Guid(values.First());
      }
    }

    /// <summary>
    /// Logs an exception and turns it into a user-facing message. The log line carries the method,
    /// URI and status when a response exists, plus every nested exception message, while the
    /// returned text carries only the top-level message with newlines removed. The checks run in
    /// order: TaskCanceledException for timeouts and cancelled tokens, ArgumentException (which
    /// also covers ArgumentNullException from a null form value), HttpRequestException, then any
    /// other exception.
    /// </summary>
    string ErrorHandler(HttpResponseMessage response, Exception ex)
    {
      var exceptionMessage = ex.AllMessages();
      var requestURI = string.Empty;
      var method = string.Empty;
      var returnCode = string.Empty;
      var responseMessage = ex.Message.RemoveNewLine();
      if (response != null)
      {
        // not guaranteed to be there, esp if the request was not sent
        requestURI = response.RequestMessage.RequestUri.AbsoluteUri;
        method = response.RequestMessage.Method.Method;
        returnCode = response.StatusCode.ToString();
      }

      // log the message first and regardless
      if (ex is TaskCanceledException)
      {
        Debug.LogError($"[WebServer] Cancelled or timed out: [{method}] {requestURI}  Response [{returnCode}]: {exceptionMessage}");
        return $"The Web call was cancelled or timed out ({responseMessage})";
      }
      if (ex is ArgumentException)
      {
        Debug.LogError($"[WebServer] Invalid URI or Parameters: [{method}] {requestURI}  Response [{returnCode}]: {exceptionMessage}");
        return $"The Web call was not valid ({responseMessage})";
      }
      if (ex is HttpRequestException)
      {
        Debug.LogError($"[WebServer] Network issue: [{method}] {requestURI}  Response [{returnCode}]: {exceptionMessage}");
        return $"A network issues was detected ({responseMessage})";
      }
      // generic exception
      Debug.LogError($"[WebServer] Exception: [{method}] {requestURI}  Response [{returnCode}]: {exceptionMessage}");
      return $"An exception was detected ({responseMessage})";
    }

    /// <summary>
    /// JsonUtility fills only serializable fields whose names match keys in the JSON. Keys that are
    /// absent leave their fields at default values.
    /// </summary>
    private SaveExperienceResponse GetSaveExperienceResponseFromJSON(string original)
    {
      return JsonUtility.FromJson<SaveExperienceResponse>(original);
    }

    /// <summary>
    /// Parsed the same way as the experience reply, so the caller reads files[0].fileId from
    /// whatever fields JsonUtility could match.
    /// </summary>
    private UploadNonProcMediaResponse GetUploadNonProcMediaResponseFromJSON(string original)
    {
      return JsonUtility.FromJson<UploadNonProcMediaResponse>(original);
    }
    #endregion
  }
}
