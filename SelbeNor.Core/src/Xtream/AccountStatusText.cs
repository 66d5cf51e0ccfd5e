/*
 * Builds the message a user sees for an account state, in English or Arabic, from the state and an
 * optional end date. The date is formatted once up front; when it is missing, the undated wording
 * is chosen for the states that mention a date.
 */
using System.Globalization;

namespace SelbeNor.Core.Xtream;

/// <summary>What the user is told about an account's state, in English or Arabic.</summary>
public static class AccountStatusText
{
    /// <summary>
    /// The wrong-credentials text is a fixed constant in both languages, returned as is with no
    /// date.
    /// </summary>
    public const string WrongCredentialsEnglish = "Wrong username or password.";

    public const string WrongCredentialsArabic = "اسم المستخدم أو كلمة المرور غير صحيحة.";

    /// <summary>The message for a state, with the end date where one is known.</summary>
    public static string Message(AccountState state, DateTimeOffset? expiresAt, bool arabic)
    {
        // The end date is shifted to local time before formatting, so the day shown is the user's
        // own. The invariant culture keeps Western digits even in the Arabic text. A null
        // expiresAt leaves the date empty.
        var date = expiresAt is { } expiry
            ? expiry.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : "";

        // Active, and any state not listed here, gets an empty string.
        return state switch
        {
            AccountState.Expired => arabic
                ? date.Length > 0
                    ? "انتهى اشتراكك لدى هذا المزوّد في " + date + ". جدّده لدى المزوّد ثم سجّل الدخول من جديد."
                    : "انتهى اشتراكك لدى هذا المزوّد. جدّده لدى المزوّد ثم سجّل الدخول من جديد."
                : date.Length > 0
                    ? "Your subscription with this provider ended on " + date + ". Renew it with your provider, then sign in again."
                    : "Your subscription with this provider has ended. Renew it with your provider, then sign in again.",
            AccountState.Disabled => arabic
                ? "أوقف المزوّد هذا الحساب. تواصل مع المزوّد لإعادة تفعيله."
                : "The provider has suspended this account. Contact your provider to turn it back on.",
            AccountState.Banned => arabic
                ? "حظر المزوّد هذا الحساب. تواصل مع المزوّد."
                : "The provider has blocked this account. Contact your provider.",
            AccountState.ExpiringSoon => arabic
                ? date.Length > 0
                    ? "ينتهي اشتراكك في " + date + ". جدّده لدى المزوّد لمتابعة المشاهدة."
                    : "ينتهي اشتراكك قريبًا. جدّده لدى المزوّد لمتابعة المشاهدة."
                : date.Length > 0
                    ? "Your subscription ends on " + date + ". Renew it with your provider to keep watching."
                    : "Your subscription ends soon. Renew it with your provider to keep watching.",
            AccountState.WrongCredentials => arabic ? WrongCredentialsArabic : WrongCredentialsEnglish,
            _ => "",
        };
    }
}
