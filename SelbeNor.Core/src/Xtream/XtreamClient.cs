/*
 * Fetches JSON from an Xtream-codes panel and turns it into accounts, categories, items and
 * details through XtreamParser. Each request passes through GetJsonAsync, which retries transient
 * failures, then GetFromCurrentAddressAsync, which on a connection failure tries the server's
 * other addresses once, and then GetJsonOnceAsync, which sends one GET. A credentials key that is
 * rejected (401, 403, or an unauthenticated user_info answer) is blocked for RejectionTtl, so
 * later requests fail without using the network. Concurrent AuthenticateAsync calls for one key
 * share a single request, and its result is cached briefly. The dictionaries and the lazy fallback
 * client are shared state, guarded by _gate.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using SelbeNor.Core.Diagnostics;
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using SelbeNor.Core.Networking;

namespace SelbeNor.Core.Xtream;

/// <summary>
/// Talks to an Xtream-codes compatible panel over HTTP(S).
///  * authenticate: user verification and server capabilities
///  * category / item listings
/// </summary>
public sealed class XtreamClient : IDisposable
{
    // User agent sent with every request.
    public const string UserAgent = "VLC/3.0.24 LibVLC/3.0.24";
    /// <summary>
    /// While a key's rejection is unexpired, GetJsonOnceAsync throws before sending anything, and a
    /// failed authentication stays cached for the same span.
    /// </summary>
    public static readonly TimeSpan RejectionTtl = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Counts every attempt, including the first, so there are at most two retries: after 400 ms,
    /// then after 800 ms.
    /// </summary>
    private const int MaxAttempts = 3;
    /// <summary>
    /// DescribeArabic matches on this exact constant, so the English text and its Arabic
    /// counterpart stay paired.
    /// </summary>
    private const string RejectedMessage = "This account was rejected. Update your saved connection details in Settings.";
    public const string SessionRevokedMessage = "Your saved connection is no longer authorized. Check your connection details in Settings.";
    private const string NotXtreamMessage = "The server did not answer like an Xtream Codes panel. Check the server address.";
    public const string UnreachableMessage = "Couldn't reach the server. Check your network and try again.";
    public const string UnreachableArabic = "تعذّر الوصول إلى السيرفر. تأكد من الشبكة وحاول مرة ثانية.";

    /// <summary>
    /// Main client for every first attempt; it owns its handler because disposeHandler is true, and
    /// that includes an injected one.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Created lazily by FallbackHttp under _gate, and read under _gate by Dispose.
    /// </summary>
    private HttpClient? _fallbackHttp;
    /// <summary>
    /// True only when the constructor built its own handler; FallbackHttp then builds a second
    /// handler with a short connect timeout instead of reusing _http.
    /// </summary>
    private readonly bool _ownTransport;
    private readonly AccountAddresses _addresses;
    /// <summary>
    /// Waits between retry attempts; defaults to Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task>? _delay;
    /// <summary>
    /// Clock for every expiry check: rejections, cached authentications and the rejected-account
    /// classification.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    /// <summary>Key for a request: a hash of the url before &amp;action=, so the credentials are never kept in plain text.</summary>
    private static string CredentialKey(string url) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(url.Split("&action=", 2)[0])));

    /// <summary>Raised when authentication succeeds. Arguments: the credentials the answer came from, and the account.</summary>
    public event Action<Credentials, AccountInfo>? AccountAuthenticated;
    /// <summary>
    /// Guards _authPending, _auth, _rejectedUntil, _rejectedAccounts and _fallbackHttp.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// At most one in-flight authentication per key; CompleteAuthenticationAsync removes the entry
    /// in its finally block.
    /// </summary>
    private readonly Dictionary<string, Task<AccountInfo>> _authPending = new();
    /// <summary>
    /// Cached authentication results: a success lives 10 seconds, a failure lives until its
    /// rejection expires.
    /// </summary>
    private readonly Dictionary<string, (AccountInfo Account, DateTimeOffset Until)> _auth = new();
    /// <summary>
    /// Expiry per key; entries are never pruned, and an expired one simply reads as not rejected.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _rejectedUntil = new();
    /// <summary>
    /// The unauthenticated account behind a rejection, kept so Rejection can report a subscription
    /// problem.
    /// </summary>
    private readonly Dictionary<string, AccountInfo> _rejectedAccounts = new();
    /// <summary>
    /// Per-origin waits recorded from 429 answers; GetJsonOnceAsync refuses to send to an origin
    /// that is still cooling down.
    /// </summary>
    public OriginCooldowns Cooldowns { get; } = new();

    public XtreamClient(HttpMessageHandler? handler = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<DateTimeOffset>? now = null,
        AccountAddresses? addresses = null)
    {
        _ownTransport = handler == null;
        _addresses = addresses ?? AccountAddresses.Shared;
        // The 120-second timeout covers the whole request, so a stalled server ends in a
        // TaskCanceledException, which IsTransient treats as retryable.
        _http = new HttpClient(handler == null ? CreateHandler() : NetworkRuntime.WrapHandler(handler), disposeHandler: true)
        { Timeout = TimeSpan.FromSeconds(120) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        _delay = delay ?? Task.Delay;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Strictly later than now: an entry expiring exactly now no longer blocks.
    /// </summary>
    private bool IsRejected(string key) => _rejectedUntil.TryGetValue(key, out var until) && until > _now();
    private void Reject(string key, AccountInfo? account = null)
    {
        // A rejection with an account stores it. Without one, an account stored by an earlier
        // rejection is kept only while that rejection is still active, so a stale account is not
        // reused to classify a new 401/403.
        if (account != null) _rejectedAccounts[key] = account; else if (!IsRejected(key)) _rejectedAccounts.Remove(key);
        // Each rejection restarts the full TTL from now instead of extending the old expiry.
        _rejectedUntil[key] = _now() + RejectionTtl;
        // Drops the cached authentication so a rejected key cannot keep returning a cached
        // account.
        _auth.Remove(key);
    }
    private XtreamException Rejection(string key)
    {
        // Yields the account-specific exception only when a stored account classifies as a
        // subscription problem; every other case gets the generic rejection text.
        if (_rejectedAccounts.TryGetValue(key, out var account) &&
            AccountStatusRules.Classify(account, _now()) is { } state &&
            AccountStatusRules.IsSubscriptionProblem(state))
            return new XtreamException(account, state);
        return new XtreamException(RejectedMessage);
    }

    /// <summary>Creates the handler the client uses for its own requests.</summary>
    public static HttpMessageHandler CreateHandler() => NetworkRuntime.CreateHandler();

    /// <summary>True when these saved credentials were recently rejected.</summary>
    public bool WasRejected(Credentials credentials)
    {
        // Uses the same saved-host key as the requests, so a rejection recorded during any request
        // for these credentials shows here.
        var key = CredentialKey(SavedUrls(credentials).Auth());
        lock (_gate) return IsRejected(key);
    }

    /// <summary>Verifies the login and returns the account status / profile so the UI can show it.</summary>
    public Task<AccountInfo> AuthenticateAsync(Credentials credentials, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var key = CredentialKey(SavedUrls(credentials).Auth());
        TaskCompletionSource<AccountInfo>? owner = null;
        Task<AccountInfo> result;
        lock (_gate)
        {
            // Returns a live cached entry when it records a failure, or when the key is not
            // currently rejected; otherwise it goes on to join or start a request.
            if (_auth.TryGetValue(key, out var cached) && cached.Until > _now())
                if (!cached.Account.Authenticated || !IsRejected(key)) return Task.FromResult(cached.Account);
            // A second caller joins the pending task, and owner stays null for it, so only the
            // first caller starts the network work.
            if (!_authPending.TryGetValue(key, out result!))
            {
                // Continuations run asynchronously, so waiters do not resume inline inside
                // CompleteAuthenticationAsync while it is setting the result.
                owner = new TaskCompletionSource<AccountInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
                result = owner.Task;
                _authPending[key] = result;
            }
        }
        // Not awaited: the outcome, including any exception, reaches every waiter through owner.
        if (owner != null) _ = CompleteAuthenticationAsync(credentials, key, owner);
        // Each caller's token only cancels its own wait; the shared request runs on
        // CancellationToken.None, so one caller cancelling does not fail the others.
        return result.WaitAsync(ct);
    }

    private async Task CompleteAuthenticationAsync(Credentials credentials, string key, TaskCompletionSource<AccountInfo> owner)
    {
        try
        {
            // Runs with no cancellation because several callers may be waiting on this one result.
            using var doc = await GetJsonAsync(credentials, u => u.Auth(), CancellationToken.None).ConfigureAwait(false);
            var account = XtreamParser.ParseAccount(doc.RootElement);
            // Server addresses from the answer are stored only for authenticated accounts, so
            // GetFromCurrentAddressAsync later has alternates to try.
            if (account.Authenticated) _addresses.Remember(credentials, XtreamParser.ParseServerAddresses(doc.RootElement));
            lock (_gate)
                if (account.Authenticated)
                { _rejectedUntil.Remove(key); _rejectedAccounts.Remove(key); _auth[key] = (account, _now().AddSeconds(10)); }
                else { Reject(key, account); _auth[key] = (account, _rejectedUntil[key]); }
            // Raised outside the lock and before the result is set, so handlers see the account
            // before any waiter resumes.
            if (account.Authenticated) AccountAuthenticated?.Invoke(credentials, account);
            owner.TrySetResult(account);
        }
        catch (Exception error) { owner.TrySetException(error); }
        finally
        {
            // Removed last, so a call arriving after completion hits the cache or starts a fresh
            // request instead of joining a finished task.
            lock (_gate) _authPending.Remove(key);
        }
    }

    public async Task<IReadOnlyList<Category>> GetCategoriesAsync(Credentials credentials, ContentType type, CancellationToken ct = default)
    {
        // The document is disposed when this method returns, so parsed results must not keep
        // JsonElement references.
        using var doc = await GetJsonAsync(credentials, u => u.Categories(type), ct).ConfigureAwait(false);
        return XtreamParser.ParseCategories(doc.RootElement);
    }

    public async Task<IReadOnlyList<MediaItem>> GetItemsAsync(Credentials credentials, ContentType type, CancellationToken ct = default)
    {
        using var doc = await GetJsonAsync(credentials, u => u.Items(type), ct).ConfigureAwait(false);
        return XtreamParser.ParseItems(doc.RootElement, type);
    }

    /// <summary>Full metadata + stream info for one movie (get_vod_info).</summary>
    public async Task<MediaInfo> GetMovieInfoAsync(Credentials credentials, int vodId, CancellationToken ct = default)
    {
        using var doc = await GetJsonAsync(credentials, u => u.MovieInfo(vodId), ct).ConfigureAwait(false);
        return XtreamParser.ParseMovieInfo(doc.RootElement);
    }

    /// <summary>All episodes of one series (get_series_info).</summary>
    public async Task<SeriesDetail> GetSeriesAsync(Credentials credentials, int seriesId, CancellationToken ct = default)
    {
        using var doc = await GetJsonAsync(credentials, u => u.SeriesInfo(seriesId), ct).ConfigureAwait(false);
        return XtreamParser.ParseSeries(doc.RootElement);
    }

    public void Dispose()
    {
        HttpClient? fallback;
        lock (_gate) fallback = _fallbackHttp;
        // When the transport was injected, the fallback is _http itself, and the check avoids
        // disposing it twice.
        if (fallback != null && fallback != _http) fallback.Dispose();
        _http.Dispose();
    }

    // ------------------------------------------------------------ internals

    /// <summary>Urls against the saved host: the request key and action name are taken from these.</summary>
    private static XtreamUrls SavedUrls(Credentials credentials) => new(credentials, credentials.Host);

    /// <summary>Handler used to retry an unreachable address of the same server: identical except its connect timeout is short, so a path that does not answer is abandoned quickly instead of waiting out the handler's connect timeout.</summary>
    private HttpClient FallbackHttp
    {
        get
        {
            lock (_gate)
            {
                // Created once and then reused for every fallback attempt of this client.
                if (_fallbackHttp != null) return _fallbackHttp;
                // With an injected handler there is no way to build one with a shorter connect
                // timeout, so alternates go through the main client.
                if (!_ownTransport) return _fallbackHttp = _http;
                // Copies the overall timeout and user agent, so only the connect timeout differs
                // from _http.
                _fallbackHttp = new HttpClient(NetworkRuntime.CreateHandler(connectTimeout: AccountAddresses.FallbackConnectTimeout), disposeHandler: true)
                { Timeout = _http.Timeout };
                _fallbackHttp.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
                return _fallbackHttp;
            }
        }
    }

    private async Task<JsonDocument> GetJsonAsync(Credentials credentials, Func<XtreamUrls, string> build, CancellationToken ct)
    {
        // Key and action come from the saved-host URL, so rejections and logs belong to the
        // credentials whichever address actually answers.
        var url = build(SavedUrls(credentials));
        var key = CredentialKey(url);
        var action = ActionName(url);
        // Shared across attempts, so alternates are tried at most once per call even when the
        // request is retried.
        var triedOthers = new StrongBox<bool>();
        var clock = Stopwatch.StartNew();
        // For example, a 503 on attempt 1 waits 400 ms, a socket error on attempt 2 waits 800 ms,
        // and a failure on attempt 3 falls through to the catches below.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var doc = await GetFromCurrentAddressAsync(credentials, build, key, triedOthers, ct).ConfigureAwait(false);
                Log.Info("api", $"{action} OK in {clock.ElapsedMilliseconds} ms" +
                    (attempt > 1 ? $" (attempt {attempt})" : "") +
                    (doc.RootElement.ValueKind == JsonValueKind.Array ? $", {doc.RootElement.GetArrayLength()} entries" : ""));
                return doc;
            }
            catch (Exception ex) when (attempt < MaxAttempts && IsTransient(ex, ct))
            {
                Log.Warn("api", $"{action} attempt {attempt} failed, retrying: {Describe(ex)} ({ex.GetType().Name}: {ex.Message})");
                // Cancellation during the wait throws OperationCanceledException with ct set; none
                // of the catches below matches it, so it reaches the caller unchanged.
                await _delay!(TimeSpan.FromMilliseconds(400 * attempt), ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not XtreamException && ex is not OperationCanceledException || ex is OperationCanceledException && !ct.IsCancellationRequested)
            {
                Log.Error("api", $"{action} failed after {attempt} attempt(s): {Describe(ex)}", ex);
                throw new XtreamException(Describe(ex), ex);
            }
            catch (XtreamException ex)
            {
                Log.Error("api", $"{action} failed: {ex.Message}", ex.InnerException);
                throw;
            }
        }
    }

    /// <summary>Tries the account's current address; when the server does not answer there, tries the other addresses of the SAME server once, with a shorter connect timeout, and keeps the one that answers.</summary>
    private async Task<JsonDocument> GetFromCurrentAddressAsync(
        Credentials credentials, Func<XtreamUrls, string> build, string key, StrongBox<bool> triedOthers, CancellationToken ct)
    {
        // The address last stored as working, or the saved one; requests always start here.
        var current = _addresses.BaseFor(credentials);
        try
        {
            return await GetJsonOnceAsync(build(new XtreamUrls(credentials, current)), key, _http, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!triedOthers.Value && _addresses.HasAlternates(credentials) && IsConnectionFailure(ex, ct))
        {
            triedOthers.Value = true;
            foreach (var candidate in _addresses.Candidates(credentials, current))
                try
                {
                    var doc = await GetJsonOnceAsync(build(new XtreamUrls(credentials, candidate)), key, FallbackHttp, ct).ConfigureAwait(false);
                    // Remember only what answered: the next request starts at this address.
                    _addresses.UseWorking(credentials, candidate);
                    Log.Info("api", "server unreachable at its current address; another address of the same server answered");
                    return doc;
                }
                catch (Exception candidateFailure) when (!ct.IsCancellationRequested && (IsConnectionFailure(candidateFailure, ct) || IsTlsFailure(candidateFailure) || candidateFailure is TaskCanceledException))
                {
                    Log.Warn("api", "another address of the server did not answer (" + candidateFailure.GetType().Name + ")");
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    // The candidate path answered: what came back IS a server answer, not a path failure.
                    _addresses.UseWorking(credentials, candidate);
                    throw;
                }
            // When every candidate fails, the original failure from the current address is
            // rethrown, so the retry loop in GetJsonAsync judges that one.
            throw;
        }
    }

    /// <summary>True when the failure means "this path never got an HTTP answer" (DNS, timeout, unreachable network) while the transport itself still works: the signal to try another address of the same server. HTTP answers (401, 403, 404, 5xx) and TLS failures are never this.</summary>
    internal static bool IsConnectionFailure(Exception exception, CancellationToken ct = default)
    {
        // Cancellation, server answers and TLS problems rule out another address helping, so they
        // are excluded before the exception chain is walked.
        if (ct.IsCancellationRequested || exception is XtreamException or XtreamHttpException
            || IsTlsFailure(exception)) return false;
        if (ServerEndpoint.IsDnsFailure(exception)) return true;
        // Walks inner exceptions because the socket error is usually wrapped by
        // HttpRequestException.
        for (var current = exception; current != null; current = current.InnerException)
        {
            if (current is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError }) return true;
            if (current is System.Net.Sockets.SocketException { SocketErrorCode:
                System.Net.Sockets.SocketError.AddressNotAvailable or System.Net.Sockets.SocketError.NetworkDown
                or System.Net.Sockets.SocketError.NetworkUnreachable or System.Net.Sockets.SocketError.TimedOut
                or System.Net.Sockets.SocketError.ConnectionRefused or System.Net.Sockets.SocketError.HostDown
                or System.Net.Sockets.SocketError.HostUnreachable })
                return true;
        }
        return false;
    }

    internal static bool IsTlsFailure(Exception exception)
    {
        // Checks the whole chain, so a wrapped AuthenticationException also counts.
        for (var current = exception; current != null; current = current.InnerException)
            if (current is AuthenticationException or HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError }) return true;
        return false;
    }

    private static string ActionName(string url)
    {
        // For example, "…&action=get_vod_info&vod_id=42" gives "get_vod_info vod_id=42", and a URL
        // with no action parameter gives "sign in".
        var match = System.Text.RegularExpressions.Regex.Match(url, @"[?&]action=([^&]+)(?:&(\w+_id=\d+))?");
        return match.Success ? match.Groups[1].Value + (match.Groups[2].Success ? " " + match.Groups[2].Value : "") : "sign in";
    }

    private async Task<JsonDocument> GetJsonOnceAsync(string url, string key, HttpClient http, CancellationToken ct)
    {
        var uri = new Uri(url);
        // Checked first, so a rejected key never reaches the server.
        lock (_gate) { if (IsRejected(key)) throw Rejection(key); }
        var wait = Cooldowns.Remaining(uri);
        // Reported as a synthetic 429 without sending; IsTransientStatus rejects 429, so the retry
        // loop does not spin on it.
        if (wait > TimeSpan.Zero) throw new XtreamHttpException(HttpStatusCode.TooManyRequests, wait);
        // Only headers are buffered; the body is streamed straight into the JSON parser.
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Records the origin's cooldown from Retry-After and keeps the resulting wait for the
            // error message.
            TimeSpan? retryIn = response.StatusCode == HttpStatusCode.TooManyRequests ? Cooldowns.Limit(uri, response.Headers.RetryAfter) : null;
            lock (_gate)
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    Reject(key);
            throw new XtreamHttpException(response.StatusCode, retryIn);
        }
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        JsonDocument document;
        // A body that is not JSON means the address is not an Xtream panel, which is reported with
        // its own message.
        try { document = await JsonDocument.ParseAsync(stream, XtreamParser.DocumentOptions, ct).ConfigureAwait(false); }
        catch (JsonException ex) { throw new XtreamException(NotXtreamMessage, ex); }
        // Only action requests are checked: a listing call that answers with an unauthenticated
        // user_info block is treated as a rejection, not data.
        if (url.Contains("&action=") && document.RootElement.ValueKind == JsonValueKind.Object
            && document.RootElement.TryGetProperty("user_info", out _) && XtreamParser.ParseAccount(document.RootElement) is { Authenticated: false } rejected)
        {
            // Keep the account: Rejection classifies it, so a subscription problem is reported
            // as such rather than as the plain rejection text.
            document.Dispose();
            lock (_gate) { Reject(key, rejected); throw Rejection(key); }
        }
        return document;
    }

    /// <summary>Retry only failures that might be transient. Server/HTTP responses are definitive and are reported immediately.</summary>
    internal static bool IsTransient(Exception exception, CancellationToken ct)
    {
        // Caller cancellation and DNS failures are never retried.
        if (ct.IsCancellationRequested) return false;
        // A name that will not resolve is a definitive connection failure for this address: repeating the
        // lookup within a few milliseconds cannot succeed.
        if (ServerEndpoint.IsDnsFailure(exception)) return false;
        // Cases in order: an unknown host is final; a socket or IO cause is retried; another
        // HttpRequestException is retried only without a status code; an Xtream HTTP error depends
        // on its status; a client timeout or an IOException is retried.
        return exception switch
        {
            HttpRequestException { InnerException: System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.HostNotFound } } => false,
            HttpRequestException { InnerException: System.Net.Sockets.SocketException or IOException } => true,
            HttpRequestException http => http.StatusCode is null,
            XtreamHttpException server => IsTransientStatus(server.StatusCode),
            TaskCanceledException => true,
            IOException => true,
            _ => false,
        };
    }

    /// <summary>
    /// For example, 503 and 408 are retried, while 404 and 429 are not.
    /// </summary>
    public static bool IsTransientStatus(HttpStatusCode code) => code is HttpStatusCode.RequestTimeout || (int)code >= 500;

    /// <summary>
    /// An exception that carries an account state gets the localized account-status text; otherwise
    /// the message is translated.
    /// </summary>
    public static string DescribeArabic(XtreamException error) =>
        error.State is { } state && error.Account is { } account ? AccountStatusText.Message(state, account.ExpiresAt, true) : DescribeArabic(error.Message, error.InnerException);

    private static string DescribeArabic(string message, Exception? inner) => message switch
    {
        RejectedMessage => "رُفض هذا الحساب. حدّث بيانات الاتصال المحفوظة في الإعدادات.",
        NotXtreamMessage => "لم يردّ الخادم كلوحة Xtream Codes. تحقق من عنوان الخادم.",
        SessionRevokedMessage => "لم يعد الاتصال المحفوظ مصرّحًا له. تحقق من بيانات الاتصال في الإعدادات.",
        _ when inner != null && message == Describe(inner) => Describe(inner, true),
        _ => message,
    };

    private static string Describe(Exception exception, bool arabic = false)
    {
        string T(string en, string ar) => arabic ? ar : en;
        // Rounds up to whole seconds with a minimum of 1: a Retry-After of 2.3 s shows 3, and a
        // missing value falls back to OriginCooldowns.DefaultWait.
        static double WaitSeconds(XtreamHttpException limited) => Math.Max(1, Math.Ceiling((limited.RetryAfter ?? OriginCooldowns.DefaultWait).TotalSeconds));
        if (ServerEndpoint.IsDnsFailure(exception)) return T(UnreachableMessage, UnreachableArabic);
        // The specific status codes must stay above the general XtreamHttpException case, because
        // the first matching arm wins.
        return exception switch
        {
            XtreamHttpException { StatusCode: HttpStatusCode.Unauthorized } => T("The server requires valid account credentials (401).", "يطلب الخادم بيانات حساب صحيحة (401)."),
            XtreamHttpException { StatusCode: HttpStatusCode.Forbidden } => T("The server denied access with all supported client identities (403). Check your server address and account with the provider.", "رفض الخادم الوصول بكل هويات المشغّل المدعومة (403). تحقق من عنوان الخادم ومن حسابك لدى المزوّد."),
            XtreamHttpException { StatusCode: HttpStatusCode.NotFound } => T("The server has no Xtream Codes API at this address (404).", "لا توجد واجهة Xtream Codes على هذا العنوان (404)."),
            XtreamHttpException { StatusCode: HttpStatusCode.TooManyRequests } limited => T($"The server asked you to wait {WaitSeconds(limited)} seconds before trying again.", $"طلب الخادم الانتظار {WaitSeconds(limited)} ثانية قبل المحاولة مرة أخرى."),
            XtreamHttpException server => T($"The server answered with an error ({(int)server.StatusCode}).", $"ردّ الخادم بخطأ ({(int)server.StatusCode}).") ,
            TaskCanceledException => T("The server took too long to answer.", "تأخّر الخادم في الرد."),
            HttpRequestException when exception.InnerException is AuthenticationException => T("The secure connection could not be verified. Check the server address and HTTPS support.", "تعذّر التحقق من الاتصال الآمن. تحقق من عنوان الخادم ودعمه لـ HTTPS."),
            HttpRequestException => T(UnreachableMessage, UnreachableArabic),
            _ => T("The request to the server failed.", "فشل الطلب إلى الخادم."),
        };
    }
}
