namespace DralaLin.Presentation.Visuals;

/// <summary>
/// Which picture a shot form wears. The order matches the form names in <see cref="ShotLook"/>.
/// </summary>
public enum ShotForm
{
    /// <summary>
    /// Each value is an index into ShotLook's name list, so reordering changes which picture a form
    /// draws.
    /// </summary>
    Orb  = 0,
    Coin = 1,
    Shard = 2,
    Dart = 3,
}
