namespace DralaLin.Core;

/// <summary>
/// King Midas in his golden vault. Each phase brings one more of his works and keeps the earlier
/// ones: tribute (coin fans along their dashed lines, and coin rings), transmutation (gold tiles
/// that arm, then burn while they shine), the procession (lines of the gilding touch marching
/// across the vault with one gap, and aimed touches), the mint (royal coins streamed from the
/// vault's walls along a line) and the royal decree (a sunwall ringing out from him, the shade its
/// only shelter). In the first four phases a servant by the walls turns to gold and spills his
/// coins, when the renderer shows him turn.
/// </summary>
internal sealed class MidasScript : IAttacks
{
    /// <summary>The king's sway before his throne; Restless widens it.</summary>
    static readonly Drift Throne = new(150, 0.33, 40, 0.71, new Vec(0, -290));

    /// <summary>The vault floor's squares: a tile covers one, centred on a multiple of this, and the
    /// outermost sit 480 out so their edges meet the wall.</summary>
    const double Square = 80, OuterSquare = 480;

    /// <summary>A shining tile's bite, and the breath between two bites.</summary>
    const double TileDamage = 90, TileEvery = 0.6;

    /// <summary>A sunwall's bite, and how far it rings out before it has left the vault.</summary>
    const double DecreeDamage = 160, DecreeReach = 1150;

    /// <summary>The touch lines: their spacing, the gap's width in touches, their march.</summary>
    const double Stride = 52, March = 120;
    const int GapTouches = 3;

    /// <summary>The servants by the vault's walls as the renderer stands them: the phase each turns to
    /// gold in, the second he turns at, and where his spill comes onto the floor.</summary>
    static readonly (int Phase, double At, Vec From)[] Servants =
    [
        (0, 16, new(-500, -515)), (1, 6, new(-140, -515)), (1, 20, new(230, -515)),
        (2, 10, new(500, -515)), (3, 6, new(160, 515)), (3, 18, new(-420, 515)),
    ];

    readonly Cadence cadence = new(
    [
        // Tribute
        Cadence.Repeat("tribute", 2.2, Tribute).StartAt(1.0).In(0),
        Cadence.Repeat("largesse", 5.0, Largesse).StartAt(4.0).In(0),
        Cadence.Repeat("tribute", 3.2, Tribute).StartAt(2.0).In(1),
        Cadence.Repeat("tribute", 3.8, Tribute).StartAt(3.0).In(2),
        Cadence.Repeat("tribute", 3.4, Tribute).StartAt(2.5).In(4),
        // Transmutation
        Cadence.Repeat("transmute", 4.2, Transmute).StartAt(0.8).In(1),
        Cadence.Repeat("transmute", 6.5, Transmute).StartAt(4.0).In(2),
        Cadence.Repeat("transmute", 7.0, Transmute).StartAt(3.5).In(3),
        Cadence.Repeat("transmute", 8.0, Transmute).StartAt(5.0).In(4),
        // Procession
        Cadence.Repeat("procession", 5.5, Procession).StartAt(1.0).In(2),
        Cadence.Repeat("touch", 2.7, Touch).StartAt(2.5).In(2),
        Cadence.Repeat("touch", 3.3, Touch).StartAt(2.0).In(3),
        // The mint
        Cadence.Repeat("mint", 3.4, Mint).StartAt(1.0).In(3),
        Cadence.Repeat("mint", 4.8, Mint).StartAt(3.5).In(4),
        // Royal decree
        Cadence.Repeat("decree", 7.0, Decree).StartAt(1.5).In(4),
        .. Servants.Select((servant, k) =>
            Cadence.Repeat("servant_" + k, 1000, run => Spill(run, servant.From)).After(servant.At).In(servant.Phase)),
    ]);

    public void Attack(Simulation run, double dt) => cadence.Run(run, dt);

    public void Begin(Simulation run)
    {
        run.GoldTiles.Clear();
        run.RoyalDecrees.Clear();
        run.Boss = Throne.At(run.Elapsed, run.Rules.Stop(run.PhaseIndex).Drift);
    }

    /// <summary>The king sways; tiles wake, shine and go dark; sunwalls ring out.</summary>
    public void Tend(Simulation run, double dt)
    {
        run.Boss = Throne.At(run.Elapsed, run.Rules.Stop(run.PhaseIndex).Drift);

        double breath = run.Timers.GetValueOrDefault("gilt") - dt;
        foreach (var tile in run.GoldTiles) tile.Age += dt;
        run.GoldTiles.RemoveAll(tile => tile.Age >= tile.Delay + tile.Duration);
        if (breath <= 0 && run.GoldTiles.Any(tile => tile.Active && tile.Touches(run.Player)))
        {
            run.DamagePlayer(TileDamage, false, "", 0, "gold_tile");
            breath = TileEvery;
        }
        run.Timers["gilt"] = Math.Max(0, breath);

        foreach (var decree in run.RoyalDecrees)
        {
            decree.Front.Tick(dt);
            if (decree.Front.CanHit && decree.Crosses(run.PlayerBefore, run.Player, dt))
            {
                decree.Hit = true;
                run.DamagePlayer(DecreeDamage, false, "", 0, "decree");
            }
        }
        run.RoyalDecrees.RemoveAll(decree => decree.Radius > DecreeReach);
    }

