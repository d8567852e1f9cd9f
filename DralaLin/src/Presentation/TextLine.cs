using System.Runtime.CompilerServices;
using System.Text;

namespace DralaLin.Presentation;

/// <summary>
/// A HUD line that keeps the string it last showed, so a frame that shows the same words gets the
/// same string back instead of a new one.
/// </summary>
public sealed class TextLine
{
    /// <summary>Where Show(Buffer, $"...") writes its words; empty between calls.</summary>
    public StringBuilder Buffer { get; } = new();
    string shown = "";

    public string Show(string text) => text == shown ? shown : shown = text;

    /// <summary>
    /// The words are written into the buffer rather than a new string, so an unchanged line
    /// allocates nothing.
    /// </summary>
    public string Show(StringBuilder buffer, [InterpolatedStringHandlerArgument(nameof(buffer))] ref StringBuilder.AppendInterpolatedStringHandler text)
    {
        if (!buffer.Equals(shown.AsSpan())) shown = buffer.ToString();
        buffer.Clear();
        return shown;
    }
}

/// <summary>The renderer's shared HUD lines.</summary>
public static class TextLines
{
    public static readonly TextLine Decree = new(), FloodStorm = new();
}
