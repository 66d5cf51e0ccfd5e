using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json;
using SelbeNor.Core.Diagnostics;

namespace SelbeNor.Core.Xtream;

/// <summary>
/// The server addresses remembered for provider accounts, and the one that
/// each of them answered on last.
/// </summary>
public sealed class AccountAddresses
{
    /// <summary>The most other addresses remembered for one account.</summary>
    private const int MaxAddresses = 8;

    /// <summary>How long a connection to a fallback address may take.</summary>
    public static readonly TimeSpan FallbackConnectTimeout = TimeSpan.FromSeconds(3);

    private readonly object _gate = new();
    /// <summary>
    /// Keyed by AccountIdentity.Id ("host|username"). Each list holds normalized addresses in the
    /// order they were offered: at most MaxAddresses, no duplicates, and never the account's own
    /// saved address.
    /// </summary>
    private readonly Dictionary<string, List<string>> _alternates = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds only an address that is in the account's alternates. An answer on the saved address
    /// removes the entry instead, so the saved address is implied when there is no entry.
    /// </summary>
    private readonly Dictionary<string, string> _working = new(StringComparer.Ordinal);
    private string? _path;
    /// <summary>
    /// A 0/1 flag set with Interlocked, so the network handlers are attached only once.
    /// </summary>
    private int _watching;

    /// <summary>Raised when the remembered working addresses are forgotten.</summary>
    public event Action? Reset;

    /// <summary>The instance the rest of the program uses.</summary>
    public static AccountAddresses Shared { get; } = new();

    private static string Key(Credentials credentials) => AccountIdentity.Id(credentials);

    /// <summary>
    /// The addresses worth remembering from what the provider itself offered:
    /// the same Xtream service reachable under another name or spelling.
    /// </summary>
    public static IReadOnlyList<string> Filter(string? savedHost, IEnumerable<string>? advertised)
    {
        // The saved address is normalized the same way as the offered ones, so the provider
        // listing its own address again is dropped.
        var saved = ServerAddress.Normalize(savedHost);
        var kept = new List<string>();

        foreach (var raw in advertised ?? [])
        {
            var line = raw?.Trim() ?? "";

            if (!line.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !line.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Addresses carrying user info (user:password@) are never kept.
            if (!Uri.TryCreate(line, UriKind.Absolute, out var uri) || uri.Host.Length == 0 || uri.UserInfo.Length > 0)
            {
                continue;
            }

            var normal = ServerAddress.Normalize(line);

            // Duplicates are judged after normalization, so two spellings of one address keep only
            // the first.
            if (normal.Length == 0 ||
                normal == saved ||
                kept.Contains(normal))
            {
                continue;
            }

            kept.Add(normal);

            // Any further offered addresses are ignored once the limit is reached.
            if (kept.Count == MaxAddresses)
            {
                break;
            }
        }

        return kept;
    }

    /// <summary>Reads the remembered alternates from the file.</summary>
    public void Load(string path)
    {
        lock (_gate)
        {
            // The path is set before anything is read, so Save writes there even when the file is
            // missing or unreadable.
            _path = path;
            // Loading replaces everything, including the working addresses, which are never stored
            // in the file.
            _alternates.Clear();
            _working.Clear();

            try
            {
                if (!File.Exists(path))
                {
                    return;
                }

                var loaded = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(path)) ?? new();

                foreach (var (key, stored) in loaded)
                {
                    // The stored lists are filtered again against the key's host part. An entry
                    // left empty is dropped rather than kept.
                    var addresses = Filter(key.Split('|', 2)[0], stored);

                    if (addresses.Count > 0)
                    {
                        _alternates[key] = addresses.ToList();
                    }
                }
            }
            catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
            {
                Log.Warn("network", $"Could not read the remembered server addresses: {error.GetType().Name}");
            }
        }
    }

    /// <summary>
    /// Remembers this account's server addresses for this session and the
    /// next.
    /// </summary>
    public void Remember(Credentials credentials, IEnumerable<string> advertised)
    {
        var addresses = Filter(credentials.Host, advertised);
        var key = Key(credentials);

        lock (_gate)
        {
            var previous = _alternates.TryGetValue(key, out var stored) ? stored : null;

            // An unchanged list, or nothing offered for an unknown account, returns without
            // rewriting the file.
            if (previous is null ? addresses.Count == 0 : previous.SequenceEqual(addresses))
            {
                return;
            }

            if (addresses.Count == 0)
            {
                // An empty offer forgets the account, so HasAlternates turns false and Candidates
                // returns nothing.
                _alternates.Remove(key);
            }
            else
            {
                _alternates[key] = addresses.ToList();
            }

            // Where it answered on last, and still does, answers first again.
            if (_working.TryGetValue(key, out var answered) &&
                !addresses.Contains(answered))
            {
                _working.Remove(key);
            }

            // Saved under the lock so two writers never interleave on the file.
            Save();
        }

        Log.Info("network", $"remembered {addresses.Count} other address(es) for this server");
    }

