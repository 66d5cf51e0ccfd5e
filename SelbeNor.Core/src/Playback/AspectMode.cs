namespace SelbeNor.Core.Playback;

/// <summary>How the picture fills the player, see <see cref="AspectModes"/>.</summary>
public enum AspectMode
{
    Normal,
    Stretch,
    Zoom,
    FitWidth,
    FitHeight,
}
