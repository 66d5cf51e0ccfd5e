using System.Globalization;

namespace SelbeNor.Core.Playback;

/// <summary>Digits typed for a channel number.</summary>
public sealed class ChannelNumberEntry
{
    /// <summary>
    /// Five digits cap Value at 99,999, which stays well within int.
    /// </summary>
    private const int MaxDigits = 5;
    private string _digits = "";

    public string Digits => _digits;
    public bool IsActive => _digits.Length > 0;
    public int Value => _digits.Length == 0 ? 0 : int.Parse(_digits, NumberStyles.None, CultureInfo.InvariantCulture);

    /// <summary>Appends a digit if it keeps some channel number reachable.</summary>
    public bool Append(int digit, int highestNumber)
    {
        if (digit is < 0 or > 9 || highestNumber <= 0) return false;
        // A leading zero is refused, so Value never has one.
        if (_digits.Length == 0 && digit == 0) return false;
        // For example, with highest 120, "12" may take a third digit because 120 ≤ 120, while "13"
        // may not.
        if (_digits.Length > 0 && !CanExtend(highestNumber)) return false;
        if (_digits.Length >= MaxDigits) return false;
        _digits += ((char)('0' + digit));
        return true;
    }

    public bool Backspace()
    {
        if (_digits.Length == 0) return false;
        _digits = _digits[..^1];
        return true;
    }

    public void Clear() => _digits = "";

    /// <summary>True while adding a digit could still finish on a real
    /// channel. A digit is kept only when its result stays within the
    /// provider's highest number — "54" stays usable until channel 540 is out
    /// of reach.</summary>
    public bool CanExtend(int highestNumber)
        => _digits.Length > 0 && _digits.Length < MaxDigits
           && Value * 10L <= highestNumber;

    /// <summary>The row a number selects, or null when nothing carries it.</summary>
    public int? Resolve(IReadOnlyList<int> numbers)
    {
        if (Value < 1) return null;
        // When several rows carry the same number, the first one wins.
        for (int i = 0; i < numbers.Count; i++) if (numbers[i] == Value) return i;
        return null;
    }
}