    /// <summary>Whether this account has alternates remembered.</summary>
    public bool HasAlternates(Credentials credentials)
    {
        lock (_gate)
        {
            return _alternates.ContainsKey(Key(credentials));
        }
    }

    /// <summary>The account's remembered alternate addresses, in order.</summary>
    public IReadOnlyList<string> Alternates(Credentials credentials)
    {
        lock (_gate)
        {
            // A copy is returned, so callers cannot change the stored list.
            return _alternates.TryGetValue(Key(credentials), out var stored)
                ? stored.ToArray()
                : Array.Empty<string>();
        }
    }

    /// <summary>
    /// The address an account's sessions start at: the one it last answered
    /// on, else the one it came from.
    /// </summary>
    public string BaseFor(Credentials credentials)
    {
        lock (_gate)
        {
            return _working.TryGetValue(Key(credentials), out var working)
                ? working
                : XtreamUrls.NormalizeHost(credentials.Host);
        }
    }

    /// <summary>
    /// The addresses to try an account's URL on, in order — the one failed
    /// on is left out, everything else remembered for the account is in.
    /// </summary>
    public IReadOnlyList<string> Candidates(Credentials credentials, string? failed)
    {
        lock (_gate)
        {
            // With no alternates there is nothing to fall back to, so even the saved address is
            // not returned.
            if (!_alternates.TryGetValue(Key(credentials), out var stored))
            {
                return Array.Empty<string>();
            }

            var home = XtreamUrls.NormalizeHost(credentials.Host);

            // The saved address comes first, then the alternates in stored order. For saved A and
            // alternates B, C, with A failed, the result is B, C.
            return new[] { home }
                .Concat(stored)
                .Where(address => !Same(address, failed))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }

    /// <summary>Remembers the address an account last answered on.</summary>
    public void UseWorking(Credentials credentials, string address)
    {
        var key = Key(credentials);

        lock (_gate)
        {
            // Answering on the saved address clears the entry, so BaseFor returns the saved
            // address again.
            if (Same(address, XtreamUrls.NormalizeHost(credentials.Host)))
            {
                _working.Remove(key);
            }
            else if (_alternates.TryGetValue(key, out var stored) &&
                     stored.Any(known => Same(known, address)))
            {
                _working[key] = address;
            }
        }
    }

    /// <summary>
    /// Forgets which alternate worked, so the account's saved address is
    /// tried first again — for when the network around it changed.
    /// </summary>
    public void ResetWorking()
    {
        bool hadAny;

        lock (_gate)
        {
            // Only used to decide whether to log.
            hadAny = _working.Count > 0;
            _working.Clear();
        }

        if (hadAny)
        {
            Log.Info("network", "network changed; using the saved server addresses again");
        }

        // Raised on every call after the lock is released, including when nothing was cleared. It
        // may run on a network-change thread.
        Reset?.Invoke();
    }

    /// <summary>Starts watching for network changes, which forget the working addresses.</summary>
    public void WatchNetworkChanges()
    {
        if (Interlocked.Exchange(ref _watching, 1) == 1)
        {
            return;
        }

        // The handlers are never detached.
        NetworkChange.NetworkAddressChanged += (_, _) => ResetWorking();
        NetworkChange.NetworkAvailabilityChanged += (_, _) => ResetWorking();
    }

    /// <summary>
    /// Points a URL at the address its account last answered on, when that
    /// is not where the URL already goes.
    /// </summary>
    public string Rewrite(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            return url;
        }

        var host = ServerAddress.Normalize(uri.GetLeftPart(UriPartial.Authority));

        lock (_gate)
        {
            // Only accounts with a working alternate are looked at. When several match, the first
            // in dictionary enumeration order wins.
            foreach (var (account, working) in _working)
            {
                if (!_alternates.TryGetValue(account, out var stored))
                {
                    continue;
                }

                var home = ServerAddress.Normalize(account.Split('|', 2)[0]);

                // A URL already on the working address is left alone. One on the saved address or
                // any alternate is moved.
                if (host != ServerAddress.Normalize(working) &&
                    (host == home || stored.Contains(host)))
                {
                    return working.TrimEnd('/') + uri.PathAndQuery + uri.Fragment;
                }
            }
        }

        return url;
    }

