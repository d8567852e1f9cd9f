namespace DralaLin.Core;

/// <summary>
/// The rules of the game as a document on disk: every number a person might want to turn
/// up or down, gathered in one place and edited without recompiling.
///
/// Readers take these numbers from <see cref="Current"/>, so none of them keeps a private
/// copy that drifts. A value is available three ways, in precedence order: the built-in
/// default, the shipped Content/tunables.json, and the per-user tunables.json, which holds
/// whatever the player changed and can always be deleted to come back.
/// </summary>
public sealed class Tunables
{
    /// <summary>
    /// Public fields rather than properties, so the serializer needs IncludeFields. Each section
    /// starts as a fresh default, so a document that leaves a section out decodes with that section
    /// at its code values.
    /// </summary>
    public WardTuning Ward = new();
    public ChainTuning Chain = new();
    public RoadTuning Road = new();
    public ArtTuning Arts = new();
    public RewardTuning Rewards = new();
    public ShopTuning Shop = new();
    public WardLookTuning WardLook = new();
    public LayerLookTuning LayerLook = new();
    public OutfitLookTuning Outfits = new();
    public CosmeticLookTuning Cosmetics = new();
    public TutorialTuning Tutorial = new();
    public AchievementTuning Achievements = new();

    /// <summary>The omen cards.</summary>
    public CardTuning Cards = new();

    /// <summary>The challenge ramp.</summary>
    public RampTuning Ramp = new();

    /// <summary>
    /// A bare new Tunables() is the built-in layer. Load falls back to it, Clone uses it on
    /// failure, and Validate measures against it.
    /// </summary>
    public Tunables() { }

    /// <summary>What the player is running right now.</summary>
    public static Tunables Current => live;

    /// <summary>
    /// The numbers the game shipped with: Content/tunables.json, else the values written
    /// in code. Dials are measured against this rather than against <see cref="Current"/>,
    /// so a player's own overrides never redefine the reference.
    /// </summary>
    public static Tunables Shipped => shipped;

    /// <summary>Whether a player file was read over what shipped.</summary>
    public static bool OverridesActive => overridden;

    private const string FileName = "tunables.json";

    /// <summary>
    /// Where the shipped set lives: beside the running assembly, so the same expression
    /// finds the file from an installed build, a dev run, and tooling.
    /// </summary>
    public static string ContentPath => Path.Join(AppContext.BaseDirectory, "Content", FileName);

    /// <summary>
    /// Reads the shipped set from <paramref name="shippedFile"/> (default
    /// <see cref="ContentPath"/>) and, when <paramref name="overrideFile"/> exists, lays it
    /// over the shipped values. Damaged shipped text leaves the built-in defaults, and a
    /// damaged override leaves a copy of the shipped set.
    /// </summary>
    public static void Load(string overrideFile, string? shippedFile = null)
    {
        // Every set that becomes Shipped or Current passes through here, so readers only ever see
        // values after mending.
        Tunables Settled(Tunables set)
        {
            set.Validate();
            return set;
        }

        // A missing, unreadable or damaged shipped file gives a null tree here, and the decode
        // below then falls back to new Tunables().
        var shippedTree = TuningJson.Read(shippedFile ?? ContentPath);
        // Migrate runs before the overlay, so an older file's collection section lands on the
        // shipped shop section instead of sitting beside it.
        var ownTree = overrideFile is null ? null : Migrate(TuningJson.Read(overrideFile));
        shipped = Settled(TuningJson.Decode(shippedTree) ?? new Tunables());
        // This turns true once the player's file parses to any node, even if the decode below then
        // fails and live falls back to the shipped copy.
        overridden = ownTree is not null;
        // The overlay works on the trees, not on decoded sets, so a field the player's file leaves
        // out keeps the shipped value, not the code default. The fallback is a clone, so mending
        // or editing Current never touches Shipped.
        live = Settled(ownTree is not null && TuningJson.Decode(TuningJson.Overlay(shippedTree, ownTree)) is { } set
            ? set
            : shipped.Clone());
    }

    /// <summary>
    /// Renames an older document's <i>collection</i> section to <i>shop</i> before decoding
    /// it, unless a <i>shop</i> section is already there.
    /// </summary>
    internal static System.Text.Json.Nodes.JsonNode? Migrate(System.Text.Json.Nodes.JsonNode? local)
    {
        // When both sections exist, shop wins and collection is left where it is.
        if (local is System.Text.Json.Nodes.JsonObject it && it["collection"] is { } legacy && it["shop"] is null)
        {
            it.Remove("collection");
            it["shop"] = legacy;
        }

        return local;
    }

