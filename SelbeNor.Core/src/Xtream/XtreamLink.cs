using System;
using System.Text.RegularExpressions;

namespace SelbeNor.Core.Xtream;

/// <summary>
/// An Xtream login (server, username, password) recognised in a pasted link.
/// </summary>
public sealed record XtreamLink(string Server, string Username, string Password)
{
    // RFC 3986-ish scheme grammar: letter, then letter/digit/+/-/.
    private static readonly Regex Scheme =
        new(@"^[A-Za-z][A-Za-z0-9+.-]*://", RegexOptions.Compiled);

    /// <summary>
    /// Requires an explicit query string, adds a missing scheme, normalizes the server through
    /// <c>ServerAddress.Normalize</c>, and reads the login from the URL's own query so parameter
    /// order doesn't matter. The first occurrence of each parameter wins; values are
    /// percent-decoded.
    /// </summary>
    public static bool TryParse(string? input, out XtreamLink? link)
    {
        link = null;
        string raw = input?.Trim() ?? "";
        // A plain address with no query is not a link, since the login can only come from the
        // query string. A space means free text rather than a URL.
        if (raw.Length == 0 || raw.Contains(' ') || raw.IndexOf('?') < 0)
        {
            return false;
        }
        if (!Scheme.IsMatch(raw))
        {
            // Without a scheme, text such as "host:8080/get.php?..." would not parse as an
            // absolute URI with that host.
            raw = "http://" + raw;
        }
        if (!Uri.TryCreate(raw, UriKind.Absolute, out Uri? uri))
        {
            return false;
        }
        string server = ServerAddress.Normalize(uri.GetLeftPart(UriPartial.Authority));
        if (server.Length == 0)
        {
            return false;
        }
        string? username = null, password = null;
        // Uri.Query is still percent-encoded, so an encoded & or = inside a password survives the
        // split and is decoded afterwards.
        foreach (string pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int equals = pair.IndexOf('=');
            if (equals <= 0)
            {
                continue;
            }
            string key = pair[..equals];
            string value = pair[(equals + 1)..];
            if (key.Equals("username", StringComparison.OrdinalIgnoreCase))
            {
                // An empty first value still blocks later ones, and the check below then rejects
                // it.
                username ??= Decode(value);
            }
            else if (key.Equals("password", StringComparison.OrdinalIgnoreCase))
            {
                password ??= Decode(value);
            }
        }
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            return false;
        }
        link = new XtreamLink(server, username, password);
        return true;
    }

    /// <summary>
    /// Percent-decodes one query value; a hard failure (e.g. an incomplete <c>%</c> at the end)
    /// falls back to the raw text rather than abandoning the whole parse.
    /// </summary>
    private static string Decode(string raw)
    {
        try
        {
            return Uri.UnescapeDataString(raw);
        }
        catch (UriFormatException)
        {
            return raw;
        }
    }
}
