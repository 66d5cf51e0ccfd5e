namespace SelbeNor.Core.Xtream;

/// <summary>The three catalogue sections a panel serves.</summary>
public enum ContentType
{
    Live,
    Movie,
    Series,
}