    /// <summary>Decodes a tuning document; bad text gives null.</summary>
    public static Tunables? FromJson(string text) => TuningJson.Decode(TuningJson.Parse(text));

    /// <summary>The tuning file as text.</summary>
    public string ToJson() => TuningJson.Text(this);

    /// <summary>An independent set with this one's values.</summary>
    public Tunables Clone() =>
        TuningJson.Decode(TuningJson.Parse(TuningJson.Text(this))) ?? new Tunables();

    /// <summary>
    /// Every number on the sheets, read against <paramref name="reference"/>
    /// (or <see cref="Shipped"/>).
    /// </summary>
    public List<Dial> Dials(Tunables? reference = null) => LayOut(reference ?? Shipped, false);

    /// <summary>
    /// Walks every dial on every sheet with mending on and writes each value back through it.
    /// </summary>
    public void Validate()
    {
        // Assigning the value to itself sends it through the dial's write path with mending on.
        // Removing this line leaves the walk with no effect.
        foreach (var dial in LayOut(new Tunables(), true))
        {
            dial.Now = dial.Now;
        }
    }

    private List<Dial> LayOut(Tunables reference, bool mend)
    {
        var dials = new List<Dial>();
        foreach (var shelf in Shelves)
        {
            shelf.LayOut(this, reference, mend, dials);
        }
        return dials;
    }

    /// <summary>
    /// The article registry: every sheet, the name it goes by, and whether it shapes play
    /// and authoring.
    /// </summary>
    internal static readonly Shelf[] Shelves =
    [
        Shelf.Of("Aura Ward", static t => ref t.Ward, WardTuning.Sheet, plays: true, authors: true),
        Shelf.Of("Resonance", static t => ref t.Chain, ChainTuning.Sheet, plays: true, authors: true),
        Shelf.Of("Omen road", static t => ref t.Road, RoadTuning.Sheet, plays: true, authors: true),
        Shelf.Of("Arts", static t => ref t.Arts, ArtTuning.Sheet, plays: true, authors: true),
        Shelf.Of("Aura", static t => ref t.Rewards, RewardTuning.Sheet, plays: false, authors: true),
        Shelf.Of("Shop", static t => ref t.Shop, ShopTuning.Sheet, plays: false, authors: false),
        Shelf.Of("Ward look", static t => ref t.WardLook, WardLookTuning.Sheet, plays: false, authors: false),
        Shelf.Of("Challenge look", static t => ref t.LayerLook, LayerLookTuning.Sheet, plays: false, authors: false),
        Shelf.Of("Outfit look", static t => ref t.Outfits, OutfitLookTuning.Sheet, plays: false, authors: false),
        Shelf.Of("Cosmetics look", static t => ref t.Cosmetics, CosmeticLookTuning.Sheet, plays: false, authors: false),
        Shelf.Of("Tutorial", static t => ref t.Tutorial, TutorialTuning.Sheet, plays: false, authors: false),
        Shelf.Of("Achievements", static t => ref t.Achievements, AchievementTuning.Sheet, plays: false, authors: false),
        Shelf.Of("Road cards", static t => ref t.Cards, CardTuning.Sheet, plays: false, authors: false),
        Shelf.Of("Challenge ramp", static t => ref t.Ramp, RampTuning.Sheet, plays: true, authors: true),
    ];

    /// <summary>
    /// Both start as built-in defaults, so Current and Shipped answer before Load has run.
    /// </summary>
    private static Tunables live = new();
    private static Tunables shipped = new();
    private static bool overridden;

    /// <summary>
    /// Whether the game plays as shipped, i.e. nothing tuning-authored changes a match's
    /// shape: the ward, chains, omen roads, arts and the challenge ramp.
    /// Rewards, shop prices, and tutorial copy are client-owned and do not alter simulation.
    /// </summary>
    public bool PlaysAsShipped => GameplayFingerprint() == Shipped.GameplayFingerprint();

    /// <summary>
    /// The simulation-critical sheets as text, in the exact order the registry holds
    /// the articles. Two sets play the same exactly when they print the same. Appearance,
    /// commerce, and tutorial fields are outside this print.
    /// </summary>
    public string GameplayFingerprint()
    {
        var print = new System.Text.StringBuilder();
        // Only play shelves are printed, in registry order. Both sides of PlaysAsShipped are
        // printed the same way, so sheet order matters only to the text itself.
        for (var i = 0; i < Shelves.Length; i++)
        {
            var shelf = Shelves[i];
            if (shelf.Play)
            {
                // The name prefix and newline keep one sheet's text from reading as another's.
                print.Append(shelf.Name).Append(':').Append(shelf.Print(this)).Append('\n');
            }
        }
        return print.ToString();
    }
}

