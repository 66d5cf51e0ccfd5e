namespace SelbeNor.Core.Xtream;

/// <summary>The verb on a series' play button: a first play, a resume, or a rewatch.</summary>
public enum SeriesPlayKind
{
    Play,
    Continue,
    Again,
}
