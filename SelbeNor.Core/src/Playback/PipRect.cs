namespace SelbeNor.Core.Playback;

/// <summary>Where a picture-in-picture window sits, in fractions of the view.</summary>
public readonly record struct PipRect(double Left, double Top, double Width, double Height)
{
    /// <summary>
    /// In view fractions, a value above 1 lies past the view's edge.
    /// </summary>
    public double Right => Left + Width;
    public double Bottom => Top + Height;
}
