/*
 * Follows one simulation run through its events and gathers the feat data that Feats returns as
 * JSON. Begin detaches from any earlier run, resets every counter, records the worn outfit, reads
 * the time windows from the shipped tunables, and then subscribes four handlers; Stop removes
 * them. The handlers share pending state: an art sets recallAt or feintStands, and a later dodge,
 * hit or Observe call settles it. Observe is the only place a feint is judged finished, so it must
 * be called while the run goes on. Feats returns null when no run is tracked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using DralaLin.Core;
using DralaLin.Presentation;
namespace DralaLin.Services;
public sealed class AchievementTracker
{
    Core.Simulation? sim;
    Func<int> sneaky=()=>0;
    bool debug;
    bool tunedAtStart;
    /// <summary>
    /// Lowest health fraction seen, in the range 0..1; a lethal hit records 0.
    /// </summary>
    double lowestHealth=1;
    /// <summary>
    /// Elapsed time of the last Recall, or -1 when none is pending.
    /// </summary>
    double recallAt=-1;
    double recallWindow=2;
    double wire=1;
    int peakLinks;
    int bestHush;
    int recallDodges;
    int cleanFeints;
    int feintPhase;
    bool crescendoBreak;
    bool feintStands;
    bool wireBreak;
    Dictionary<string,string> outfit=new();
    public bool Tracking=>sim is not null;
    public void Begin(Core.Simulation run,Outfit worn,Func<int>? outsmarted=null)
    {
        Stop();
        sim=run;
        sneaky=outsmarted??(()=>0);
        debug=false;
        tunedAtStart=Tuned(run);
        peakLinks=bestHush=recallDodges=cleanFeints=0;
        // Starting health as a fraction; a MaxHp of zero or less counts as full.
        lowestHealth=run.MaxHp>0?Math.Clamp(run.Hp/run.MaxHp,0,1):1;
        recallAt=-1;
        crescendoBreak=feintStands=wireBreak=false;
        // Keeps only the slots that have something worn, keyed by slot.
        outfit=ShopSlot.All.Where(slot=>worn.Get(slot).Length>0).ToDictionary(slot=>slot,worn.Get);
        var rules=Tunables.Shipped.Achievements;
        recallWindow=rules.RecallDodgeSeconds;
        wire=rules.WireSeconds;
        run.CloseCallAwarded+=OnCloseDodge;
        run.PlayerHurt+=OnHurt;
        run.WardShattered+=OnShatter;
        run.ArtUsed+=OnArt;
    }
    public void Stop()
    {
        if(sim is not null){
            sim.CloseCallAwarded-=OnCloseDodge;
            sim.PlayerHurt-=OnHurt;
            sim.WardShattered-=OnShatter;
            sim.ArtUsed-=OnArt;
        }
        sim=null;
    }
    public void MarkDebug()
    {
        // The debug mark sticks until the next Begin, and it is ignored when no run is tracked.
        if(sim is not null)debug=true;
    }
    public void Observe()
    {
        var run=sim;
        // A feint is settled once its timer runs out. It counts as clean only if it is still in
        // the phase where it began and the player is alive. A hit in between clears feintStands
        // first.
        if(run is null||!feintStands||run.FeintTime>0)return;
        feintStands=false;
        if(run.PhaseIndex==feintPhase&&!run.Dead)cleanFeints++;
    }
    public JsonObject? Feats()
    {
        var run=sim;
        return run is null?null:new RunFeats
        {
            Debug=debug,
            Tuned=tunedAtStart||Tuned(run),
            PeakLinks=peakLinks,
            LowestHealth=lowestHealth,
            BestHush=bestHush,
            RecallDodges=recallDodges,
            CleanFeints=cleanFeints,
            CrescendoBreak=crescendoBreak,
            WireBreak=wireBreak,
            Outfit=outfit,
            Sneaky=sneaky()
        }.ToJson();
    }
    static bool Tuned(Core.Simulation run)
    {
        if(run.Rules.Tuned)return true;
        return Tunables.Shipped.GameplayFingerprint()!=Tunables.Current.GameplayFingerprint();
    }
    void OnCloseDodge(CloseCall e)
    {
        if(SoundConductor.IsCrown(e.Chain))peakLinks++;
        // A dodge within recallWindow seconds after a Recall counts, with 1e-9 of slack. Every
        // dodge then clears the pending Recall, so one Recall earns at most one count.
        if(recallAt>=0&&sim is {} run&&run.Elapsed-recallAt<=recallWindow+1e-9)recallDodges++;
        recallAt=-1;
    }
    void OnHurt(PlayerHit e)
    {
        var run=sim;
        if(run is null)return;
        // MaxHp is floored at 1e-9 so the division never uses zero.
        lowestHealth=Math.Min(lowestHealth,e.Lethal?0:Math.Clamp(run.Hp/Math.Max(1e-9,run.MaxHp),0,1));
        // Getting hit cancels a pending Recall and the current feint.
        recallAt=-1;
        feintStands=false;
    }
    void OnShatter(WardBreak e)
    {
        var run=sim;
        // Counts a ward break in the last wire seconds of its phase. With a phase of 60 and wire
        // 1, a break at 59 or later counts.
        if(run is not null&&e.At>=run.PhaseLengthOf(e.Phase)-wire-1e-9)wireBreak=true;
    }
    void OnArt(ArtUse e)
    {
        var run=sim;
        if(run is null)return;
        // Any art other than Hush, Recall or Crescendo is treated as a feint and tracked from the
        // current phase. Crescendo counts only if it struck and the ward is broken.
        if(e.Art==Core.Art.Hush.Id)bestHush=Math.Max(bestHush,e.Quieted.Count);
        else if(e.Art==Core.Art.Recall.Id)recallAt=run.Elapsed;
        else if(e.Art==Core.Art.Crescendo.Id)crescendoBreak|=e.Struck>0&&run.WardBroken;
        else { feintStands=true;feintPhase=run.PhaseIndex; }
    }
}
