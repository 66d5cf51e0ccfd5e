/*
 * Keeps this device's licence state: a normalized activation code, a server-signed token with its
 * verified claims, and the device list details, all held as JSON in sealed stores under one
 * directory. The constructor loads or creates a presence secret, then loads the saved licence and
 * verifies its token against a trusted clock, and IsPro answers from those claims. Activate,
 * check, remove and rename calls are serialized by a semaphore. Each reply goes through Accept and
 * Apply under a lock, then Save writes the state and Changed is raised. Timers drive CheckAsync
 * and a Remote Pro presence pass.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SelbeNor.Core.Storage;

namespace SelbeNor.Core.Licensing;

/// <summary>
/// The local licence: the activation code, the stored token, the periodic check and device
/// management, kept in protected stores in the given directory.
/// </summary>
public sealed class LicenseService : IDisposable
{
    /// <summary>The platform this build reports to the license server.</summary>
    public const string Platform = "windows";

    /// <summary>How often a running app checks the licence with the server.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    /// <summary>How often reading <see cref="IsPro"/> saves the last-seen time.</summary>
    static readonly TimeSpan SeenSaveInterval = TimeSpan.FromMinutes(10);

    readonly ILicenseApi _api;
    readonly SealedStore _store;
    readonly TrustedClock _clock;
    readonly string _appVersion;
    readonly TimeProvider _time;
    /// <summary>
    /// The public constructor passes null here. The internal one lets a caller supply the key
    /// handed to LicenseToken.TryRead.
    /// </summary>
    readonly RSA? _key;
    readonly SemaphoreSlim _gate = new(1, 1); // one change at a time; reads take the lock
    /// <summary>
    /// Guards every mutable field below. It is held only for short synchronous sections, because C#
    /// forbids await inside a lock.
    /// </summary>
    readonly object _sync = new();
    /// <summary>
    /// Both timers are replaced by StartPeriodicChecks and cleared by Dispose.
    /// </summary>
    ITimer? _timer;
    ITimer? _presenceTimer;
    readonly SealedStore _presenceStore;
    /// <summary>
    /// Loaded or generated once in the constructor and never reassigned afterwards.
    /// </summary>
    readonly SavedPresence _presence;
    /// <summary>
    /// Null means this device is not activated, and every method reads a null code that way.
    /// </summary>
    string? _code;
    string? _token;
    LicenseClaims? _claims;
    /// <summary>
    /// In-memory copy of license.dat. Save copies _code and _token into it before writing.
    /// </summary>
    SavedLicense _saved;

    /// <summary>
    /// Delegates with a null key.
    /// </summary>
    public LicenseService(
        ILicenseApi api,
        string directory,
        ISecretProtector protector,
        string deviceId,
        string appVersion,
        TimeProvider? time = null,
        TrustedClock? clock = null)
        : this(api, directory, protector, deviceId, appVersion, time, key: null, clock: clock) { }

    internal LicenseService(
        ILicenseApi api,
        string directory,
        ISecretProtector protector,
        string deviceId,
        string appVersion,
        TimeProvider? time,
        RSA? key,
        TrustedClock? clock = null)
    {
        _api = api;
        DeviceId = deviceId;
        _appVersion = appVersion;
        _time = time ?? TimeProvider.System;
        _key = key;
        _store = new SealedStore(protector, "license", deviceId, new FileMirror(Path.Combine(directory, "license.dat")));

        _presenceStore = new SealedStore(
            protector, "presence", deviceId, new FileMirror(Path.Combine(directory, "presence.dat")));
        var presenceRead = _presenceStore.Read();
        SavedPresence? savedPresence = null;
        try
        {
            // Only exactly one valid entry counts. Zero or several entries leave savedPresence
            // null, so a fresh secret is generated.
            if (presenceRead.Valid.Count == 1)
                savedPresence = JsonSerializer.Deserialize<SavedPresence>(presenceRead.Valid[0], JsonFile.Options);
        }
        catch (JsonException)
        {
            // A malformed json body in an authenticated envelope is treated as a missing secret.
        }

        var secret = savedPresence?.Secret;
        // The secret must be exactly 64 lowercase hex characters. Anything else, uppercase
        // included, is replaced by 32 new random bytes written as lowercase hex, which also
        // changes RemoteDeviceReference.
        _presence = secret is null || !Regex.IsMatch(secret, "^[a-f0-9]{64}$")
            ? new SavedPresence { Secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant() }
            : savedPresence!;
        // Written back on every construction, even when unchanged, so a newly generated secret is
        // stored before it is ever sent.
        _presenceStore.Write(JsonSerializer.Serialize(_presence, JsonFile.Options));
        // Unless a clock is given, the clock gets its own "clock" store in the same directory.
        _clock = clock ?? new TrustedClock(
            _time,
            new SealedStore(protector, "clock", deviceId, new FileMirror(Path.Combine(directory, "clock.dat"))));

        var read = _store.Read();
        // The same one-valid-entry rule applies here. Parse yields null for malformed JSON.
        var parsed = read.Valid.Count == 1 ? Parse(read.Valid[0]) : null;
        // Only state that is present but unreadable sets WasTampered. With no stored entry at all,
        // the service just starts empty and does not save.
        if (parsed is null && read.Present)
        {
            // A tampered or mismatched entry is treated as absent and replaced.
            WasTampered = true;
            _saved = new SavedLicense();
            // _code and _token are still null here, so this overwrites the store with an empty
            // licence.
            Save();
        }
        else
        {
            _saved = parsed ?? new SavedLicense();
        }

        _code = LicenseCode.Normalize(_saved.Code);
        _token = string.IsNullOrEmpty(_saved.Token) ? null : _saved.Token;
        // The saved last-seen time and, below, the verified token's issue time are both passed to
        // the clock before any IsPro read.
        if (_saved.SeenUtc is { } seen)
            _clock.Raise(seen);
        // The token is only verified when a code exists, and it is checked against this device id,
        // the code and _key.
        _claims = _code is null ? null : LicenseToken.TryRead(_token, deviceId, _code, _key);
        if (_claims is not null)
            _clock.Raise(_claims.IssuedAt);
    }

    /// <summary>True when the stored state existed but would not read back.</summary>
    public bool WasTampered { get; }
    public event EventHandler? Changed;

    public string DeviceId { get; }

    /// <summary>
    /// Public reference derived from SHA-256 of the local presence secret: the last eight hex digits.
    /// </summary>
    public string RemoteDeviceReference
    {
        get
        {
            // The SHA-256 digest becomes 64 lowercase hex characters and the last eight are
            // returned. It depends only on the secret, so it stays stable while presence.dat keeps
            // it.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_presence.Secret))).ToLowerInvariant();
            return hash[^8..];
        }
    }

    public bool IsPro
    {
        get
        {
            lock (_sync)
            {
                // Returns false without verified claims or when the clock reports tampering,
                // whatever the expiry.
                if (_claims is null || _clock.Tampered) return false;
                var now = _clock.Now;
                // Debounced: IsPro is polled often, so the last-seen time is saved at most once per SeenSaveInterval.
                if (_code is not null && (_saved.SeenUtc is not { } seenUtc || now - seenUtc >= SeenSaveInterval))
                {
                    // With the 10-minute interval, a read at minute 0 saves, a read at minute 5
                    // does not, and a read at minute 10 saves again. So a plain property read can
                    // write to disk.
                    _saved.SeenUtc = now;
                    Save();
                }
                // The comparison is strict, so a token whose Expires equals now is not Pro.
                return _claims.Expires > now;
            }
        }
    }

    public bool HasCode { get { lock (_sync) return _code is not null; } }

    public string? MaskedCode { get { lock (_sync) return _code is null ? null : LicenseCode.Mask(_code); } }

    public DateTimeOffset? TokenExpires { get { lock (_sync) return _claims?.Expires; } }

    public DateTimeOffset? LastChecked { get { lock (_sync) return _saved.LastCheckedUtc; } }

    public IReadOnlyList<LicenseDevice> Devices
    {
        // Returns a new list each time, so callers cannot change the saved devices.
        get { lock (_sync) return _saved.Devices.Select(d => d.ToDevice()).ToList(); }
    }

    public int? SwapsLeft { get { lock (_sync) return _saved.SwapsLeft; } }

    /// <summary>
    /// A null or non-positive value falls back to 3: a saved 0 reads as 3, a saved 5 reads as 5.
    /// </summary>
    public int MaxDevices { get { lock (_sync) return _saved.MaxDevices is > 0 ? _saved.MaxDevices.Value : 3; } }

    /// <summary>
    /// What to say the next time someone opens the licence view. Cleared by <see cref="ClearNotice"/>.
    /// </summary>
    public string Notice { get { lock (_sync) return _saved.Notice ?? ""; } }

    public void ClearNotice()
    {
        lock (_sync)
        {
            // Already empty means no save and no Changed event.
            if (string.IsNullOrEmpty(_saved.Notice)) return;
            _saved.Notice = "";
            Save();
        }
        // Raised after the lock is released, so handlers do not run inside it.
        OnChanged();
    }

    public async Task<LicenseReply> ActivateAsync(
        string code,
        string? deviceName,
        long? replaceRef = null,
        CancellationToken cancellationToken = default)
    {
        // The code is normalized before waiting on the gate, so an unusable code fails with status
        // 404 and no network call.
        var normalized = LicenseCode.Normalize(code)
            ?? throw new LicenseApiException(404, "invalid_code", "This activation code is not valid.");

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The device name is trimmed, and replaceRef is passed through unchanged.
            var reply = await _api.ActivateAsync(Identity(normalized), deviceName?.Trim(), replaceRef, cancellationToken).ConfigureAwait(false);

            lock (_sync)
            {
                // Throwing here leaves code, token and claims as they were, because those fields
                // are assigned only after Accept succeeds.
                var claims = Accept(reply.Token, normalized)
                    ?? throw new LicenseUnreachableException("The license server sent a token that could not be verified.");
                _code = normalized;
                _token = reply.Token;
                _claims = claims;
                // A successful activation clears any earlier notice, such as device_removed.
                _saved.Notice = "";
                Apply(reply);
                Save();
            }
            OnChanged();
            return reply;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<LicenseCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string? code;
            // Only gated methods and the constructor change _code, so this snapshot still holds
            // when the reply arrives.
            lock (_sync) code = _code;
            // Returns NoCode without contacting the server.
            if (code is null) return LicenseCheckResult.NoCode;

            try
            {
                var reply = await _api.CheckAsync(Identity(code), cancellationToken).ConfigureAwait(false);
                lock (_sync)
                {
                    var claims = Accept(reply.Token, code);
                    // A token that fails verification, is older than one already accepted, or has
                    // expired is reported as Unreachable, and the previous token is kept.
                    if (claims is null) return LicenseCheckResult.Unreachable;
                    _token = reply.Token;
                    _claims = claims;
                    Apply(reply);
                    Save();
                }
                OnChanged();
                return LicenseCheckResult.Active;
            }
            catch (LicenseApiException e) when (e.EndsPro)
            {
                // Status 410 is stored as the notice device_removed. Any other ending error is
                // stored under its Error code.
                End(e.Status == 410 ? "device_removed" : e.Error);
                return LicenseCheckResult.Ended;
            }
            catch (LicenseApiException)
            {
                // Other API errors leave all state untouched.
                return LicenseCheckResult.Unreachable;
            }
            catch (LicenseUnreachableException)
            {
                return LicenseCheckResult.Unreachable;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> RemoveDeviceAsync(long deviceRef, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Throws a 410 device_removed error before any network call when the device is not
            // activated.
            var code = RequireCode();
            LicenseReply reply;
            try
            {
                reply = await _api.RemoveDeviceAsync(Identity(code), deviceRef, cancellationToken).ConfigureAwait(false);
            }
            catch (LicenseApiException e) when (e.EndsPro)
            {
                End(e.Status == 410 ? "device_removed" : e.Error);
                // State is wiped first, then the error is rethrown so the caller still sees it.
                throw;
            }
            lock (_sync)
            {
                // The reply's token is neither verified nor stored here. Only device list fields
                // and LastCheckedUtc change.
                Apply(reply);
                Save();
            }
            OnChanged();
            // Whenever this line is reached the result is true. Failures surface as exceptions.
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Rename one of this code's devices. The server enforces who may do so.
    /// </summary>
    public async Task RenameDeviceAsync(long deviceRef, string name, CancellationToken cancellationToken = default)
    {
        // Collapse whitespace and check the length the way the server does, so a hopeless name
        // is told so without a round trip. The server still decides.
        var clean = string.Join(' ', (name ?? "").Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        // For example, "  my   laptop " becomes "my laptop" (9 characters) and is sent. An
        // all-whitespace name becomes empty and is rejected, and so is a 41-character name.
        if (clean.Length is 0 or > 40)
            throw new LicenseApiException(400, "bad_request", "Device names are 1 to 40 characters.");

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var code = RequireCode();
            LicenseReply reply;
            try
            {
                reply = await _api.RenameDeviceAsync(Identity(code), deviceRef, clean, cancellationToken).ConfigureAwait(false);
            }
            catch (LicenseApiException e) when (e.EndsPro)
            {
                End(e.Status == 410 ? "device_removed" : e.Error);
                throw;
            }
            lock (_sync)
            {
                Apply(reply);
                Save();
            }
            OnChanged();
        }
        finally
        {
            _gate.Release();
        }
    }

    public void StartPeriodicChecks(string deviceName = "Windows")
    {
        lock (_sync)
        {
            _timer?.Dispose();
            // The first check runs at once, then every six hours. The task is discarded because
            // CheckAsync turns API and network failures into results. Calling this again replaces
            // the existing timers.
            _timer = _time.CreateTimer(_ => _ = CheckAsync(), null, TimeSpan.Zero, CheckInterval);
            _presenceTimer?.Dispose();
            // The 30-second presence timer exists only when the API implements IRemoteProApi.
            if (_api is IRemoteProApi)
                _presenceTimer = _time.CreateTimer(_ => _ = RefreshRemoteProAsync(deviceName), null,
                    TimeSpan.Zero, TimeSpan.FromSeconds(30));
        }
    }

    /// <summary>One Remote Pro presence pass for this device.</summary>
    public async Task RefreshRemoteProAsync(string deviceName, CancellationToken cancellationToken = default)
    {
        // Not gated, so a pass can overlap the gated calls. It works from a code and token
        // snapshot taken under the lock.
        if (_api is not IRemoteProApi proApi) return;
        string? code, token;
        lock (_sync) { code = _code; token = _token; }
        if (code is null) return;
        try
        {
            // A false ping ends the pass quietly.
            if (!await proApi.PingAsync(token, cancellationToken).ConfigureAwait(false)) return;

            // Sends the presence secret as SharedKey, together with the reference derived from its
            // hash.
            var device = new RemoteProDeviceInfo
            {
                DisplayName = deviceName,
                Platform = Platform,
                DeviceRef = RemoteDeviceReference,
                SharedKey = _presence.Secret
            };

            // The steps run in order. A failure at any step skips the rest until the next tick,
            // and the results of the listing calls are not used here.
            await proApi.ActiveDeviceAsync(token, device, cancellationToken).ConfigureAwait(false);
            await proApi.ActiveDevicesAsync(token, cancellationToken).ConfigureAwait(false);
            await proApi.ServerPathsAsync(token, theaterOnly: true, cancellationToken: cancellationToken).ConfigureAwait(false);
            await proApi.PresenceAsync(token, _presence.Secret, cancellationToken).ConfigureAwait(false);
        }
        catch (LicenseApiException e) when (e.Status == 403 && e.Error == "pro_required")
        {
            // The filtered catch comes first, so only a 403 pro_required sets this flag. Other API
            // errors fall through to the next catch.
            _api.RemoteProUnavailable = true;
        }
        catch (LicenseApiException) { /* server unreachable: try again next tick */ }
        catch (LicenseUnreachableException) { /* network stack unavailable */ }
    }
    /// <summary>
    /// Stops both timers. Checks already started by a tick are not cancelled.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            _timer?.Dispose();
            _timer = null;
            _presenceTimer?.Dispose();
            _presenceTimer = null;
        }
    }

    LicenseIdentity Identity(string code) => new(code, DeviceId, Platform, _appVersion);

    string RequireCode()
    {
        lock (_sync) return _code ?? throw new LicenseApiException(410, "device_removed", "This device is not activated.");
    }

    /// <summary>
    /// Keeps only the notice and SeenUtc. Devices, counts and MaxIssuedUtc are dropped, so a later
    /// activation accepts a token of any issue time again.
    /// </summary>
    void End(string notice)
    {
        lock (_sync)
        {
            _code = null;
            _token = null;
            _claims = null;
            _saved = new SavedLicense { Notice = notice, SeenUtc = _saved.SeenUtc };
            Save();
        }
        OnChanged();
    }

    /// <summary>
    /// A null field in the reply keeps the previous value. LastCheckedUtc comes from the time
    /// provider, not the trusted clock.
    /// </summary>
    void Apply(LicenseReply reply)
    {
        if (reply.Devices is { } devices)
            _saved.Devices = devices.Select(SavedDevice.From).ToList();
        if (reply.SwapsLeft is { } left)
            _saved.SwapsLeft = left;
        if (reply.MaxDevices is { } max)
            _saved.MaxDevices = max;
        _saved.LastCheckedUtc = _time.GetUtcNow();
    }

    /// <summary>
    /// Called under _sync, and it does not save. A token with a valid signature is still rejected
    /// if it was issued before the newest token already accepted. For example, with MaxIssuedUtc at
    /// T, a token issued one hour before T is refused, while one issued exactly at T passes. The
    /// server time is fed to the clock before expiry is judged. SeenUtc is updated even when the
    /// token then fails the expiry check.
    /// </summary>
    LicenseClaims? Accept(string? token, string code)
    {
        var claims = LicenseToken.TryRead(token, DeviceId, code, _key);
        if (claims is null) return null;
        if (_saved.MaxIssuedUtc is { } high && claims.IssuedAt < high) return null;

        _clock.ObserveServerTime(claims.IssuedAt);
        var now = _clock.Now;
        _saved.SeenUtc = now;
        if (claims.Expires <= now) return null;

        _saved.MaxIssuedUtc = claims.IssuedAt;
        return claims;
    }

    void Save()
    {
        // Callers hold _sync, except during construction. Empty strings stand for no code or no
        // token.
        _saved.Code = _code ?? "";
        _saved.Token = _token ?? "";
        _store.Write(JsonSerializer.Serialize(_saved, JsonFile.Options));
    }

    static SavedLicense? Parse(string payload)
    {
        // Null here makes the constructor treat the stored entry as tampered.
        try { return JsonSerializer.Deserialize<SavedLicense>(payload, JsonFile.Options); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Raised synchronously on the calling thread.
    /// </summary>
    void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);

    // The local presence secret: 32 random bytes as 64 lower-hex chars.
    sealed class SavedPresence
    {
        public string Secret { get; set; } = "";
        public string? Code { get; set; }
    }

    /// <summary>
    /// Shape of the JSON kept in license.dat.
    /// </summary>
    sealed class SavedLicense
    {
        public string Code { get; set; } = "";
        public string Token { get; set; } = "";
        public List<SavedDevice> Devices { get; set; } = new();
        public int? SwapsLeft { get; set; }
        public int? MaxDevices { get; set; }
        public DateTimeOffset? LastCheckedUtc { get; set; }
        public string? Notice { get; set; }
        public DateTimeOffset? MaxIssuedUtc { get; set; }
        public DateTimeOffset? SeenUtc { get; set; }
    }

    sealed class SavedDevice
    {
        public long Ref { get; set; }
        public string Name { get; set; } = "";
        public string Platform { get; set; } = "";
        public DateTimeOffset? LastSeen { get; set; }
        public bool Current { get; set; }

        /// <summary>
        /// Copies every field both ways, so the saved and public device forms carry the same data.
        /// </summary>
        public static SavedDevice From(LicenseDevice device) =>
            new() { Ref = device.Ref, Name = device.Name, Platform = device.Platform, LastSeen = device.LastSeen, Current = device.Current };

        public LicenseDevice ToDevice() => new(Ref, Name, Platform, LastSeen, Current);
    }
}
