namespace DralaLin.Services;

/// <summary>
/// One optional overlay's position.
/// </summary>
public sealed record HudPosition(double X, double Y);

/// <summary>
/// How one optional piece of the HUD is shown. Every field defaults to
/// showing it with nothing changed.
///
/// <paramref name="HiddenInfo"/> lists the fields the player has switched
/// off: a field missing from this list is visible.
///
/// Width and Height are <see langword="null"/> until the player has
/// chosen them.
/// </summary>
public sealed record HudStyle(
    bool Visible = true,
    double Scale = 1,
    double Opacity = 1,
    double Background = 0.45,
    string Color = "gold",
    string[]? HiddenInfo = null,
    double Border = 0,
    double? Width = null,
    double? Height = null)
{
    /// <returns>True when the field has not been switched off.</returns>
    public bool Shows(string field) => HiddenInfo == null || !HiddenInfo.Contains(field);
}
