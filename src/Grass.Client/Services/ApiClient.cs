/*
 * Wraps the Grass server's HTTP API in typed async methods that return ApiResult or ApiResult<T>
 * instead of throwing on error statuses. Most calls pass a request factory to ParseResult, which
 * sends it through SendWithRefreshAsync; on a 401 that helper calls TryRefreshTokenAsync and, if a
 * new token arrives, builds and sends the request once more. Refresh works only after
 * SetAuthService has been called, and a new token is written both to AuthService and to the shared
 * client's default Authorization header. The account and login-code endpoints, DownloadUpdateAsync
 * and ReportConnectionEventAsync send directly without that retry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Grass.Shared.DTOs;

namespace Grass.Client.Services;

/// <summary>HTTP client for all Grass platform API calls with automatic JWT refresh on 401.</summary>
public class ApiClient
{
    /// <summary>
    /// Shared client for the API calls; its default Authorization header carries the current token,
    /// so changing it affects every later request.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Kept so the one-off refresh client can target the same server without inheriting the stale
    /// header.
    /// </summary>
    private readonly Uri _baseUri;
    /// <summary>
    /// Null until SetAuthService runs; while null, refresh returns false and 401 responses reach
    /// callers unchanged.
    /// </summary>
    private AuthService? _authService;
    /// <summary>
    /// Lets one refresh run at a time; concurrent 401s queue here and each waiting caller then
    /// sends its own refresh request in turn.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public ApiClient(string baseUrl)
    {
        // Must be an absolute URL or the Uri constructor throws; relative paths such as
        // "api/contacts" resolve against it, so a base path segment is kept only when it ends with
        // a slash.
        _baseUri = new Uri(baseUrl);
        _http = new HttpClient { BaseAddress = _baseUri };
    }

    /// <summary>
    /// Replaces the header used by every later request on the shared client; requests already in
    /// flight keep the value they were sent with.
    /// </summary>
    public void SetAuthToken(string token)
    {
        _http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>Wire up AuthService so the client can refresh expired JWTs automatically.</summary>
    public void SetAuthService(AuthService authService)
    {
        _authService = authService;
    }

    /// <summary>
    /// Attempt to refresh the JWT using /api/refresh (no Authorization header).
    /// Returns true if refresh succeeded and token was updated.
    /// </summary>
    public async Task<bool> TryRefreshTokenAsync()
    {
        // With no AuthService or no current token there is nothing to exchange, so refresh is
        // skipped without taking the lock.
        if (_authService?.Token is null) return false;

        await _refreshLock.WaitAsync();
        try
        {
            // Create a one-off HttpClient WITHOUT the stale Bearer header
            using var refreshClient = new HttpClient { BaseAddress = _baseUri };
            // The expired token travels in the body, and the reply is read as an AuthResponse
            // below.
            var response = await refreshClient.PostAsJsonAsync("api/refresh",
                new RefreshRequest { Token = _authService.Token });

            if (!response.IsSuccessStatusCode) return false;

            // Property names are matched case-insensitively, so camelCase JSON binds to the DTO.
            var body = await response.Content.ReadFromJsonAsync<AuthResponse>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // A success status whose body has no token counts as failure and leaves the old token
            // in place.
            if (body?.Token is null) return false;

            // Both copies must change: AuthService persists the token to disk, and SetAuthToken
            // makes the retry in SendWithRefreshAsync carry it.
            _authService.UpdateToken(body.Token);
            SetAuthToken(body.Token);
            return true;
        }
        catch
        {
            // Network errors, bad JSON and file write errors from UpdateToken all become a plain
            // false, so the caller just sees the original 401.
            return false;
        }
        finally
        {
            // Released in finally so an exception or early return never leaves later refreshes
            // blocked.
            _refreshLock.Release();
        }
    }

    /// <summary>POST /api/register</summary>
    public async Task<ApiResult> RegisterAsync(string email, string password,
        string? firstName = null, string? lastName = null, string? phoneNumber = null)
    {
        // Sent through ParseResultDirect, so a 401 here is reported as it is and never triggers a
        // refresh.
        var response = await _http.PostAsJsonAsync("api/register", new RegisterRequest
        {
            Email = email, Password = password,
            FirstName = firstName, LastName = lastName, PhoneNumber = phoneNumber,
        });
        return await ParseResultDirect(response);
    }

    /// <summary>POST /api/login</summary>
    public async Task<ApiResult> LoginAsync(string email, string password)
    {
        var response = await _http.PostAsJsonAsync("api/login",
            new LoginRequest { Email = email, Password = password });
        // Only success and status are returned; the response body is not read on success.
        return await ParseResultDirect(response);
    }

    /// <summary>POST /api/forgot-password</summary>
    public async Task<ApiResult> ForgotPasswordAsync(string email)
    {
        var response = await _http.PostAsJsonAsync("api/forgot-password",
            new ForgotPasswordRequest { Email = email });
        return await ParseResultDirect(response);
    }

    /// <summary>POST /api/request-code — request a one-time login code for a verified email</summary>
    public async Task<ApiResult> RequestCodeAsync(string email)
    {
        var response = await _http.PostAsJsonAsync("api/request-code",
            new RequestCodeRequest { Email = email });
        return await ParseResultDirect(response);
    }

    /// <summary>POST /api/verify-code — verify a login code and get back an AuthResponse</summary>
    public async Task<ApiResult<AuthResponse>> VerifyCodeAsync(string email, string code)
    {
        var response = await _http.PostAsJsonAsync("api/verify-code",
            new VerifyCodeRequest { Email = email, Code = code });
        if (response.IsSuccessStatusCode)
        {
            // Uses ReadFromJsonAsync's default web options instead of the explicit
            // case-insensitive options passed elsewhere.
            var body = await response.Content.ReadFromJsonAsync<AuthResponse>();
            return new ApiResult<AuthResponse> { Success = true, Data = body };
        }
        // The failure result carries only the message, since ApiResult<T> has no StatusCode field.
        var error = await TryReadError(response);
        return new ApiResult<AuthResponse> { Success = false, ErrorMessage = error };
    }

    /// <summary>GET /api/contacts</summary>
    public async Task<ApiResult<List<ContactResponse>>> ListContactsAsync() =>
        await ParseResult<List<ContactResponse>>(() => _http.GetAsync("api/contacts"));

    /// <summary>POST /api/contacts</summary>
    public async Task<ApiResult<ContactResponse>> AddContactAsync(string email) =>
        await ParseResult<ContactResponse>(() =>
            _http.PostAsJsonAsync("api/contacts", new AddContactRequest { Email = email }));

    /// <summary>DELETE /api/contacts/{id}</summary>
    public async Task<ApiResult> RemoveContactAsync(Guid contactId) =>
        await ParseResult(() => _http.DeleteAsync($"api/contacts/{contactId}"));

    /// <summary>GET /api/contacts/search?email={email}</summary>
    public async Task<ApiResult<SearchUsersResponse>> SearchUsersAsync(string email) =>
        await ParseResult<SearchUsersResponse>(() =>
            _http.GetAsync($"api/contacts/search?email={Uri.EscapeDataString(email)}"));

    /// <summary>GET /api/shares</summary>
    public async Task<ApiResult<List<ShareResponse>>> ListSharesAsync() =>
        await ParseResult<List<ShareResponse>>(() => _http.GetAsync("api/shares"));

    /// <summary>GET /api/shares/pending</summary>
    public async Task<ApiResult<List<ShareResponse>>> ListPendingSharesAsync() =>
        await ParseResult<List<ShareResponse>>(() => _http.GetAsync("api/shares/pending"));

    /// <summary>POST /api/shares</summary>
    public async Task<ApiResult<ShareResponse>> CreateShareAsync(string folderPath, string sharedWithEmail) =>
        await ParseResult<ShareResponse>(() =>
            _http.PostAsJsonAsync("api/shares", new CreateShareRequest
            {
                FolderPath = folderPath, SharedWithEmail = sharedWithEmail
            }));

    /// <summary>POST /api/shares/accept</summary>
    public async Task<ApiResult> AcceptShareAsync(string shareId) =>
        await ParseResult(() =>
            _http.PostAsJsonAsync("api/shares/accept", new ShareActionRequest { ShareId = shareId }));

    /// <summary>POST /api/shares/decline</summary>
    public async Task<ApiResult> DeclineShareAsync(string shareId) =>
        await ParseResult(() =>
            _http.PostAsJsonAsync("api/shares/decline", new ShareActionRequest { ShareId = shareId }));

    /// <summary>POST /api/shares/revoke</summary>
    public async Task<ApiResult> RevokeShareAsync(string shareId) =>
        await ParseResult(() =>
            _http.PostAsJsonAsync("api/shares/revoke", new ShareActionRequest { ShareId = shareId }));

    /// <summary>POST /api/backup/shard-map — register a shard for backup</summary>
    public async Task<ApiResult> PushShardMapAsync(PushShardMapRequest request) =>
        await ParseResult(() => _http.PostAsJsonAsync("api/backup/shard-map", request));

    /// <summary>GET /api/backup/shard-map — get shard map for this user (all or since date)</summary>
    public async Task<ApiResult<List<ShardMapResponse>>> GetShardMapAsync(DateTime? since = null)
    {
        // Without since the whole map is requested; with it the timestamp is sent in round-trip
        // "o" format and escaped, because that format contains colons and may contain a plus sign.
        var url = "api/backup/shard-map";
        if (since.HasValue)
            url += $"?since={Uri.EscapeDataString(since.Value.ToString("o"))}";
        return await ParseResult<List<ShardMapResponse>>(() => _http.GetAsync(url));
    }

    /// <summary>GET /api/backup/shard-map/{fileHash}</summary>
    public async Task<ApiResult<ShardMapResponse>> GetShardMapForFileAsync(string fileHash) =>
        await ParseResult<ShardMapResponse>(() =>
            _http.GetAsync($"api/backup/shard-map/{Uri.EscapeDataString(fileHash)}"));

    /// <summary>POST /api/backup/peers/register</summary>
    public async Task<ApiResult> RegisterBackupPeerAsync(RegisterBackupPeerRequest request) =>
        await ParseResult(() => _http.PostAsJsonAsync("api/backup/peers/register", request));

    /// <summary>POST /api/backup/peers/heartbeat</summary>
    public async Task<ApiResult> SendHeartbeatAsync(HeartbeatRequest request) =>
        await ParseResult(() => _http.PostAsJsonAsync("api/backup/peers/heartbeat", request));

    /// <summary>GET /api/backup/peers — list online backup peers</summary>
    public async Task<ApiResult<List<BackupPeerResponse>>> ListBackupPeersAsync() =>
        await ParseResult<List<BackupPeerResponse>>(() => _http.GetAsync("api/backup/peers"));

    /// <summary>GET /api/backup/peers/my-account — list user's own devices</summary>
    public async Task<ApiResult<List<AccountPeerResponse>>> GetAccountPeersAsync() =>
        await ParseResult<List<AccountPeerResponse>>(() => _http.GetAsync("api/backup/peers/my-account"));

    /// <summary>GET /api/backup/peers/my-shared — list devices that shared folders with user</summary>
    public async Task<ApiResult<List<SharedPeerResponse>>> GetSharedPeersAsync() =>
        await ParseResult<List<SharedPeerResponse>>(() => _http.GetAsync("api/backup/peers/my-shared"));

    /// <summary>GET /api/backup/peers/my-backup — list devices user backs up for</summary>
    public async Task<ApiResult<List<BackupStoragePeerResponse>>> GetBackupStoragePeersAsync() =>
        await ParseResult<List<BackupStoragePeerResponse>>(() => _http.GetAsync("api/backup/peers/my-backup"));

    /// <summary>POST /api/backup/peers/marketplace — find candidate peers for backup</summary>
    public async Task<ApiResult<List<MarketplacePeerResponse>>> GetMarketplacePeersAsync(MarketplacePeerRequest request) =>
        await ParseResult<List<MarketplacePeerResponse>>(() => _http.PostAsJsonAsync("api/backup/peers/marketplace", request));

    /// <summary>POST /api/backup/peers/confirm-storage — confirm cross-user storage</summary>
    public async Task<ApiResult> ConfirmStorageAsync(ConfirmStorageRequest request) =>
        await ParseResult(() => _http.PostAsJsonAsync("api/backup/peers/confirm-storage", request));

    /// <summary>POST /api/backup/peers/evict-shards — evict old shards</summary>
    public async Task<ApiResult> EvictShardsAsync(EvictShardsRequest request) =>
        await ParseResult(() => _http.PostAsJsonAsync("api/backup/peers/evict-shards", request));

    /// <summary>DELETE /api/backup/shard-map/stale — delete specific stale shard entries</summary>
    public async Task<ApiResult> DeleteStaleShardsAsync(DeleteStaleShardsRequest request) =>
        await ParseResult(() =>
        {
            // The message is built inside the factory because an HttpRequestMessage cannot be sent
            // twice, so a 401 retry calls this lambda again for a fresh one. A DELETE with a JSON
            // body goes through SendAsync, since DeleteAsync takes no content.
            var msg = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Delete, "api/backup/shard-map/stale")
            {
                Content = System.Net.Http.Json.JsonContent.Create(request),
            };
            return _http.SendAsync(msg);
        });

    /// <summary>GET /api/updates/check — check for a newer version</summary>
    public async Task<ApiResult<UpdateCheckResponse>> CheckForUpdateAsync(string currentVersion) =>
        await ParseResult<UpdateCheckResponse>(
            () => _http.GetAsync($"api/updates/check?current={Uri.EscapeDataString(currentVersion)}"));

    /// <summary>GET /api/updates/download/{version} — download update zip as stream</summary>
    public async Task<Stream> DownloadUpdateAsync(string version)
    {
        // ResponseHeadersRead returns as soon as the headers arrive, so the zip is streamed rather
        // than buffered; the caller should dispose the returned stream.
        var response = await _http.GetAsync(
            $"api/updates/download/{Uri.EscapeDataString(version)}",
            HttpCompletionOption.ResponseHeadersRead);
        // This path does no token refresh; any non-success status, 401 included, throws
        // HttpRequestException, after the response is released.
        if (!response.IsSuccessStatusCode) response.Dispose();
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStreamAsync();
    }

    /// <summary>GET /api/backup/retention — get current retention days</summary>
    public async Task<ApiResult<RetentionResponse>> GetRetentionAsync() =>
        await ParseResult<RetentionResponse>(() => _http.GetAsync("api/backup/retention"));

    /// <summary>PUT /api/backup/retention — set retention days</summary>
    public async Task<ApiResult<RetentionResponse>> SetRetentionAsync(int retentionDays) =>
        await ParseResult<RetentionResponse>(() =>
            _http.PutAsJsonAsync("api/backup/retention", new RetentionRequest { RetentionDays = retentionDays }));

    /// <summary>POST /api/backup/rebalance-status</summary>
    public async Task<ApiResult> SetRebalanceStatusAsync(bool needsRebalance) =>
        await ParseResult(() => _http.PostAsJsonAsync("api/backup/rebalance-status", new RebalanceStatusRequest { NeedsRebalance = needsRebalance }));

    /// <summary>POST /api/backup/peers/report — report a peer</summary>
    public async Task<ApiResult<PeerReputationResponse>> ReportPeerAsync(string peerId, string reason) =>
        await ParseResult<PeerReputationResponse>(() =>
            _http.PostAsJsonAsync("api/backup/peers/report", new ReportPeerRequest { PeerId = peerId, Reason = reason }));

    /// <summary>GET /api/backup/peers/reputation/{peerId}</summary>
    public async Task<ApiResult<PeerReputationResponse>> GetPeerReputationAsync(string peerId) =>
        await ParseResult<PeerReputationResponse>(() =>
            _http.GetAsync($"api/backup/peers/reputation/{Uri.EscapeDataString(peerId)}"));

    /// <summary>GET /api/backup/peers/blacklist — get blacklisted peers</summary>
    public async Task<ApiResult<List<PeerReputationResponse>>> GetBlacklistAsync() =>
        await ParseResult<List<PeerReputationResponse>>(() => _http.GetAsync("api/backup/peers/blacklist"));

    /// <summary>POST /api/telemetry/connection — report a connection event</summary>
    public async Task ReportConnectionEventAsync(ReportConnectionRequest request) =>
        await _http.PostAsJsonAsync("api/telemetry/connection", request);

    /// <summary>GET /api/telemetry/connections — get connection telemetry history</summary>
    public async Task<ApiResult<List<ConnectionTelemetryResponse>>> GetConnectionTelemetryAsync(
        string? peerId = null, string? sessionId = null, int limit = 100)
    {
        // limit is always sent; peerId and sessionId are appended only when non-empty. For peerId
        // "p1" and the defaults, the path becomes api/telemetry/connections?limit=100&peerId=p1.
        var query = $"api/telemetry/connections?limit={limit}";
        if (!string.IsNullOrEmpty(peerId))
            query += $"&peerId={Uri.EscapeDataString(peerId)}";
        if (!string.IsNullOrEmpty(sessionId))
            query += $"&sessionId={Uri.EscapeDataString(sessionId)}";
        return await ParseResult<List<ConnectionTelemetryResponse>>(() => _http.GetAsync(query));
    }

    /// <summary>GET /api/telemetry/sessions — get session summaries</summary>
    public async Task<ApiResult<List<TelemetrySessionResponse>>> GetTelemetrySessionsAsync(int limit = 10) =>
        await ParseResult<List<TelemetrySessionResponse>>(() =>
            _http.GetAsync($"api/telemetry/sessions?limit={limit}"));

    /// <summary>GET /api/config/stun-servers — get STUN server list</summary>
    public async Task<ApiResult<StunServerListResponse>> GetStunServersAsync() =>
        await ParseResult<StunServerListResponse>(() => _http.GetAsync("api/config/stun-servers"));

    /// <summary>Send a request; on 401 attempt refresh and retry once.</summary>
    private async Task<HttpResponseMessage> SendWithRefreshAsync(
        Func<Task<HttpResponseMessage>> sendRequest)
    {
        // A factory is invoked instead of a message being passed in, so the retry gets a newly
        // built request that picks up the updated default header.
        var response = await sendRequest();

        // Only 401 triggers a refresh; 403 and all other failures are returned unchanged.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            var refreshed = await TryRefreshTokenAsync();
            // There is at most one retry: if the new token is also rejected, that second 401 goes
            // back to the parser.
            if (refreshed)
                response = await sendRequest(); // retry with new token
        }

        return response;
    }

    private async Task<ApiResult> ParseResult(Func<Task<HttpResponseMessage>> sendRequest)
    {
        // A success result leaves StatusCode at 0; only failures record the HTTP status.
        var response = await SendWithRefreshAsync(sendRequest);

        if (response.IsSuccessStatusCode)
            return new ApiResult { Success = true };

        var error = await TryReadError(response);
        return new ApiResult { Success = false, ErrorMessage = error, StatusCode = (int)response.StatusCode };
    }

    private async Task<ApiResult<T>> ParseResult<T>(Func<Task<HttpResponseMessage>> sendRequest)
    {
        var response = await SendWithRefreshAsync(sendRequest);

        if (response.IsSuccessStatusCode)
        {
            // A success response whose body is not valid JSON for T throws here instead of
            // producing a failed result.
            var data = await response.Content.ReadFromJsonAsync<T>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return new ApiResult<T> { Success = true, Data = data };
        }

        var error = await TryReadError(response);
        return new ApiResult<T> { Success = false, ErrorMessage = error };
    }

    /// <summary>
    /// Same result shape as the non-generic ParseResult, but for a response already received; the
    /// account endpoints use it to bypass refresh.
    /// </summary>
    private static async Task<ApiResult> ParseResultDirect(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
            return new ApiResult { Success = true };

        var error = await TryReadError(response);
        return new ApiResult { Success = false, ErrorMessage = error, StatusCode = (int)response.StatusCode };
    }

    /// <summary>
    /// Returns the server's ApiError message when there is one, otherwise "HTTP &lt;code&gt;". A
    /// 500 with the body "oops" fails to parse and yields "HTTP 500"; an empty body also lands in
    /// the catch, because JsonSerializer rejects empty input.
    /// </summary>
    private static async Task<string?> TryReadError(HttpResponseMessage response)
    {
        try
        {
            var body = await response.Content.ReadAsStringAsync();
            var err = System.Text.Json.JsonSerializer.Deserialize<ApiError>(body,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A JSON body without a message deserializes with Message null, so the status fallback
            // applies there too.
            return err?.Message ?? $"HTTP {(int)response.StatusCode}";
        }
        catch { return $"HTTP {(int)response.StatusCode}"; }
    }
}

/// <summary>
/// Result for calls with no payload. When Success is false, ErrorMessage is always set, and
/// StatusCode is filled only on that failure path.
/// </summary>
public class ApiResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int StatusCode { get; set; }
}

/// <summary>
/// Typed counterpart. Data is set only on success and can still be null when the body is the JSON
/// literal null.
/// </summary>
public class ApiResult<T>
{
    public bool Success { get; set; }
    public T? Data { get; set; }
    public string? ErrorMessage { get; set; }
}
