using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Compression;
using System.Collections.Immutable;

namespace DralaLin.Core;

/// <summary>An attempt kept as what it did rather than where it ended: the code of each tick, the camera and
/// the turn speed wherever they changed, and the ticks the arts went up on. From those `Drive` plays it
/// again, with no clock.</summary>
public sealed class RunInputs
{
    /// <summary>`{"format":1, "ticks", "steps" (zlib, each code followed by a varint count of its run),
    /// "arts" (which tick each art went up on), and "views"/"turn_speeds" (<c>[tick, value]</c> pairs, the
    /// first one at <c>0</c>)}`. `played` is how far the clock went; `wall` and `lost` are the clock's
    /// readings beside it.</summary>
    public const int Format = 1;
    /// <summary>
    /// One past the largest code. FromJson rejects anything at or above it.
    /// </summary>
    public const int Codes = 27;
    public int Ticks { get => steps.Count; }
    public IReadOnlyList<int> Arts { get => arts; }

    public double Played { get; private set; }
    public double Wall { get; private set; }
    public double Lost { get; private set; }

    readonly List<byte> steps = [];
    readonly List<int> arts = [];
    readonly List<(int at, double value)> views = [];
    readonly List<(int at, double value)> speeds = [];

    /// <summary>The three axes as one number 0-26, one base-3 digit each. `Axes` goes back.</summary>
    public static int Code(int across, int down, int turn) => Axis(across) + 3 * Axis(down) + 9 * Axis(turn);
    /// <summary>
    /// Each axis becomes 0..2, so a code is 0..26: across -1, down 1, turn 0 gives 0 + 6 + 9 = 15.
    /// </summary>
    static int Axis(int value) => Math.Clamp(value, -1, 1) + 1;

    /// <summary>Adds a frame to the clocks; the wall clock starts one step before the first frame.</summary>
    public void Frame(double step, double frame, DateTime now)
    {
        // Set only once. With a first step of 1/60 s, Wall reads 1/60 on that first frame.
        firstFrame ??= now - TimeSpan.FromSeconds(Math.Max(0, step));
        Played += step;
        // Only frame time beyond the step counts as lost. A shorter frame adds nothing.
        Lost += Math.Max(0, frame - step);
        Wall = (now - firstFrame.Value).TotalSeconds;
    }

    double rotation, speed;
    DateTime? firstFrame;

    /// <summary>What a tick goes in with: the camera before it and the turn speed are recorded whenever they
    /// aren't where the last step left them, then the step's code.</summary>
    public void Step(int across, int down, int turn, double turnSpeed, double cameraBefore)
    {
        // Tick 0 always gets an entry, which FromJson demands and Drive relies on to replace its
        // starting camera.
        if (steps.Count == 0 || cameraBefore != rotation) views.Add((steps.Count, cameraBefore));
        if (steps.Count == 0 || turnSpeed != speed) speeds.Add((steps.Count, turnSpeed));
        (rotation, speed) = (cameraBefore, turnSpeed);
        // rotation becomes where this tick leaves the camera, by the same Turn that Drive applies,
        // so the next Step records a view only when the camera moved some other way.
        rotation = Turn(rotation, Math.Clamp(turn, -1, 1), speed);
        steps.Add((byte)Code(across, down, turn));
    }

    /// <summary>An art goes up - that tick's.</summary>
    public void ArtUsed() => arts.Add(steps.Count);

    /// <summary>What the camera turns through per 120th of a second.</summary>
    public static double Turn(double camera, int turn, double turnSpeed) => Measures.Mod(camera + turn * turnSpeed / 120, 2 * Math.PI);

