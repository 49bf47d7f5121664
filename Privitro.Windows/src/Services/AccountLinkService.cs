using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Privitro.Core;

namespace Privitro.Windows.Services;

/// <summary>
/// Links this PC to a Privitro account through the browser and syncs its characters. The link is
/// a bearer token kept under %LOCALAPPDATA%\Privitro. Events may be raised off the UI thread.
/// </summary>
public sealed class AccountLinkService
{
    /// <summary>
    /// With a 10-minute limit this is at most about 300 polls (600 s / 2 s), fewer when requests
    /// are slow.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan LinkTimeLimit = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Web defaults: camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly CharacterPackStore _characterPackStore;
    private readonly Action<Uri> _openInBrowser;
    private readonly string _linkPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Privitro",
        "account-link.json");
    private string? _token;

    public AccountLinkService(Uri serverAddress, CharacterPackStore characterPackStore, Action<Uri> openInBrowser)
    {
        // When a request exceeds the 30-second timeout, HttpClient throws TaskCanceledException,
        // which each caller's catch handles like any other network failure.
        _http = new HttpClient { BaseAddress = serverAddress, Timeout = TimeSpan.FromSeconds(30) };
        _characterPackStore = characterPackStore;
        _openInBrowser = openInBrowser;
        try
        {
            // A missing, unreadable or corrupt file leaves _token null, so the PC counts as
            // unlinked.
            _token = File.Exists(_linkPath)
                ? JsonSerializer.Deserialize<SavedLink>(File.ReadAllText(_linkPath), JsonOptions)?.Token
                : null;
        }
        catch (Exception ex)
        {
            StartupDiagnostics.WriteException("account link read", ex);
        }

        // Set after the token is read, because IsLinked depends on it.
        StatusMessage = IsLinked
            ? "This PC is linked to your Privitro account."
            : "Link an account to sync your characters across PCs.";
    }

    public event EventHandler<AccountLinkStateChangedEventArgs>? StateChanged;

    public event EventHandler<CharacterLibraryStateChangedEventArgs>? CharacterLibraryStateChanged;

    public bool IsLinked => _token is not null;

    public bool IsConnected { get; private set; }

    public bool IsLinking { get; private set; }

    public string StatusMessage { get; private set; }

    public bool IsCharacterSyncing { get; private set; }

    public string CharacterStatusMessage { get; private set; } = string.Empty;

    public bool CharacterStatusIsError { get; private set; }

    /// <summary>
    /// Returns once the approval page is open, while still linking; approval is awaited in the
    /// background. Never throws, since its callers have no catch.
    /// </summary>
    public async Task BeginLinkAsync()
    {
        if (IsLinked || IsLinking)
        {
            return;
        }

        SetLinkState(linking: true, "Opening your browser to link this PC…");
        try
        {
            using var response = await _http.PostAsync("api/link-requests", null);
            response.EnsureSuccessStatusCode();
            var request = await response.Content.ReadFromJsonAsync<LinkRequest>(JsonOptions)
                ?? throw new InvalidDataException("The account server sent an empty link request.");
            _openInBrowser(request.ApprovalUrl);
            SetLinkState(linking: true, "Approve the link in your browser to finish.");
            // Not awaited: polling goes on on the thread pool, so events from it arrive off the UI
            // thread. WaitForApprovalAsync catches everything itself.
            _ = Task.Run(() => WaitForApprovalAsync(request.RequestId));
        }
        catch (Exception ex)
        {
            StartupDiagnostics.WriteException("account link start", ex);
            SetLinkState(linking: false, "Privitro could not reach your account. Check your connection and try again.");
        }
    }

    public async Task UnlinkAsync()
    {
        if (_token is null)
        {
            return;
        }

        try
        {
            // Best effort: the link is forgotten on this PC even when the server cannot be told.
            using var response = await SendAsync(HttpMethod.Delete, "api/link");
        }
        catch (Exception ex)
        {
            StartupDiagnostics.WriteException("account unlink", ex);
        }

        // The local link is cleared whatever the server answered.
        _token = null;
        IsConnected = false;
        try
        {
            File.Delete(_linkPath);
        }
        catch (Exception ex)
        {
            StartupDiagnostics.WriteException("account link delete", ex);
        }

        SetLinkState(linking: false, "This PC is no longer linked. Characters stay installed here.");
    }

    public async Task SelectCharacterAsync(string packId)
    {
        // The pack is activated locally first; when the server call then fails, the exception
        // reaches the caller and the local choice stays.
        _characterPackStore.Activate(packId);
        if (IsLinked)
        {
            using var response = await SendAsync(HttpMethod.Put, "api/characters/selection", JsonContent.Create(new { packId }, options: JsonOptions));
            response.EnsureSuccessStatusCode();
        }
    }

    /// <summary>
    /// Each pack is installed whole or not at all; a failure ends the sync with an error message
    /// and leaves the packs installed before it.
    /// </summary>
    public async Task SyncCharactersNowAsync()
    {
        if (!IsLinked || IsCharacterSyncing)
        {
            return;
        }

        SetCharacterState(syncing: true, "Syncing characters from your account…", isError: false);
        try
        {
            using var response = await SendAsync(HttpMethod.Get, "api/characters");
            response.EnsureSuccessStatusCode();
            var library = await response.Content.ReadFromJsonAsync<CharacterLibrary>(JsonOptions)
                ?? throw new InvalidDataException("The account server sent an empty character list.");
            // Packs already installed are skipped, and downloads run one at a time. A failed
            // download ends the loop, and the packs installed before it stay.
            foreach (var pack in library.Packs.Where(pack => !_characterPackStore.HasInstalled(pack)))
            {
                using var download = await SendAsync(
                    HttpMethod.Get,
                    $"api/characters/{Uri.EscapeDataString(pack.PackId)}/{Uri.EscapeDataString(pack.Version)}");
                download.EnsureSuccessStatusCode();
                // Not activated here; the selection comes only from the account's SelectedPackId
                // below.
                _characterPackStore.Install(await download.Content.ReadAsByteArrayAsync(), pack, activate: false);
            }

            // No selection on the account leaves the local choice as it is.
            if (library.SelectedPackId is { } selectedPackId)
            {
                _characterPackStore.ApplyRemoteSelection(selectedPackId);
            }

            SetCharacterState(syncing: false, "Your characters are up to date.", isError: false);
        }
        catch (Exception ex)
        {
            StartupDiagnostics.WriteException("character sync", ex);
            SetCharacterState(
                syncing: false,
                ex is InvalidDataException ? ex.Message : "Privitro could not sync your characters. Try again later.",
                isError: true);
        }
    }

    /// <summary>
    /// Throws when unlinked or when the server call fails, so callers must catch.
    /// </summary>
    public async Task<Uri> CreateMarketplaceUrlAsync()
    {
        if (!IsLinked)
        {
            throw new InvalidOperationException("Link your Privitro account first.");
        }

        using var response = await SendAsync(HttpMethod.Post, "api/marketplace-sessions");
        response.EnsureSuccessStatusCode();
        var session = await response.Content.ReadFromJsonAsync<MarketplaceSession>(JsonOptions)
            ?? throw new InvalidDataException("The account server sent no marketplace address.");
        return session.Url;
    }

    private async Task WaitForApprovalAsync(string requestId)
    {
        var deadline = DateTimeOffset.UtcNow + LinkTimeLimit;
        try
        {
            while (DateTimeOffset.UtcNow < deadline)
            {
                using var response = await _http.GetAsync($"api/link-requests/{Uri.EscapeDataString(requestId)}");
                // 404 means the server no longer knows the request, so polling stops at once.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    SetLinkState(linking: false, "The link request expired. Start linking again.");
                    return;
                }

                response.EnsureSuccessStatusCode();
                var status = await response.Content.ReadFromJsonAsync<LinkStatus>(JsonOptions);
                // Any other status, or "approved" without a token, keeps polling until the
                // deadline.
                if (status is { Status: "approved", Token: { } token })
                {
                    // The token is saved before _token is set, so a failed write lands in the
                    // catch and leaves this PC unlinked.
                    Directory.CreateDirectory(Path.GetDirectoryName(_linkPath)!);
                    File.WriteAllText(_linkPath, JsonSerializer.Serialize(new SavedLink(token), JsonOptions));
                    _token = token;
                    IsConnected = true;
                    SetLinkState(linking: false, "This PC is linked to your Privitro account.");
                    // Awaited so the first sync starts as soon as linking finishes; its errors
                    // never throw out of it.
                    await SyncCharactersNowAsync();
                    return;
                }

                await Task.Delay(PollInterval);
            }

            SetLinkState(linking: false, "The link was not approved in time. Start linking again.");
        }
        catch (Exception ex)
        {
            StartupDiagnostics.WriteException("account link approval", ex);
            SetLinkState(linking: false, "Privitro lost contact with your account while linking. Try again.");
        }
    }

    /// <summary>
    /// Every call made with the link decides IsConnected.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content = null)
    {
        // Disposing the request also disposes any content passed in; the returned response belongs
        // to the caller.
        using var request = new HttpRequestMessage(method, path) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        try
        {
            var response = await _http.SendAsync(request);
            // Any non-success status, 4xx included, counts as not connected.
            UpdateConnected(response.IsSuccessStatusCode);
            return response;
        }
        catch
        {
            UpdateConnected(false);
            throw;
        }
    }

    private void UpdateConnected(bool connected)
    {
        if (IsConnected != connected)
        {
            // IsConnected is true only while a token is held, so a success arriving after
            // unlinking never marks the PC connected.
            IsConnected = connected && IsLinked;
            SetLinkState(IsLinking, connected
                ? "This PC is linked to your Privitro account."
                : "Linked, but Privitro cannot reach your account right now.");
        }
    }

    private void SetLinkState(bool linking, string message)
    {
        IsLinking = linking;
        StatusMessage = message;
        // Raised on whatever thread made the change.
        StateChanged?.Invoke(this, new AccountLinkStateChangedEventArgs());
    }

    private void SetCharacterState(bool syncing, string message, bool isError)
    {
        IsCharacterSyncing = syncing;
        CharacterStatusMessage = message;
        CharacterStatusIsError = isError;
        CharacterLibraryStateChanged?.Invoke(this, new CharacterLibraryStateChangedEventArgs(syncing, message, isError));
    }

    private sealed record SavedLink(string Token);

    private sealed record LinkRequest(string RequestId, Uri ApprovalUrl);

    private sealed record LinkStatus(string Status, string? Token);

    private sealed record CharacterLibrary(string? SelectedPackId, CharacterPackDescriptor[] Packs);

    private sealed record MarketplaceSession(Uri Url);
}
