using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace DralaLin.Services.Online;

/// <summary>
/// The <c>game</c> section of version.json — the one carrying this client's
/// release.
/// <para>
/// <b>Comparison is numeric, never textual</b>, so "10" sorts above "9".
/// </para>
/// </summary>
public sealed record UpdateNotice(string Latest, string Minimum, string Url, bool Newer, bool TooOld)
{
    /// <summary>Builds the notice from the config's <c>game</c> section, or
    /// null when there is nothing coherent to announce.</summary>
    public static UpdateNotice From(JsonObject config, Version running)
    {
        // A null config or a missing or non-object game section gives no notice.
        if (config?["game"] is not JsonObject game) return null;
        var latest = Text(game["latest"]);
        var minimum = Text(game["minimum"]);
        var url = Text(game["url"]);
        // All three or none: a half-written publish must say nothing,
        // not "update required" with no installer to point at.
        if (latest is null || minimum is null || url is null) return null;
        var advertised = GameVersion.Parse(latest);
        var required = GameVersion.Parse(minimum);
        var ours = GameVersion.From(running);
        // A minimum above the latest is incoherent. For example, latest 1.2 with minimum 1.3 gives
        // null.
        if (advertised is null || required is null || ours is null || GameVersion.Compare(required, advertised) > 0)
            return null;
        // A notice that can say nothing coherent says nothing. The address
        // must be a short, printable, absolute https URL before it is shown.
        if (url.Length > 80 || !url.All(c => c is > ' ' and < (char)127) || !Uri.TryCreate(url, UriKind.Absolute, out var where)
            || where.Scheme != Uri.UriSchemeHttps || where.Host.Length == 0) return null;
        // With 1.4 running, latest 1.10 counts as newer because 10 > 4.
        var newer = GameVersion.Compare(advertised, ours) > 0;
        var tooOld = GameVersion.Compare(ours, required) < 0;
        // Up to date and still supported means nothing to say.
        if (!newer && !tooOld) return null;
        return new UpdateNotice(latest, minimum, url, newer, tooOld);
    }

    /// <summary>Where the notice points — the address and the path, and not
    /// the scheme, which is implied.</summary>
    public string Address
    {
        get
        {
            var rest = Url[(Url.IndexOf("://", StringComparison.Ordinal) + 3)..];
            return rest.TrimEnd('/');
        }
    }

    /// <summary>A missing or non-string field reads as null rather than failing
    /// the whole config check.</summary>
    private static string Text(JsonNode node)
    {
        // Trimmed, so " 1.2 " parses like "1.2".
        if (node is not JsonValue value || !value.TryGetValue<string>(out var text)) return null;
        return text.Trim();
    }
}

/// <summary>Dotted numeric versions compared numerically.</summary>
public static class GameVersion
{
    /// <summary>One to four unsigned decimal integers separated by dots;
    /// missing trailing components are zero. Anything else — an empty item,
    /// a label, more than four parts, or more than nine digits — is rejected
    /// rather than guessed at, so a malformed advertisement reads as no
    /// advertisement.</summary>
    public static int[] Parse(string text)
    {
        var parts = text.Split('.');
        if (parts.Length is < 1 or > 4) return null;
        // Components that are not given stay zero: "2.1" becomes [2,1,0,0].
        var numbers = new int[4];
        for (int index = 0; index < parts.Length; index++)
        {
            var part = parts[index];
            // Nine digits at most keeps int.Parse below int.MaxValue (999,999,999). IsAsciiDigit
            // rejects signs and non-ASCII digits. An empty part, as in "1..2" or "", fails the
            // length test.
            if (part.Length is < 1 or > 9 || !part.All(char.IsAsciiDigit)) return null;
            numbers[index] = int.Parse(part, CultureInfo.InvariantCulture);
        }
        return numbers;
    }

    public static int[] From(Version version)
    {
        if (version is null) return null;
        // Version reports Build and Revision as -1 when unspecified. They are clamped, so
        // Version(1,2) gives [1,2,0,0].
        return new[] { version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision) };
    }

    public static int Compare(int[] a, int[] b)
    {
        // Both arrays must hold four entries, as Parse and From always produce.
        for (int index = 0; index < 4; index++)
        {
            int comparison = a[index].CompareTo(b[index]);
            if (comparison != 0) return comparison;
        }
        return 0;
    }

    /// <summary>The sign comparison — for tests and callers that want the
    /// three-way answer without the arrays.</summary>
    public static int? Compare(string a, string b)
    {
        var x = Parse(a);
        var y = Parse(b);
        // Null when either side fails to parse. Otherwise the result is -1, 0 or 1.
        return x is null || y is null ? null : Math.Sign(Compare(x, y));
    }
}
