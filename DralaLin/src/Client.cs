/*
 * Small client helpers live here: supporter wording that switches between Steam and Patreon text,
 * a type-size scale, a scroll list driven by wheel, click and drag on a rail, capture-plan data,
 * sound mixing against player settings, and crash reporting. The crash path builds a text report
 * from the exception chain, with one line per stack frame, then shows a native SDL message box if
 * someone seems able to see it. AudioMix keeps a shared map from cue to category, guarded by a
 * lock. Cues without a ui- prefix fall to impacts unless Register ran first. ScrollList holds only
 * Top and a drag offset, so callers must set Total and PageSize before calling TakePointer or
 * DrawBar.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using DralaLin.Presentation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
namespace DralaLin
{
/// <summary>
/// Each member picks the Steam wording when steam is true and the Patreon wording otherwise; pledge
/// and name are inserted as given.
/// </summary>
public static class SupporterWords {
    public static string Badge(bool steam) => steam ? "THANKS" : "PATREON";
    public static string Label(bool steam) => steam ? "SUPPORTER" : "PATREON";
    public static string Legend(bool steam) => steam ? "THANKS: given to the game's supporters." : "PATREON: a supporter's thank-you.";
    public static string Button(bool steam, string pledge) => steam ? "SUPPORTER REWARD" : "PATREON / " + pledge + "+ PER MONTH";
    public static string Note(bool steam, string pledge, string name) => steam
        ? name + " is given to the game's supporters. It isn't sold in the game."
        : "Link Patreon with an active pledge of " + pledge + "/month or more to receive this cosmetic.";
    /// <summary>
    /// On Steam, splits the description at each ". ", restores the period on every piece but the
    /// last, drops pieces that mention Patreon in any letter case, and rejoins them with spaces.
    /// For example, "A cloak. Patreon reward. Glows" becomes "A cloak. Glows".
    /// </summary>
    public static string Description(Core.ShopItem item, bool steam) => steam
        ? string.Join(" ", item.Description.Split(". ").Select((s, i) => i < item.Description.Split(". ").Length - 1 ? s + "." : s)
            .Where(s => !s.Contains("Patreon", StringComparison.OrdinalIgnoreCase)))
        : item.Description;
    public static string Linked(bool steam) => steam ? "" : "Patreon linked";
}
public static class TypeScale
{
    public const int Fine=13, Small=15, Body=17, Label=20, Heading=25, Title=30, Display=40, Banner=50;
    /// <summary>
    /// Builds a new array on each access and lists the sizes smallest first.
    /// </summary>
    public static ReadOnlySpan<int> Steps=>new[] { Fine,Small,Body,Label,Heading,Title,Display,Banner };
}
/// <summary>
/// Tracks which slice of a longer list is visible. Top is the first visible row, kept within
/// 0..Last. grip is the pointer's offset from the handle's top during a drag, or null when no drag
/// is under way.
/// </summary>
public sealed class ScrollList
{
    private float? grip;
    public int PageSize { get; set; }=1;
    public int Total { get; set; }
    public int Top { get; private set; }
    /// <summary>
    /// Last is the highest allowed Top. With Total 10 and PageSize 4 it is 6, and it is 0 when
    /// everything fits.
    /// </summary>
    private int Last=>Math.Max(0,Total-PageSize);
    private bool Needed=>Total>PageSize;
    /// <summary>
    /// Clamps the row into 0..Last. Show(-3) gives 0, and Show(9) with Last 6 gives 6.
    /// </summary>
    public void Show(int row)=>Top=Math.Min(Last,Math.Max(row,0));
    /// <summary>
    /// Scrolls the least amount that brings the row into view. With Top 0 and PageSize 4, row 5
    /// sets Top to 2, making it the bottom row. A row above Top becomes the top row.
    /// </summary>
    public void Reveal(int row){if(row>=Top+PageSize)Show(row+1-PageSize);if(row<Top)Show(row);}
    private Rectangle Handle(Rectangle rail)
    {
        // Returning here when no bar is needed means Last is at least 1 below, so the division by
        // Last is defined.
        if(!Needed)return rail;
        // The handle's height is the rail's height scaled by the visible share of rows, with a
        // minimum of 24. A rail of 200 with PageSize 10 and Total 40 gives 50, leaving 150 of
        // travel.
        int h=Math.Max(24,PageSize*rail.Height/Total),travel=rail.Height-h;
        // Top/Last places the handle along its travel, so Top 15 of Last 30 puts it 75 below the
        // rail's top.
        return new Rectangle(rail.X,rail.Y+travel*Top/Last,rail.Width,h);
    }
    /// <summary>
    /// Takes one frame of mouse input, comparing it with the previous frame. Returns true when the
    /// list claims the pointer: a press on the rail, a drag in progress, or the frame a drag ends.
    /// </summary>
    public bool TakePointer(MouseState now,MouseState before,Vector2 at,Rectangle rows,Rectangle rail)
    {
        int turned=now.ScrollWheelValue-before.ScrollWheelValue;
        // The wheel scrolls only while the pointer is over the rows. A turn of 120 moves one row,
        // larger turns move turned/120 rows, and any nonzero turn moves at least one. A positive
        // turn moves Top up.
        if(turned!=0&&rows.Contains(at)){int n=Math.Max(1,Math.Abs(turned)/120);Show(turned>0?Top-n:Top+n);}
        // Releasing the button, or the bar no longer being needed, ends any drag; the frame it
        // ends still returns true.
        if(!Needed||now.LeftButton!=ButtonState.Pressed){bool was=grip.HasValue;grip=null;return was;}
        Rectangle handle=Handle(rail);
        // A press that starts this frame goes to Press, which may begin a drag.
        if(before.LeftButton==ButtonState.Released)return Press(at,handle,rail);
        // A button held without a drag that began on the handle is ignored.
        if(grip is not {} sat)return false;
        float travel=rail.Height-handle.Height;
        // Maps the handle's top, which is the pointer minus the grab offset, from rail travel back
        // to a row. With travel 150, Last 30 and the handle's top 75 below the rail, Top becomes
        // 15.
        Show(travel>0?(int)Math.Round((at.Y-sat-rail.Y)/travel*Last):0);
        return true;
    }
    private bool Press(Vector2 at,Rectangle handle,Rectangle rail)
    {
        // The hit area is the rail widened by 6 on each side. A click above the handle pages up, a
        // click below pages down, and a click on the handle records the grab offset from its top.
        Rectangle reach = rail;
        reach.Inflate(6,0);
        if(!reach.Contains(at))return false;
        if(at.Y<handle.Top)Show(Top-PageSize);
        else if(at.Y>=handle.Bottom)Show(Top+PageSize);
        else grip=at.Y-handle.Y;
        return true;
    }
    public void DrawBar(Canvas c,Rectangle rail)
    {
        if(!Needed)return;
        int x=rail.Center.X-1;
        // Draws a dotted track of 2x2 squares every 4 units down the rail's centre, stopping
        // before a square would pass the bottom.
        for(int y=rail.Top;y+2<=rail.Bottom;y+=4)c.Rect(new Rectangle(x,y,2,2),Canvas.LineColor);
        // The handle is gold while dragged and dimmed text colour otherwise.
        c.Rect(Handle(rail),grip.HasValue?Canvas.Gold:Canvas.WithOpacity(Canvas.TextColor,0.55f));
    }
}
/// <summary>
/// Plain settable data with non-null defaults, so an absent output or clip list reads as empty
/// rather than null.
/// </summary>
public sealed class CapturePlan
{
    public string Output { get; set; } = "";
    public List<CaptureClip> Clips { get; set; } = new();
    public bool Audio { get; set; }
}
public sealed class CaptureClip
{
    public string Graphics { get; set; } = "";
    public string Camera { get; set; } = "";
    public double CamX { get; set; }
    public double CamY { get; set; }
    public double Zoom { get; set; }
}
}
namespace DralaLin.Services
{
public static class AudioMix
{
    /// <summary>
    /// Returns help text for a key from Types, and an empty string for any other key.
    /// </summary>
    public static string Description(string category) => category switch
    {
        "ui" => "Selection, confirmation, back, pause and menu navigation.",
        "shots" => "Boss projectile releases, voiced by material.",
        "warnings" => "The tell before a volley or blast releases.",
        "impacts" => "Explosions, slams and other bursts.",
        "hits" => "Damage to your Aurist, and the fall when a run ends.",
        "resonance" => "Close-dodge notes climbing with your Resonance.",
        "ward" => "Strikes on the boss's ward and its shatter.",
        "sigils" => "The art meter filling and the arts spent.",
        "events" => "Fight start and phase changes.",
        "victories" => "Encounter clears and personal bests.",
        "ambience" => "The arena's background bed; controlled by the Ambience master.",
        _ => ""
    };
    /// <summary>
    /// Entries appear in listing order. Defaults builds one entry per key, and CategoryGain looks
    /// the same keys up in the player's settings.
    /// </summary>
    public static readonly (string key,string label)[] Types =
    {
        ("ui","MENU FEEDBACK"),("shots","BOSS SHOTS"),("warnings","ATTACK TELLS"),("impacts","BLASTS / IMPACTS"),
        ("hits","PLAYER HITS"),("resonance","RESONANCE"),("ward","AURA WARD"),("sigils","ARTS"),
        ("events","PHASES / BOSS EVENTS"),("victories","VICTORY / PERSONAL BEST"),("ambience","AMBIENCE")
    };
    /// <summary>
    /// Maps each cue name to its category. Every read and write takes the lock.
    /// </summary>
    static readonly Dictionary<string,string> filedUnder = new();
    /// <summary>
    /// Registering the same cue again replaces its earlier category.
    /// </summary>
    public static void Register(string cue,string kind){lock(filedUnder)filedUnder[cue]=kind;}
    /// <summary>
    /// Unregistered cues fall back by name: a ui- prefix means ui, and any other name means
    /// impacts.
    /// </summary>
    public static string Category(string name){lock(filedUnder)return filedUnder.TryGetValue(name,out string? kind)?kind:name.StartsWith("ui-")?"ui":"impacts";}
    public static double Gain(Settings settings, string name)=>CategoryGain(settings,Category(name));
    /// <summary>
    /// Returns the ambience or effects master volume, multiplied by the category's volume when one
    /// is set. For example, effects at 0.8 with hits at 0.5 gives 0.4. A disabled master or
    /// category gives 0. A category that is missing from settings, or set to null, uses the master
    /// volume alone.
    /// </summary>
    public static double CategoryGain(Settings player,string kind)
    {
        bool enabled=kind=="ambience"?player.AmbienceEnabled:player.EffectsEnabled;
        double volume=kind=="ambience"?player.AmbienceVolume:player.EffectsVolume;
        return !enabled ? 0 : !player.SoundTypes.TryGetValue(kind,out var entry)||entry==null ? volume : !entry.Enabled ? 0 : volume*entry.Volume;
    }
    /// <summary>
    /// Every category starts enabled at full volume.
    /// </summary>
    public static Dictionary<string,SoundLevel> Defaults()
    {
        var sounds=new Dictionary<string,SoundLevel>(Types.Length);
        foreach(var type in Types)sounds.Add(type.key,new SoundLevel());
        return sounds;
    }
}
public sealed class SoundLevel
{
    public bool Enabled { get; set; }=true;
    public double Volume { get; set; }=1;
}
/// <summary>
/// Pairs a data folder path with the reason it was chosen; the crash report prints both.
/// </summary>
internal sealed record DataFolderChoice(string Path,string Why);
internal static class CrashLog
{
    public const string Marker="crash frames, for tooling/release/readcrash.py";
    /// <summary>
    /// The report contains the exception's text, the data folder and its reason, a marker line, and
    /// the build's informational version or "unknown", followed by frame lines for the whole
    /// exception chain.
    /// </summary>
    public static string Describe(Exception crash,DataFolderChoice data)
    {
        var text=new StringBuilder(crash.ToString()).AppendLine().AppendLine();
        text.AppendLine($"data folder: {data.Path} ({data.Why})").AppendLine();
        text.AppendLine(Marker);
        text.AppendLine("build "+(typeof(CrashLog).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion??"unknown"));
        Frames(crash,text,0);
        return text.ToString();
    }
    /// <summary>
    /// Writes one line naming the exception's type, then one line per frame: assembly name, module
    /// version id, metadata token in hex, IL offset and method name.
    /// </summary>
    static void Frames(Exception error,StringBuilder text,int depth)
    {
        text.AppendLine($"exception {error.GetType().FullName}");
        foreach(var frame in new StackTrace(error).GetFrames()??Array.Empty<StackFrame>())
        {
            var method=frame.GetMethod();
            // Frames without a method are skipped.
            if(method is null)continue;
            // A negative IL offset is printed as "?".
            int at=frame.GetILOffset();
            var module=method.Module;
            text.AppendLine($"frame {module.Assembly.GetName().Name} {module.ModuleVersionId:N} 0x{method.MetadataToken:x8} {(at<0?"?":"0x"+at.ToString("x"))} {method.DeclaringType?.FullName}.{method.Name}");
        }
        // Nesting below the top exception is limited to eight levels. An AggregateException
        // recurses into each of its inner exceptions; any other exception recurses only into
        // InnerException.
        if(depth>=8)return;
        if(error is AggregateException many)foreach(var inner in many.InnerExceptions)Frames(inner,text,depth+1);
        else if(error.InnerException is {} inner)Frames(inner,text,depth+1);
    }
}
internal static class CrashMessage
{
    public const string Title="DralaLin had to close";
    public const string Discord="community.example/invite";
    const uint ErrorIcon=0x10;
    /// <summary>
    /// Matches SDL_ShowSimpleMessageBox: flags, UTF-8 title and message, and a parent window.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int SimpleBox(uint flags,byte[] title,byte[] message,nint window);
    /// <summary>
    /// With a folder, the text says crash.log was saved there and that earlier progress is kept.
    /// Without one, it only asks for a bug report.
    /// </summary>
    public static string Words(string? logFolder)=>logFolder is null
        ? "Something went wrong and DralaLin had to close.\n\nPlease tell us what happened with /bug in the DralaLin Discord ("+Discord+"), so we can fix it."
        : "Something went wrong and DralaLin had to close. Progress saved before this is kept.\n\nA report was saved as crash.log in this folder:\n"+logFolder+"\n\nPlease send that file with /bug in the DralaLin Discord ("+Discord+"), so we can fix it.";
    /// <summary>
    /// Judges whether a dialog can be seen. Off Windows, DISPLAY or WAYLAND_DISPLAY must be set; on
    /// Windows, the process must be interactive.
    /// </summary>
    public static bool Watched()
    {
        if(!OperatingSystem.IsWindows())return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))||!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));
        return Environment.UserInteractive;
    }
    /// <summary>
    /// Returns true only when SDL reports the box was shown. A missing export, no visible display,
    /// or any exception all return false instead of throwing.
    /// </summary>
    public static bool Show(string? logFolder)
    {
        try
        {
            if(!Watched())return false;
            var library=SdlWindowApi.LoadLibrary();
            if(!NativeLibrary.TryGetExport(library,"SDL_ShowSimpleMessageBox",out var address))return false;
            var box=Marshal.GetDelegateForFunctionPointer<SimpleBox>(address);
            // Strings are passed as null-terminated UTF-8 bytes. Zero as the window means no
            // parent, and SDL returns 0 on success.
            int press=box(ErrorIcon,Utf8(Title),Utf8(Words(logFolder)),0);
            return press==0;
        }catch(Exception){return false;}
    }
    static byte[] Utf8(string text)=>Encoding.UTF8.GetBytes(text+"\0");
}
}
