namespace DralaLin.Core;

/// <summary>The Aura Ward with its shell and core, and the art the run holds.</summary>
public sealed partial class Simulation
{
    // ---------------------------------------------------------------- the ward

    /// <summary>What is left of the ward, shell and core together.</summary>
    public double Ward;
    public double WardMax;
    public double Shell { get; private set; }
    public double ShellMax { get; private set; }
    public bool WardOn { get; private set; }
    public bool WardBroken { get; private set; }
    public int WardBreaks { get; private set; }
    public bool ShellHolds => Shell > 0;
    public double WardShare => WardMax > 0 ? Ward / WardMax : 0;
    public bool Staggered => Stagger > 0;
    public bool Hungering { get; private set; }
    double Stagger;
    /// <summary>The Resonance the bare core takes; a hung tutorial ward needs the shipped rule's.</summary>
    int CoreNeeds => Rules.Ward?.Layers?.CoreResonance ?? 0;

    public event Action<WardStrike>? WardStruck;
    public event Action<WardBreak>? WardShattered;
    public event Action<ShellBreak>? ShellShattered;
    public event Action<WardGlance>? WardGlanced;
    public event Action<WardMend>? WardMended;

    /// <summary>Every warded phase raises Density ward per second of phase, a shell of ShellShare of it
    /// over the core; Kindled Ward starts the shell part broken.</summary>
    void RaiseWard()
    {
        var rule = Rules.Ward;
        WardOn = rule != null && script.Warded(PhaseIndex);
        WardBroken = false;
        Stagger = 0;
        Hungering = false;
        WardMax = WardOn ? rule!.Density * rule.Toughness * PhaseLength : 0;
        ShellMax = WardOn && rule!.Layers is { } layers ? WardMax * layers.ShellShare : 0;
        Shell = ShellMax * (1 - Rules.Stop(PhaseIndex).ShellHead);
        Ward = WardMax - ShellMax + Shell;
    }

    /// <summary>The lantern walk's ward: a given strength on whatever stands at Boss, with a shell
    /// unless bare; 0 takes it down.</summary>
    public void HangWard(double strength, bool bare)
    {
        WardOn = strength > 0;
        WardBroken = false;
        WardMax = Math.Max(0, strength);
        ShellMax = bare ? 0 : WardMax * (Rules.Ward?.Layers?.ShellShare ?? Tunables.Shipped.Ward.ShellShare);
        Shell = ShellMax;
        Ward = WardMax;
    }

    /// <summary>A strike on the layer that's up: the shell takes any, the bare core only a chain of
    /// its Resonance or more.</summary>
    void Strike(double amount)
    {
        if (!WardOn || WardBroken || amount <= 0) return;
        var result = Results[^1];
        if (ShellHolds)
        {
            double taken = Math.Min(Shell, amount);
            Shell -= taken;
            Ward -= taken;
            result.WardDamage += taken;
            WardStruck?.Invoke(new WardStrike(DodgeChain, taken, Ward, WardMax));
            if (Shell <= 0)
            {
                Shell = 0;
                result.ShellBroken = true;
                Stagger = Math.Max(Stagger, Rules.Ward?.Layers?.ShellStagger ?? 0);
                ShellShattered?.Invoke(new ShellBreak(PhaseIndex, PhaseTime));
            }
            return;
        }
        if (DodgeChain < CoreNeeds)
        {
            WardGlanced?.Invoke(new WardGlance(DodgeChain, CoreNeeds));
            return;
        }
        double hit = Math.Min(Ward, amount);
        Ward -= hit;
        result.WardDamage += hit;
        WardStruck?.Invoke(new WardStrike(DodgeChain, hit, Ward, WardMax));
        if (Ward <= 1e-9) Shatter();
    }