    /// <summary>That fight again, and no clock - then the tick it ended in (<c>-1</c> if it didn't) and the
    /// arts of it the replay never made.</summary>
    public (int ended, int arts) Drive(Simulation fight)
    {
        // Both are replaced at tick 0, since FromJson only accepts views and speeds that start
        // there.
        double camera = 0, speed = 0;
        var plays = new Queue<(int at, double)>(views);
        var swings = new Queue<(int at, double)>(speeds);
        var goes = new Queue<int>(arts);
        var unplayed = 0;

        foreach (var (t, step) in steps.Index())
        {
            while (plays.TryPeek(out var v) && v.at == t) camera = plays.Dequeue().Item2;
            while (swings.TryPeek(out var s) && s.at == t) speed = swings.Dequeue().Item2;
            // Several arts may share a tick. Each one UseArt refuses counts as unplayed.
            while (goes.TryPeek(out var a) && a == t) { goes.Dequeue(); if (!fight.UseArt()) unplayed++; }
            var (across, down, turn) = Axes(step);
            // This must match Step's turn exactly, or every camera after the last recorded view
            // drifts from the fight that was played.
            camera = Turn(camera, turn, speed);
            fight.Update(1.0 / 120, Measures.ScreenMovement(across, down, camera), false);
            // The replay stops where the party falls or stands; arts still queued count as never made.
            if (fight.Dead || fight.Complete) return (t, unplayed + goes.Count);
        }
        return (-1, unplayed);
    }

    /// <summary>One digit per axis - they were only ever 0..2.</summary>
    public static (int across, int down, int turn) Axes(int code) => (code % 3 - 1, code / 3 % 3 - 1, code / 9 - 1);

    /// <summary>The inputs as JSON, the steps run-length coded and zlib-packed.</summary>
    public JsonObject ToJson()
    {
        var packed = new MemoryStream();
        // leaveOpen keeps packed readable once the zlib stream is disposed, and disposal flushes
        // the last bytes before packed.ToArray.
        using (var zlib = new ZLibStream(packed, CompressionLevel.SmallestSize, leaveOpen: true))
            for (var at = 0; at < steps.Count; )
            {
                var run = 1;
                while (at + run < steps.Count && steps[at + run] == steps[at]) run++;
                zlib.WriteByte(steps[at]);
                WriteCount(zlib, run);
                at += run;
            }
        return new()
        {
            ["format"] = Format,
            ["ticks"] = steps.Count,
            ["steps"] = Convert.ToBase64String(packed.ToArray()),
            ["arts"] = new JsonArray(arts.Select(a => (JsonNode)a).ToArray()),
            ["views"] = new JsonArray(views.Select(v => (JsonNode)new JsonArray(v.at, v.value)).ToArray()),
            ["turn_speeds"] = new JsonArray(speeds.Select(v => (JsonNode)new JsonArray(v.at, v.value)).ToArray()),
            ["played"] = Math.Round(Played, 3), ["wall"] = Math.Round(Wall, 3), ["lost"] = Math.Round(Lost, 3),
        };
    }

    /// <summary>A run's length as a variable-byte count, seven bits a byte.</summary>
    static void WriteCount(Stream output, int count)
    {
        var more = (uint)count;
        // Low seven bits first, high bit set while more follow: 300 is written as 0xAC, 0x02.
        for (; more >= 0x80; more >>= 7) output.WriteByte((byte)(more | 0x80));
        output.WriteByte((byte)more);
    }

    /// <summary>Reads what <see cref="ToJson"/> wrote, checking each part against the ticks.</summary>
    public static RunInputs FromJson(JsonNode node, int maxTicks = 2_000_000)
    {
        if (node is not JsonObject o) throw new InvalidDataException("No inputs.");
        if (Int(o["format"]) != Format) throw new InvalidDataException(
            $"Inputs of format {o["format"]?.ToJsonString() ?? "none"} (this checker reads {Format}).");
        var ticks = Int(o["ticks"]);
        // ticks below 1 also catches the -1 that Int returns for a missing or fractional value.
        if (ticks is < 1 || ticks > maxTicks) throw new InvalidDataException("Inputs with no steps or too many.");

        var result = new RunInputs();
        byte[] bytes;
        try { bytes = Convert.FromBase64String(o["steps"]?.GetValue<string>() ?? ""); }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException) { throw new InvalidDataException("Steps that aren't base64."); }
        using (var input = new ZLibStream(new MemoryStream(bytes), CompressionMode.Decompress))
            try
            {
                for (int code; (code = input.ReadByte()) >= 0; )
                {
                    if (code >= Codes) throw new InvalidDataException("A step code out of range.");
                    var run = ReadCount(input);
                    // Checked before AddRange so a forged run can't grow the list past ticks. A
                    // run of -1 from ReadCount fails here too.
                    if (run < 1 || result.steps.Count + run > ticks) throw new InvalidDataException("Steps that don't add up to the ticks.");
                    result.steps.AddRange(Enumerable.Repeat((byte)code, run));
                }
            }
            catch (InvalidDataException) { throw; }
            catch (IOException ex) { throw new InvalidDataException("Steps that don't unpack: " + ex.Message); }
        // Runs may end short of ticks without tripping the check inside the loop.
        if (result.steps.Count != ticks) throw new InvalidDataException("Steps that don't add up to the ticks.");

