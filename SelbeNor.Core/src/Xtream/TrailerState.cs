namespace SelbeNor.Core.Xtream;

/// <summary>What the trailer page reported, see <see cref="TrailerPreview.StateOf"/>.</summary>
public enum TrailerState
{
    Other,
    Playing,
    Ended,
    Failed,
}