    /// <summary>The core shatters: the boss staggers and starts nothing more, and the phase ends once
    /// MinShare of it has passed.</summary>
    void Shatter()
    {
        Ward = 0;
        WardBroken = true;
        WardBreaks++;
        Results[^1].WardBroken = true;
        var shatter = Rules.Ward?.Shatter;
        Stagger = Math.Max(Stagger, shatter?.Stagger ?? 0);
        PhaseEndsAt = Math.Max(PhaseTime, PhaseLength * (shatter?.MinShare ?? 1));
        WardShattered?.Invoke(new WardBreak(PhaseTime, PhaseEndsAt, PhaseIndex));
    }

    /// <summary>Regrowth and Hunger mend the layer that's up.</summary>
    void Mend(double amount)
    {
        if (!WardOn || WardBroken) return;
        bool shell = ShellHolds;
        double room = shell ? ShellMax - Shell : WardMax - ShellMax - Ward;
        double mended = Math.Min(room, amount);
        if (mended <= 0) return;
        if (shell) Shell += mended;
        Ward += mended;
        WardMended?.Invoke(new WardMend(mended, shell));
    }

    /// <summary>Hunger: after HungerWait s without a close dodge the ward regrows HungerRate a second,
    /// mended once a second.</summary>
    void Hunger(double dt)
    {
        var stop = Rules.Stop(PhaseIndex);
        Hungering = stop.HungerRate > 0 && WardOn && !WardBroken && Elapsed - Math.Max(LastGrazeTime, Elapsed - PhaseTime) >= stop.HungerWait;
        if (!Hungering) return;
        if ((hungerClock += dt) < 1) return;
        hungerClock -= 1;
        Mend(stop.HungerRate);
    }

    // ---------------------------------------------------------------- the art

    public ArtRules? Arts { get; private set; }
    public double ArtMeter;
    public bool ArtFull => Arts != null && ArtMeter >= Arts.Full;
    public int ArtsUsed { get; private set; }
    public int ShotsHushed { get; private set; }
    public Vec FeintAt { get; private set; }
    public double FeintTime { get; private set; }

    public event Action<ArtUse>? ArtUsed;

    /// <summary>Where Recall would land now: where the player stood RecallSeconds ago.</summary>
    public Vec? RecallSpot => Arts?.Chosen == Art.Recall && trail.Count > 0
        ? trail.LastOrDefault(p => p.At <= Elapsed - Arts.RecallSeconds, trail[0]).Pos
        : null;

    /// <summary>What Crescendo would strike now: its share of the chain's links times the strike for
    /// that chain, into the layer that's up; nothing on a bare core below its Resonance.</summary>
    public double CrescendoStrike => WardOn && !WardBroken && DodgeChain > 0 && Arts != null
        && (ShellHolds || DodgeChain >= CoreNeeds)
        ? Arts.CrescendoShare * DodgeChain * (Rules.Ward?.Strikes.At(DodgeChain) ?? 0)
        : 0;

    /// <summary>Gives the fight an art mid-run, as the lantern walk lends each in turn.</summary>
    public void LendArt(Art art) => Arts = Arts is null ? ArtRules.With(art, Tunables.Current.Arts) : Arts with { Chosen = art };

    /// <summary>Spends a full meter on the art; false, and nothing spent, when refused.</summary>
    public bool UseArt()
    {
        if (Arts is null || !ArtFull || Dead || Complete) return false;
        var from = Player;
        IReadOnlyList<Bullet> quieted = [];
        double struck = 0;
        switch (Arts.Chosen.Id)
        {
            case "hush":
                quieted = Bullets.Where(b => b.Pos.Distance(Player) <= Arts.HushRadius).ToList();
                Bullets.RemoveAll(quieted.Contains);
                ShotsHushed += quieted.Count;
                break;
            case "recall":
                Player = RecallSpot ?? Player;
                break;
            case "crescendo":
                struck = CrescendoStrike;
                if (struck <= 0) return false;
                Strike(struck);
                break;
            case "feint":
                FeintAt = Player;
                FeintTime = Arts.FeintSeconds;
                break;
        }
        ArtMeter = 0;
        ArtsUsed++;
        ArtUsed?.Invoke(new ArtUse(Arts.Chosen.Id, from, Player, quieted, struck));
        return true;
    }
}
