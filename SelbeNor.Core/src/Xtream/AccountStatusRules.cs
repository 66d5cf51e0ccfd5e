namespace SelbeNor.Core.Xtream;

/// <summary>The rules for deciding an account's state.</summary>
public static class AccountStatusRules
{
    /// <summary>How close to its end an account still counts as active.</summary>
    public const int WarningDays = 7;

    /// <summary>Works out an account's state.</summary>
    public static AccountState Classify(AccountInfo account, DateTimeOffset now)
    {
        // A missing status is treated as empty, so only the end date can still decide the state.
        var status = account.Status?.Trim() ?? "";

        // Authentication wins over any status text. An end date already passed still gives
        // ExpiringSoon: 7 days left gives ExpiringSoon, while 7 days and one second left gives
        // Active.
        if (account.Authenticated)
        {
            return account.ExpiresAt is { } expiry && expiry - now <= TimeSpan.FromDays(WarningDays)
                ? AccountState.ExpiringSoon
                : AccountState.Active;
        }

        // Status words are matched trimmed and case-insensitively. Banned is checked before
        // Disabled, and Disabled before Expired.
        if (status.Equals("Banned", StringComparison.OrdinalIgnoreCase))
        {
            return AccountState.Banned;
        }

        if (status.Equals("Disabled", StringComparison.OrdinalIgnoreCase) ||
            status.Equals("Suspended", StringComparison.OrdinalIgnoreCase))
        {
            return AccountState.Disabled;
        }

        // A passed end date counts as Expired even when the status says nothing.
        if (status.Equals("Expired", StringComparison.OrdinalIgnoreCase) ||
            (account.ExpiresAt is { } lapsed && lapsed <= now))
        {
            return AccountState.Expired;
        }

        return AccountState.WrongCredentials;
    }

    /// <summary>Whether a state is about the subscription rather than the owner.</summary>
    public static bool IsSubscriptionProblem(AccountState state) =>
        state is AccountState.Expired or AccountState.Disabled or AccountState.Banned;
}
