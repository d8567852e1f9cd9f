using System.Globalization;
namespace DralaLin.Services;

/// <summary>
/// Invariant number culture with a tight percent sign, applied to every
/// thread when requested.
/// </summary>
internal static class NumberCulture
{
    /// <summary>
    /// Shared read-only instance, so every thread formats numbers the same way.
    /// </summary>
    public static CultureInfo Game { get; } = Make();

    private static CultureInfo Make()
    {
        CultureInfo c = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        c.NumberFormat.PercentPositivePattern = 1; // 100%
        c.NumberFormat.PercentNegativePattern = 1;
        // Read-only because one instance is handed to every thread and must not be changed by any
        // of them.
        return CultureInfo.ReadOnly(c);
    }

    public static void Apply(bool invariant)
    {
        if (!invariant) return;
        // The defaults only reach threads created later, so the current thread is also set below.
        CultureInfo.DefaultThreadCurrentCulture = Game;
        CultureInfo.DefaultThreadCurrentUICulture = Game;
        CultureInfo.CurrentCulture = Game;
        CultureInfo.CurrentUICulture = Game;
    }
}
