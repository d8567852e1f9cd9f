using System;
using DralaLin.Core;

namespace DralaLin.Services;

// The shop's showcase of the road arts. It reuses Simulation's own graze and the
// resulting chain code; only the showcase's walking and circling are its own.
public sealed class ShopPreview {
  private readonly Catalog catalog;
  private readonly RunRules rules;
  public int Hold;                                   // the hold level the preview rides
  public const int Top = 12;                         // longest hold the dial allows
  public const double Lead = 0.6;                    // delay before the first dodge of a cycle
  public const double Beat = 0.42;                   // time between dodges in the showcase cycle
  private double accumulator, cycle, nextDodge;
  private const double Rest = 2.6;                   // quiet time at the end of each cycle
  private double walkClock;                          // walking pattern timer
  private const double HoldBeat = 1.4;
  private const double Pace = 0.35;
  private const double Tick = 1.0 / 120;             // fixed sub-tick, 120 Hz

  public Simulation World { get; private set; }
  public event Action<Simulation, double> Stepped;   // fires per sub-tick, after it settles
  public event Action<int> Dodged;                   // fires on each dodge, with the new chain

  public ShopPreview(Catalog catalog) { this.catalog = catalog; rules = RunRules.Fresh(Tunables.Current, RunMode.Challenge, false, null, ""); Reset(); }
  public void Reset() {
    World = new Simulation(catalog, "pirate", rules, 27, 0) { Countdown = 0, Player = new Vec(0, 0), Boss = new Vec(0, -4000) };
    World.WardMax = World.Ward = 0; accumulator = cycle = walkClock = 0; nextDodge = Lead;
    turn = default;
  }
  /// <summary>
  /// Dodges fall only before 8.24 - 2.6 = 5.64 s; starting at 0.6 s and spaced 0.42 s apart, the
  /// twelfth lands at 5.22 s, so a full chain fits.
  /// </summary>
  public double CycleSeconds => 8.24;
  public int Chain => World.DodgeChain;

  // Free play: ignore the hold; the chain rises one beat at a time.
  public bool Auto = true, Walk = true;              // Auto: true = the full cycle; false = hold-locked rehearsal
  public void SetHold(int chain) {                   // turns Auto off and pins the chain
    Auto = false; Hold = Math.Clamp(chain, 0, Top); nextDodge = 0;
  }
  public void Play() { Auto = true; cycle = 0; nextDodge = Lead; World.DodgeChain = 0; }   // Auto resumes from an empty chain
  // Turning nudges the player around the arena. Dodges still go through Simulation's own
  // graze code, so the chain cannot drift from the game's numbers.
  private Vec turn;                                  // the pending turn request
  /// <summary>
  /// A turn request is used only while Walk is off, and only for a single step of 0.05.
  /// </summary>
  public void Turn() { facing = (facing + 1) % 4; turn = facing switch {
    0 => new Vec(0, 1), 1 => new Vec(1, 0), 2 => new Vec(0, -1), _ => new Vec(-1, 0) }; }   // a square lap
  private int facing;

  public void Update(double seconds) {               // every sub-tick runs the same sim as a run
    // A long frame is capped at 0.1 s, so at most 12 sub-ticks run; negative time adds nothing.
    accumulator += Math.Clamp(seconds, 0, 0.1);
    // The 1e-12 margin keeps rounding in the sum from dropping a sub-tick that is due exactly.
    while (accumulator + 1e-12 >= Tick) { accumulator -= Tick; Step(); }
  }
  private void Step() {
    var w = World;
    w.Bullets.Clear(); w.Warnings.Clear(); w.Hazards.Clear();       // the ring alone at work
    w.WardMax = w.Ward = 0; w.PhaseTime = 0;                        // no invulnerability here
    Vec move = default;
    if (Walk) {                                                        // the walking pattern
      // The walk repeats every 7.2 s: right, pause, left for the same 1.4 s, pause, then up and
      // down 0.6 s each, so the legs cancel.
      walkClock += Tick; double p = walkClock % 7.2;
      move = p < HoldBeat ? new Vec(1, 0) : p < 2.4 ? default
           : p < 3.8 ? new Vec(-1, 0) : p < 4.8 ? default
           : p < 5.4 ? new Vec(0, 1) : p < 6.0 ? new Vec(0, -1) : default;
      // In the last 1.2 s a figure more than 4 units out heads home; the check also keeps
      // Normalized off a zero vector.
      if (p >= 6.0 && w.Player.LengthSquared > 16) { var home = w.Player * -1; move = home.Normalized * 0.4; }
      move *= Pace;
    } else if (turn.LengthSquared > 0) { move = turn * 0.05; turn = default; }   // a single turn step
    else if (w.Player.LengthSquared > 4) { var home = w.Player * -1; move = home.Normalized * Pace; }    // drift back to the centre
    // The showcase cycles: after the lead, one dodge per beat up to Top, then rest and start over.
    if (Auto) {
      cycle += Tick;
      // A new cycle only restarts the dodge timer; in this class only Play zeroes the chain.
      if (cycle >= CycleSeconds) { cycle = 0; nextDodge = Lead; }
      if (cycle >= nextDodge && w.DodgeChain < Top && cycle < CycleSeconds - Rest) { Dodge(w); nextDodge += Beat; }
    } else {
    nextDodge -= Tick;
    if (Hold > 0 && nextDodge <= 0) {
      // Starting one below the hold lets the real graze raise the chain to the hold, once every
      // 1.4 s.
      w.DodgeChain = Hold - 1; Dodge(w); nextDodge = HoldBeat;
    }
    // Pinned every sub-tick whatever the graze did; a hold of 0 never dodges.
    w.DodgeChain = Hold;
    w.LastGrazeTime = w.DodgeChain > 0 ? w.Elapsed : -100;
    }
    w.Update(Tick, move, true);
    Stepped?.Invoke(w, Tick);                   // actors animate too
  }
  // what a grazed shot would do, without a shot to hit
  private void Dodge(Simulation w) {
    int before = w.DodgeChain; int c = before + 1; int side = c % 2 == 0 ? 1 : -1;   // alternate sides
    w.AwardGraze(new Vec(side * 16, -8), new Vec(0, 1));
    Dodged?.Invoke(w.DodgeChain);
  }
}
