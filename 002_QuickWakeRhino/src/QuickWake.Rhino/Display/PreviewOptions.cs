namespace QuickWake.Rhino.Display;

/// <summary>
/// Toggle state for the attitude preview: which of its elements are drawn.
/// </summary>
internal sealed class PreviewOptions
{
    public bool RunningHull { get; set; } = true;
    public bool Cg { get; set; } = true;
    public bool Cb { get; set; } = true;
    public bool FreeSurface { get; set; } = true;
    public bool Streamlines { get; set; } = true;
    public bool PropellerDisc { get; set; } = true;
    public bool Lift { get; set; } = true;
    /// <summary>
    /// Pressure is the only element that starts hidden; every other element is drawn by default.
    /// </summary>
    public bool Pressure { get; set; }
}
