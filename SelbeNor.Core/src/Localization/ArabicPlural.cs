namespace SelbeNor.Core.Localization;

/// <summary>The Arabic plural categories the interface's count copy needs.</summary>
public enum ArabicPlural
{
    /// <summary>Exactly one: the noun alone.</summary>
    One,
    /// <summary>Exactly two: the dual form alone.</summary>
    Two,
    /// <summary>3 through 10 in the last two digits: the number with the plural.</summary>
    Few,
    /// <summary>11 through 99 in the last two digits: the number with the unit singular.</summary>
    Many,
    /// <summary>Zero and the remaining counts: the number with the unit singular.</summary>
    Other,
}