    /// <summary>
    /// Moves a URL onto its account's current address: the one it last
    /// answered on, else its own.
    /// </summary>
    public string Rebase(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            return url;
        }

        lock (_gate)
        {
            var account = AccountOf(uri);

            if (account is null)
            {
                return url;
            }

            // Unlike Rewrite, this moves a URL back to the saved address when no alternate is
            // working.
            var current = _working.TryGetValue(account, out var working)
                ? working
                : XtreamUrls.NormalizeHost(account.Split('|', 2)[0]);

            if (Same(current, uri.GetLeftPart(UriPartial.Authority)))
            {
                return url;
            }

            return current.TrimEnd('/') + uri.PathAndQuery + uri.Fragment;
        }
    }

    /// <summary>The same request on every other address its account is known by.</summary>
    public IReadOnlyList<Uri> OtherAddressesOf(Uri url)
    {
        if (url.Scheme is not ("http" or "https"))
        {
            return Array.Empty<Uri>();
        }

        lock (_gate)
        {
            var account = AccountOf(url);

            if (account is null)
            {
                return Array.Empty<Uri>();
            }

            var current = url.GetLeftPart(UriPartial.Authority);
            var others = new List<Uri>();

            // The indexer cannot miss, because AccountOf only returns keys of _alternates. The
            // fragment is not carried over.
            foreach (var address in new[] { XtreamUrls.NormalizeHost(account.Split('|', 2)[0]) }.Concat(_alternates[account]))
            {
                if (!Same(address, current) &&
                    Uri.TryCreate(address.TrimEnd('/') + url.PathAndQuery, UriKind.Absolute, out var other) &&
                    !others.Contains(other))
                {
                    others.Add(other);
                }
            }

            return others;
        }
    }

    /// <summary>Remembers the address a request was answered on for its account.</summary>
    public void UseWorking(Uri answered)
    {
        lock (_gate)
        {
            var account = AccountOf(answered);

            if (account is null)
            {
                return;
            }

            var address = ServerAddress.Normalize(answered.GetLeftPart(UriPartial.Authority));

            if (Same(address, account.Split('|', 2)[0]))
            {
                _working.Remove(account);
                return;
            }

            // The indexer cannot miss, because AccountOf only returns keys of _alternates.
            if (_alternates[account].Any(known => Same(known, address)))
            {
                _working[account] = address;
            }
        }
    }

    /// <summary>
    /// A best guess at which saved account the request belongs to, for the
    /// places that can only see the URL they were handed.
    /// </summary>
    private string? AccountOf(Uri url)
    {
        var host = ServerAddress.Normalize(url.GetLeftPart(UriPartial.Authority));

        if (host.Length == 0)
        {
            return null;
        }

        string? fallback = null;

        foreach (var (account, stored) in _alternates)
        {
            var parts = account.Split('|', 2);

            if (host == ServerAddress.Normalize(parts[0]) || stored.Contains(host))
            {
                // Prefers the account whose username appears as a whole, escaped path segment.
                if (parts.Length == 2 && url.AbsolutePath.Contains("/" + Uri.EscapeDataString(parts[1]) + "/", StringComparison.Ordinal))
                {
                    return account;
                }

                // Otherwise the first account matching the host, in enumeration order.
                fallback ??= account;
            }
        }

        return fallback;
    }

    private static bool Same(string? a, string? b) =>
        string.Equals(ServerAddress.Normalize(a), ServerAddress.Normalize(b), StringComparison.Ordinal);

    private void Save()
    {
        // Before Load there is no path, so changes live only in memory.
        if (_path is null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);

            // Writing to a temporary file and moving it over replaces the file whole. A failed
            // write leaves the previous file in place.
            var temporary = _path + ".tmp";
            // Only the alternates are saved; working addresses last for the session only.
            File.WriteAllText(temporary, JsonSerializer.Serialize(_alternates));
            File.Move(temporary, _path, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Warn("network", $"Could not save the remembered server addresses: {error.GetType().Name}");
        }
    }
}