    /// <summary>A telegraphed fan of coins at you: seven puts a coin on you, eight leaves you the
    /// gap.</summary>
    static void Tribute(Simulation run)
    {
        run.Warnings.Add(new WarningVolley(run.Boss, Measures.AngleTo(run.Boss, run.Aim))
        {
            Count = 7 + run.Rng.Below(2), Spacing = 0.15, Speed = 210, Kind = "coin", Delay = 0.7,
        });
        run.BossAttackAt = run.Elapsed;
    }

    /// <summary>A ring of coins thrown wide.</summary>
    static void Largesse(Simulation run)
    {
        run.Ring(run.Boss, 20, run.Rng.Uniform(0, Measures.Tau), 150, "coin");
        run.BossAttackAt = run.Elapsed;
    }

    /// <summary>Gilds the nine squares around you and three more anywhere on the floor.</summary>
    static void Transmute(Simulation run)
    {
        var under = SquareOf(run.Aim);
        for (int across = -1; across <= 1; across++)
            for (int down = -1; down <= 1; down++)
                Gild(run, under + new Vec(across, down) * Square);
        for (int k = 0; k < 3; k++)
            Gild(run, SquareOf(new Vec(run.Rng.Uniform(-OuterSquare, OuterSquare), run.Rng.Uniform(-OuterSquare, OuterSquare))));
        run.BossAttackAt = run.Elapsed;
    }

    static Vec SquareOf(Vec at) => new(
        Math.Clamp(Math.Round(at.X / Square) * Square, -OuterSquare, OuterSquare),
        Math.Clamp(Math.Round(at.Y / Square) * Square, -OuterSquare, OuterSquare));

    /// <summary>A square already gilded is not gilded twice.</summary>
    static void Gild(Simulation run, Vec square)
    {
        if (Math.Abs(square.X) > OuterSquare || Math.Abs(square.Y) > OuterSquare) return;
        if (run.GoldTiles.Any(tile => tile.Pos == square)) return;
        run.GoldTiles.Add(new GoldTile(square));
    }

    /// <summary>A line of touches marches in from one wall to the other, one gap in it.</summary>
    static void Procession(Simulation run)
    {
        int wall = run.Rng.Below(4);
        // Wall 0 is the top, 1 the right, 2 the bottom and 3 the left; the line marches away from
        // it.
        var inward = Vec.Direction(Math.PI / 2 + wall * Math.PI / 2);
        var along = inward.Rotate(Math.PI / 2);
        var start = inward * -(Measures.RoomHalf - 5);
        int touches = (int)(2 * Measures.RoomHalf / Stride) + 1;
        int gap = run.Rng.Below(touches - GapTouches + 1);
        for (int k = 0; k < touches; k++)
        {
            if (k >= gap && k < gap + GapTouches) continue;
            var shot = run.Fire(start + along * (k * Stride - Measures.RoomHalf), Measures.AngleOf(inward), March, "midas_touch");
            shot.Life = 2 * Measures.RoomHalf / March + 0.5;
        }
        run.BossAttackAt = run.Elapsed;
    }

    /// <summary>Three gilding touches, telegraphed, at you.</summary>
    static void Touch(Simulation run)
    {
        run.Warnings.Add(new WarningVolley(run.Boss, Measures.AngleTo(run.Boss, run.Aim))
        {
            Count = 3, Spacing = 0.2, Speed = 230, Kind = "midas_touch", Delay = 0.6,
        });
        run.BossAttackAt = run.Elapsed;
    }

    /// <summary>Two mints on opposite walls stream royal coins along the line to where you stand.</summary>
    static void Mint(Simulation run)
    {
        bool sides = run.Rng.Below(2) == 0;
        foreach (int wall in new[] { -1, 1 })
        {
            double spot = run.Rng.Uniform(-420, 420);
            var mint = sides ? new Vec(wall * (Measures.RoomHalf - 5), spot) : new Vec(spot, wall * (Measures.RoomHalf - 5));
            double angle = Measures.AngleTo(mint, run.Aim);
            for (int k = 0; k < 6; k++)
                run.Warnings.Add(new WarningVolley(mint, angle) { Speed = 260, Kind = "royal_coin", Delay = 0.9 + 0.13 * k });
        }
    }

    /// <summary>The sunwall: a ring from the king with its shade somewhere down the vault.</summary>
    static void Decree(Simulation run)
    {
        run.RoyalDecrees.Add(new RoyalDecree(run.Boss, Math.PI / 2 + run.Rng.Uniform(-0.9, 0.9)));
        run.BossAttackAt = run.Elapsed;
    }

    /// <summary>A servant turned to gold spills a fan of coins onto the floor, at you.</summary>
    static void Spill(Simulation run, Vec from) =>
        run.Warnings.Add(new WarningVolley(from, Measures.AngleTo(from, run.Aim))
        {
            Count = 5, Spacing = 0.2, Speed = 190, Kind = "coin", Delay = 0.9,
        });
}
