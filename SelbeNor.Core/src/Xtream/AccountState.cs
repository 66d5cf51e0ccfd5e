namespace SelbeNor.Core.Xtream;

/// <summary>What an account's sign-in answer comes to, see <see cref="AccountStatusRules"/>.</summary>
public enum AccountState
{
    Active,
    ExpiringSoon,
    Expired,
    Disabled,
    Banned,
    WrongCredentials,
}