        result.arts.AddRange(Steps(o["arts"], ticks));
        foreach (var (at, action) in Pairs(o["views"], ticks)) result.views.Add((at, action));
        foreach (var (at, speed) in Pairs(o["turn_speeds"], ticks)) result.speeds.Add((at, speed));
        result.Played = Number(o["played"]);
        result.Wall = Number(o["wall"]);
        result.Lost = Number(o["lost"]);
        return result;
    }

    /// <summary>A step count: what <see cref="WriteCount"/> wrote. Anything past a signed int
    /// comes back <c>-1</c>, which nothing accepts as a count.</summary>
    static int ReadCount(Stream input)
    {
        uint count = 0;
        for (int shift = 0; shift < 32; shift += 7)
        {
            var more = input.ReadByte();
            if (more < 0) throw new InvalidDataException("Steps cut short.");
            // Seven bits per byte, lowest first, so a count takes at most five bytes.
            count |= (uint)((more & 0x7F) << shift);
            if ((more & 0x80) == 0) return count <= int.MaxValue ? (int)count : -1;
        }
        throw new InvalidDataException("A step count too long.");
    }
    /// <summary>
    /// Only whole numbers within int range pass. Anything else becomes -1, which every caller
    /// rejects.
    /// </summary>
    static int Int(JsonNode? node) => node is JsonValue v && v.TryGetValue<double>(out var d) && d == Math.Floor(d) && Math.Abs(d) < 2.147483647e9 ? (int)d : -1;
    /// <summary>
    /// The three clocks must be finite and not negative.
    /// </summary>
    static double Number(JsonNode? node) => node is JsonValue v && v.TryGetValue<double>(out var d) && double.IsFinite(d) && d >= 0 ? d : throw new InvalidDataException("A clock that isn't a number.");
    static IEnumerable<int> Steps(JsonNode? node, int ticks)
    {
        if (node is not JsonArray a) throw new InvalidDataException("No art list.");
        var last = 0;
        foreach (var item in a)
        {
            var at = Int(item);
            // Ticks may repeat but never go back, and last starting at 0 also rejects the -1 Int
            // gives to a non-integer.
            if (at < last || at >= ticks) throw new InvalidDataException("Art steps out of order.");
            yield return last = at;
        }
    }
    static IEnumerable<(int staging, double action)> Pairs(JsonNode? node, int ticks)
    {
        if (node is not JsonArray a || a.Count == 0) throw new InvalidDataException("No camera record.");
        var last = -1;
        foreach (var item in a)
        {
            if (item is not JsonArray pair || pair.Count != 2) throw new InvalidDataException("A camera record that isn't a pair.");
            var at = Int(pair[0]);
            var action = pair[1] is JsonValue v && v.TryGetValue<double>(out var d) && double.IsFinite(d) ? d : double.NaN;
            // The first pair must sit at tick 0, and later ticks must rise strictly, so no tick
            // has two values.
            if (at <= last || at >= ticks || last < 0 && at != 0 || double.IsNaN(action)) throw new InvalidDataException("A camera record out of order.");
            yield return (last = at, action);
        }
    }
}
