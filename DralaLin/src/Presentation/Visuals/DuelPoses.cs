namespace DralaLin.Presentation.Visuals;

/// <summary>
/// Which pose a side wears for an event of the duel — Jack's broadside
/// alternating between attack and aim from one volley to the next.</summary>
public static class DuelPoses
{
    /// <summary>
    /// Keys match side and event exactly, case included. "broadside" is left out because For works
    /// it out from the volley: volley 0 gives attack, 1 gives aim, and a negative odd volley also
    /// gives aim. Any pair not here gives null.
    /// </summary>
    private static readonly Dictionary<(string Side, string Happening), string> ByEvent = new()
    {
        [("jack", "deck battery")] = "aim",
        [("jack", "powder traps")] = "attack",
        [("jack", "final broadside")] = "aim",
        [("jones", "harpoons")] = "attack",
        [("jones", "ignite the powder")] = "attack",
        [("jones", "tentacles")] = "claw",
        [("jones", "tidal wall")] = "claw",
    };

    /// <summary>The pose, or null where the event is not one the engagement's table
    /// carries and the side's first pose stands.</summary>
    public static string? For(string side, string happening, int volley) =>
        side == "jack" && happening == "broadside"
            ? volley % 2 == 0 ? "attack" : "aim"
            : ByEvent.GetValueOrDefault((side, happening));
}