/// <summary>Reading and writing the tuning document under the project's JSON conventions.</summary>
internal static class TuningJson
{
    /// <summary>
    /// Copies the shared catalog options and adds fields, since every tuning value is a public
    /// field.
    /// </summary>
    internal static readonly System.Text.Json.JsonSerializerOptions Options =
        new(Core.Catalog.Json) { IncludeFields = true };

    /// <summary>
    /// Hand-edited files may carry comments and trailing commas. These options accept both when
    /// parsing.
    /// </summary>
    private static System.Text.Json.JsonDocumentOptions Forgiving =>
        new() { AllowTrailingCommas = true, CommentHandling = System.Text.Json.JsonCommentHandling.Skip };

    public static string Text(Tunables values) =>
        System.Text.Json.JsonSerializer.Serialize(values, Options);

    public static System.Text.Json.Nodes.JsonNode? Parse(string json)
    {
        try
        {
            return System.Text.Json.Nodes.JsonNode.Parse(json, documentOptions: Forgiving);
        }
        catch (System.Text.Json.JsonException)
        {
            // Bad text gives null rather than an exception, so Load can fall back one layer.
            return null;
        }
    }

    public static System.Text.Json.Nodes.JsonNode? Read(string filename)
    {
        string? text = null;
        try
        {
            // A missing file or folder raises an IOException subtype, so absence lands in the same
            // empty catch as an unreadable file.
            text = System.IO.File.ReadAllText(filename);
        }
        catch (System.IO.IOException)
        {
        }
        catch (System.UnauthorizedAccessException)
        {
        }

        return text is null ? null : Parse(text);
    }

    public static Tunables? Decode(System.Text.Json.Nodes.JsonNode? tree)
    {
        Tunables? set = null;
        // A root that is not an object (an array, a number, or JSON null) decodes to null without
        // trying.
        if (tree is System.Text.Json.Nodes.JsonObject)
        {
            try
            {
                set = System.Text.Json.JsonSerializer.Deserialize<Tunables>(tree, Options);
            }
            catch (Exception exception)
                when (exception is System.Text.Json.JsonException
                    or System.FormatException
                    or NotSupportedException
                    or System.InvalidOperationException)
            {
            }
        }
        return set;
    }

    /// <summary>
    /// Lays one document over another. Objects overlay field by field, an object laid over
    /// an array edits the entries its numeric keys name, and any other node replaces outright.
    /// </summary>
    public static System.Text.Json.Nodes.JsonNode? Overlay(System.Text.Json.Nodes.JsonNode? under, System.Text.Json.Nodes.JsonNode? top)
    {
        // A null top, either absent or an explicit JSON null value, keeps what lies under it. So
        // "key": null in the player's file restores the shipped value rather than clearing it.
        if (top is null)
        {
            // A node may have only one parent in System.Text.Json, so results are always deep
            // clones and never share nodes with either input.
            return under?.DeepClone();
        }

        if (under is System.Text.Json.Nodes.JsonArray list
            && top is System.Text.Json.Nodes.JsonObject edits)
        {
            // Example: under [a, b, c] with top {"1": x} gives [a, x, c].
            var merged = (System.Text.Json.Nodes.JsonArray)list.DeepClone();
            foreach (var (key, node) in edits)
            {
                // NumberStyles.None rejects signs and spaces. Keys like "-1", " 1" or "x", and
                // indexes past the end, are skipped, so an edit never appends to the array.
                if (int.TryParse(key, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var at) && at < merged.Count)
                {
                    // Recursion reads from the untouched original, not the copy being built.
                    merged[at] = Overlay(list[at], node);
                }
            }
            return merged;
        }

        var values = under as System.Text.Json.Nodes.JsonObject;
        // An array over anything, a scalar, or an object over a non-object replaces the node
        // outright. A player's array therefore swaps out the whole shipped list.
        if (values is null || top is not System.Text.Json.Nodes.JsonObject changes)
        {
            return top.DeepClone();
        }

        var overlaid = (System.Text.Json.Nodes.JsonObject)values.DeepClone();
        foreach (var (key, node) in changes)
        {
            // A key the under side lacks gives null there, so the top node is copied in whole.
            overlaid[key] = Overlay(values[key], node);
        }

        return overlaid;
    }
}
