namespace SelbeNor.Core.Licensing;

/// <summary>One place a <see cref="SealedStore"/> keeps its sealed text.</summary>
public interface IStateMirror
{
    /// <summary>The text held, or null when nothing is.</summary>
    string? Read();

    void Write(string value);
}
