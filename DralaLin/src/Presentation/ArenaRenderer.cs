using DralaLin.Core;

using DralaLin.Presentation.Art;
using DralaLin.Presentation.Visuals;
using DralaLin.Services;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using Gfx = Microsoft.Xna.Framework.Graphics;

namespace DralaLin.Presentation
{
    public sealed partial class ArenaRenderer
    {
        Random stepFx = new Random(97531); // separate stream - footfalls don't spend from the shared one
        /// <summary>
        /// idleNext below zero means no action is scheduled yet.
        /// </summary>
        string idleAction = ""; double idleActionAt = -10, idleNext = -1; int idleActions;
        int glanceSide = 1;
        /// <summary>
        /// The -10 marks sit far enough back that every age test reads as long finished.
        /// </summary>
        string bossReact = ""; double bossReactAt = -10, nearMissReactAt = -10;
        Vec reactAway = new Vec(0, -1);
        bool reactToArt;
        int faultsFired;
        double lastFaultEruption = -10;
        double poundAt = -10;
        double wrenCheerAt = -10, wrenPointAt = -10;
        Vec wrenPointTo;
        Canvas canvas;
        public Vec Camera, PlayerHeading, BossHeading;
        public double Rotation, Zoom = 1, Time;
        public double WalkPhase;
        public double BossWalkPhase;
        public double HpDisplay = -1;
        public bool Moving, BossMoving;
        public bool ReducedFlash;
        public bool DodgeAnimation;
        public bool ShowPlayerHealth = true;
        public bool ShowHitbox;
        public bool ReduceMotion;
        public bool OnionSkin;
        public bool AnimReadout;

        TwirlTuning feel;
        bool playerWasMoving;
        bool stepSettling;
        double walkStartAt = -10, stillSince = -10, playerTurnAt = -10;
        string playerDrawnFacing = "front";
        int lastStepIndex = -1;

        public bool CrispActors;
        public bool SceneryCove;
        bool drawingMenuScenery;                      // main menu only - Draw asks whether the cove is on screen
        public DrawingBudget Budget;
        public float ViewHeight = 900, ViewWidth = 1600;   // the device's real size - Main keeps this in step as the window resizes
        Simulation tracked;
        Vec previousBoss, previousPlayer;
        double hitPulse;
        int seenHits;
        readonly List<Popup> popups = new List<Popup>();
        public readonly List<(string, double)> AudioEvents = new List<(string, double)>();
        const double PopupLife = 0.9;
        readonly DodgeReaction dodge = new();
        const double Imminent = 0.35, MotionWindow = 1.0 / 60;
        const double StillSpeed = 3.0;           // per crisp (8px) unit of character apothem - one constant across scales
        double motionTime;
        const int LaneStart = 24, DashLength = 18, DashStep = 36;
        // Fresh lingering warnings about to reach the lane - the only volleys worth dashing for:
        // a brief halo alone turns away from the incoming shots and gets you struck.
        readonly HashSet<WarningVolley> warningsSeen = new HashSet<WarningVolley>(ReferenceEqualityComparer.Instance), warningsNow = new HashSet<WarningVolley>(ReferenceEqualityComparer.Instance);
        readonly List<(WarningVolley Shape, int Index, Color Colour, double At)> warningGhosts = new List<(WarningVolley, int, Color, double)>();
        readonly (Vec At, string Action)[] echoes = new (Vec, string)[12];
        int echoAt;
        int echoCount;
        double echoNext;
        string bossFacing, bossDrawnFacing;
        Vec bossLook;
        double bossTurnAt;
        readonly ActorPose actorPose = new();
        const double Hold = 1.0297442586766543, OldBreath = 2.3;
        Random fx = new Random(7);
        double fxTime;
        double bossHurt, bossFire;
        string bossFireKind;
        Vec hurtPush;
        double lastAttackAt = -10;
        (int Phase, int Countdown) phaseSeen = (0, 0);
        readonly Dictionary<string, double> timersSeen = new Dictionary<string, double>();
        readonly HashSet<string> firedNow = new HashSet<string>();
        (HashSet<WarningVolley> seen, HashSet<WarningVolley> now) bodyWarnings = (new HashSet<WarningVolley>(ReferenceEqualityComparer.Instance), new HashSet<WarningVolley>(ReferenceEqualityComparer.Instance));
        readonly List<ShotSeen> shotsInAir = new List<ShotSeen>();   // the charge ends when the last shot is back in hand - not when the numbers do
        string lastBossShotKind;
        public bool ShowCallouts;
        public bool CalloutsInArena;
        public SafeSpaceLook SafeSpace = SafeSpaceLook.Off;
        readonly List<RingGap> ringGaps = new List<RingGap>();        // where rings shifted their openings, for a half-second guide
        readonly SeenSet<Bullet> shotsSeen = new SeenSet<Bullet>();   // keyed on identity, not position - two shot kinds can share a spawn point
        readonly List<Bullet> freshShots = new List<Bullet>();     // minted this frame - the WHOLE frame, not "this call"
        readonly List<double> headings = new List<double>();
        const double GapGuideLife = 1.6;                    // a little longer than an opening takes to show itself

        readonly List<TrailMark> trailMarks = new List<TrailMark>();
        readonly List<GrazePop> grazePops = new List<GrazePop>();
        Vec trailLast;
        double trailWalked, trailOdometer;

        double lastPopAt = -10;            // charge popper's throttle - a second step must not stack popups on the first
        double cosmeticHitAt = -10;        // last bullet trimmed a keepsake
        double flourishAt = -10;           // last near miss for the headgear to flourish
        double omenFlareAt = -10, artPulseAt = -10;
        double cosmeticFade;               // how stripped we look - trimWear minus mend, this frame
        int trailSeed;
        (string Tag, Vec At, double Heading, double T)? finisherFx;
        Outfit setLook;
        string setDone = "";
        bool familiarResting;
        string familiarSet = "";
        public bool TrailOn = true;
        public bool BurstOn = true;
        public bool AuraVoiceOn = true;
        readonly Dictionary<string, List<int[]>> sparklePaths = new Dictionary<string, List<int[]>>();
        internal const int BossArtPixel = 2;    // PreviewStage footprints are larger, but still whole logical pixels.

        const double MostGrowth = 1.10;   // the zoom LibraryScreen takes - this much extra is owed, not extravagant
        const double ZoomSettle = 0.35;            // seconds of value-holding after each scroll step
        const double FitEase = 0.12;
        Vector2 crispFit = Vector2.One;
        double crispZoomSeen = 1, crispZoomMovedAt = -10, crispFitClock;
        const float CrispSquashMost = 0.25f;       // worst case only: every 8px pixel narrowed to this, and one pixel cut off TOP AND BOTTOM of every part - so never more than 15px out of 80
        readonly Band[] crispColumns = new Band[ColumnLines.Length + 1];
        readonly Band[] crispRows = new Band[RowLines.Length + 1];
        const double Weight = 420;                 // pixels a piece heads out facing you - decays, so the pile has a ceiling
        readonly List<Piece> pieces = new List<Piece>();
        Matrix? drawTransform;
        readonly Stack<Piece> sparePieces = new Stack<Piece>();
        int thrown;                                // every piece made this round - bounded, so a long combat can't age one fragment being re-made forever
        public const int MostBits = 1400;
        double shedding = -10;                     // seconds of that shower left, from the moment the last breath went
        readonly List<PixelRing> pixelRings = new List<PixelRing>();
        int ringsMade;                             // cap on the spawn frame itself - see PixelRing
        const int RingArcs = 36;
        public const double FinaleLead = 1.4;               // sting + reel registers stand-up, before the fall
        double finale = -1, cinema = -1;
        bool finaleSkipped;        // the player skipped the stand-up - landscape and old-art too, not only figure sprites
        const double BackingOff = 1.2, ClosingIn = 1.8, CloseAfterReel = 1.55, CloseWithoutReel = 1.25;   // turn-away reset + the follow-up collapse - reel time gets closeup time
        const double AimAbove = 45;              // aim at the body, not the feet - keeps the long shot steeper like the closeup
        double shellBrokeAt = -10, glancedAt = -10, mendedAt = -10, crescendoAt = -10;
        int shellBrokeResult = -1;     // which instrument showed it - decides what WardBroken plays in fire
        int glanceNeeds;
        bool mendedShell;                              // that wear WAS the raise - the player mended it, the shell is whole again
        double fallingShare = 1;                       // of the fall's length a yielded hold has used - discounted or the collapse overruns the dissolve
        readonly List<Quieted> quieted = new List<Quieted>();
        readonly List<BounceSpark> sparks = new List<BounceSpark>();
        (Vec From, Vec To, double At) recallStreak = (new Vec(), new Vec(), -1);
        bool artWasFull = true;
        public Outfit Outfit = Outfit.Empty;
        Simulation outfitSim;
        double auraHeat, auraTarget;
        double lastDodgeAt = -10, seenGrazeTime, auraPeakAt = -10;   // familiar's audio ties; most recent peak wins the swell
        Vec familiarPos, familiarVel;
        int auraChain;                       // evade counter - a miss resets, so hops read as "one more charge"
        double famBob, famFlap;
        float famExcite, famRest;                   // the eased glow level this frame, and its rate in the resting state (0 most - see below)
        readonly double[] voidBorn = new double[64];
        int voidLive;
        CardPart? cardOnly;


        readonly Dictionary<string, ShotLook> looks = new Dictionary<string, ShotLook>();
        float shotBoost;   // the resurgence beat, held per frame - Step tries the shots, Draw shows them
        readonly List<ReadyShot> readyShots = new List<ReadyShot>();   // a made shot waiting behind the scrim - Draw settles it last

        public ShotGlowLook ShotGlow = ShotGlowLook.Normal;
        public bool StrongShots = true;  // the player's own rounds, shouted above the ones they share the screen with

        const double ShipWidth = 2400;   // one screenful - passes hold with the camera when it moves

        Vec seaShift;                                     // seconds idle * SeaLazyDrift, mirrored for windowsill - keeps sways in step
        Backdrop stage = Backdrop.For("cove");
        readonly SeenSet<Hazard> burstMarks = new SeenSet<Hazard>();
        const double TentacleRise = 0.45;
        Func<Vector2, Vector2> bodyMap = v => v;   // head + body - offset (+ size, below the collar line); spin happens around the body's centre
        string bodyMarks = "";          // what bodyMap was last built for - rebuilt per frame would allocate every draw
        string bodyMarksSprite = "";
        readonly List<TwirlMark> twirlMarks = new List<TwirlMark>();
        int twirlSeen;
        double twirlBeat = -1;
        string twirlMove = "ramble";
        bool petEcho;
        Vector2 petEchoOffset;
        float petEchoSpin;
        public const double UnravelSeize = 0.0, UnravelLift = 0.9, UnravelGone = 2.1;
        int unravelSpecks;                                       // shards made this round, capped - a long swarm must not re-mint forever
        readonly List<WardMote> wardMotes = new List<WardMote>();       // glancing wardens' callback - the shell answering a strike again
        Simulation wardTracked;                              // restart drops any mote still flying toward YOU
        double wardStrikeAt = -10, wardShatterAt = -10;
        int wardShatterResult;
        double wardenSlamAt = -10;                           // when the record wrote the slam - read back next frame (see flourishAt - omenFlareAt)
        const double HeldHigh = 0.8;                         // of the hold's time at the top - the old curve kept the paddle near horizontal too long
        const double SwingDown = 0.15;
        int slamFaults;                                      // faults risen last frame - a brute's ceiling caps a batch, so count LANDINGS, not rises
        double slamEruptedAt = -10;                          // per-eruption gate - a boss is never told separately for each one
        const double WardenSinks = 0.7, WardenUnder = 2.3, LightOut = 0.5;   // the eye's fade-out lags the head's drop, so the two never read as one vanish
        const float OrbitRadius = 94, OrbitTilt = 0.30f;
        readonly double[] pillarFiredAt = new double[Simulation.PillarPositions.Count];                     // when THIS eruption rang - the body shakes from the ring that just fired, not the latest worktop one
        readonly float[] pillarCharged = new float[Simulation.PillarPositions.Count];                      // each hand's glow on the live figure, eased - never snaps between brightness steps
        string cueFor = "", cueKind = "";                             // tutorial cue currently showing, so a FAILED instrument shows it again - Wren's gesturing moves on her own clock and can't be it
        double cueFrom = -10, cueEmitAt = -10, laneFlareFrom = -10;   // mist holds a hard horizontal band under the player while the scripted lesson is running
        bool laneChalked;
        readonly List<(Vec Pos, double At)> learnerTrail = new List<(Vec, double)>();
        public TutorialCoach Lesson;
        bool wrenStepping;
        Vec wrenWas, wrenFaces;
        double wrenStride, closeDodgeAt = -10;

        double lampGlow = -10, lightBorrowSeen = -10;
        int dodgesCounted, motesSent, lampsCounted, lightsCounted;
        readonly List<bool> litLastFrame = new List<bool>();
        readonly List<(Vec At, double T, string Text)> countFloats = new List<(Vec, double, string)>();
        readonly List<(Vec At, double T, float Rise)> climbingMotes = new List<(Vec, double, float)>();
        const double LighthouseNorth = 900;          // beam head kept above the sight - she never looks at the flames

        // The HUD was written for a 1600x900 screen and sits in fixed pixel positions, so on a small window
        // scenery art lands on top of it. Main fills this from the compose pass each frame; the top-right
        // score readout is dropped there because its size echoes the art, not because its slot is fixed.
        public readonly List<Rectangle> HudFootprint = new List<Rectangle>();   // multi-layout HUDs (the Princess's map panel, a burst patch) - concatenated on first draw

        double wrenGestureFrom = -10;     // a held beat over a word that was true but did nothing - Wren's way of AGREEING
        string wrenGesture;               // which beat is playing - a brace shakes, a settle sits still
        readonly int[] gullRun = new int[80];
        public string MoveKeysLabel = "W A S D";   // what the bird calls the keys - Main hands this over with the rest of the control state, so the speech matches the chips
        public Func<string, string> ActionKey;     // idle-attract uses this so a gamepad round doesn't demo on the keyboard
        // turn-in scroller Try/Next hit-test in screen space each frame - main shell reads these each update tick
        public bool SpeechButtons;
        public Rectangle SpeechNext, SpeechTry;
        const double BurstFrom = 0.2, BurstEnds = 1.3;
        // Jones's atomiser flight - the sprays stay up to FloatHold and the gull clears before they land; the cap is what she asked for
        // (the cap is padded past the action's tap, so the bird's long beat survives on a bigger strike)
        const double JonesSprays = 0.6, SprayGone = 2.7, DuelFightRunsOn = JonesSprays + 2.0;
        double beardOffset;          // smoothed response to the sword - see the TwoDuo comment in DrawSigil
        double beardSpeed;           // the spring ITSELF - seconds aren't conserved across a slowed frame, so speed is what integrates
        double beardClock;
        Simulation beardFight;       // the round being watched - a restart resets the spring with the clock
        const double BeardRate = 2.0 * Math.PI * 1.3;   // angular frequency of the settle - "less than one second", by a little
        const double BeardDamping = 0.3;  // damping ratio - "only slightly, a small wagging effect"
        const double BeardTurn = 3.0;     // degrees of arc each whole unit of displacement gets - keeps cycling without hard flips
        const double BeardStep = 1.0 / 240;     // the steps the spring is integrated in - chosen, never read off the machine
        const double GoldenAngle = 2.399827721492203;
        const int BrazierFrames = 4;            // the loop in Art/flame_01.png - the frame is chosen from game time, so two braziers never flared in lockstep
        const double BrazierFps = 6;            // about three cycles a second - livelier than anything else on the pitch, and the loop is four steps
        readonly TextLine decreeGuideText = TextLines.Decree;
        readonly SeenSet<RoyalDecree> decreeRolled = new SeenSet<RoyalDecree>();  // just the decrees that CHANGE the rule - a none renders nothing
        bool midasEyesLit;                             // rising edge of the lit head goes to SpeechHead - the bird shows her face the moment she grows eyes
        const double MidasSquash = 0.35, GoldFrom = 0.15, GoldWhole = 1.9;
        double? statueLift;                            // the riser's held height, rendered into BOTH figure branches - its §stand is on the north sprite only, so holding it outside let a south-backdrop statue just... stop rising
        const float ServantSize = 2f;                  // CrispScale unit to GameScale unit - the difference the message length holds
        const int TileCountdownFrames = 8, TileLiveFrames = 6;   // 14.0 FPS and 8.8 in the legacy controllers
        const double StandingUnit = 3.0, BannerDrop = 95.0 + 11.0, CourtHalf = 552, ShotsReach = 40; const float OverCourt = 0.3f;
        readonly List<(float Line, int Index)> standingOrder = new List<(float, int)>();   // paired, not two lists - Array.Sort's companion orders a separate span the comparison never sees
        const double GangwayPause = 2.2;   // what the parting is FOR - see the fire note under Draw
        readonly TextLine stormText = TextLines.FloodStorm;
        const double FloatHold = 0.15, FloatBreath = 0.4, GlowFails = 0.9;   // hold the act through the quiet read, then hand back
        const double EyeStarred = 3.0, EyeWinks = EyeStarred + 0.5, EyeRise = 52.0 * 5.0, EyeLeft = 0.08;   // 13px a tick, matching the 5px-a-tick rise sheet
        const double RimTurn = 120.0, RimOuterTurn = RimTurn * 1.5;   // outer 1.5x the inner
        double tideTravel;           // arc length the current has run, in Fighter's own speed - a gap in its payout divides it by less
        Simulation tideFight;        // the round being watched - Restart's refit until the camera reaches its frame
        const int TideRings = 3, ChevronsPerRing = 14;
        const double TideInner = 110, TideOuter = 540;
        const int Motes = 150;

        void Footsteps(Simulation s)
        {
            // Reset while still, so the first phase of the next walk always counts as new.
            if (!Moving) { lastStepIndex = -1; return; }
            // Cycles through four walk phases, and each new phase is acted on once.
            int idx = (int)WalkPhase % 4;
            if (idx == lastStepIndex) return;
            lastStepIndex = idx;
            if (idx % 2 == 0 || s.Dead) return;        // both feet kicking up dust every two frames (doubling the shower), and the toll needs no company

            // Reaching here means phase 1 or 3, one for each footfall.
            var (tint, sprite, n, lift) = StepDust(s);
            Vec sideways = new Vec(-PlayerHeading.Y, PlayerHeading.X);   // heading rotated a quarter turn - right foot lands to one side, left to the other

            // The budget decides how many of the two puffs are drawn.
            int n2 = Budget.Shed(2);
            while (n2-- > 0)
            {
                // Phase 1 drops dust 4 to one side of the heading and phase 3 to the other, 3
                // behind the body.
                Vec footfall = s.Player + sideways * (idx == 1 ? -4 : 4) - PlayerHeading * 3;
                // A random spray of 10 to 22 outward, plus a kick of 14 back against the heading.
                Vec dir = Vec.Direction(stepFx.NextDouble() * Math.PI * 2) * (10 + stepFx.NextDouble() * 12) - PlayerHeading * 14;
                // Each puff lives 0.32 to 0.5 seconds.
                Throw(sprite, tint, footfall, dir, 0.32 + stepFx.NextDouble() * 0.18, lift, 0, n);
            }
        }

        (Color Tint, Bit Sprite, double Risen, double Lift) StepDust(Simulation s)
        {
            // The tutorial always gets plain sand, whatever boss the key names. Unknown keys fall
            // to the default brown sand.
            var (tint, sprite, n, lift) = Teaching ? (new Color(222, 204, 160), Bit.Dust, 420, 0)
                : s.PresentationKey switch
                {
                    "colossus" => (new Color(126, 118, 108), Bit.Puff, 420, 40),
                    "void"     => (new Color(176, 150, 255), Bit.Speck, -30, 0),
                    "midas"    => (new Color(240, 204, 96),  Bit.Speck, 160, 30),
                    "undead"   => (new Color(150, 140, 190), Bit.Dust, -12, 0),
                    _          => (new Color(170, 138, 100), Bit.Dust, 420, 0),
                };
            return (tint, sprite, n, lift);
        }

        static string IdleActionFor(string key, int count)
        {
            switch (key)
            {
                case "colossus": return "settle";
                case "void":     return "pulse";
                case "midas":    return "preen";
                // The duel alternates on the count: preen on even actions, settle on odd.
                case "duel":     return count % 2 == 0 ? "preen" : "settle";
                default:         return "glance";
            }
        }

        void UpdateIdleAction(Simulation s, bool calm)
        {
            IdleActionFeel feel = anim.IdleActions;
            if (!calm)
            {
                // A restless moment cuts off an action that is still playing. A finished one is
                // left alone, since IdleActionShape and IdleGlance both ignore it once its time is
                // past.
                if (idleAction != "" && Time - idleActionAt < feel.Seconds) idleAction = "";
                // Forces a fresh wait once calm returns, instead of firing an action the moment it
                // does.
                idleNext = -1;
                return;
            }
            // A wait left unscheduled (idleNext below zero) is drawn between MinGap and MaxGap,
            // keyed on how many actions have played so far.
            if (idleNext < 0) idleNext = Time + feel.MinGap + (feel.MaxGap - feel.MinGap) * Scatter.Fraction(idleActions, 5100);
            // Waits for the scheduled time and for any action still playing. && binds tighter than
            // ||, so either one holds it back.
            if (Time < idleNext || idleAction != "" && Time - idleActionAt < feel.Seconds) return;
            idleAction = IdleActionFor(s.PresentationKey, idleActions);
            idleActionAt = Time;
            // Uses a different key from the gap's, so the glance side does not follow the wait
            // length.
            glanceSide = Scatter.Fraction(idleActions, 5101) < 0.5 ? -1 : 1;
            // Counted before the next gap is drawn, so the next gap gets a fresh key.
            idleActions++;
            // Measured from the action's start and including its own length, so the gap runs from
            // its end. With Seconds 1, MinGap 4, MaxGap 8 and a fraction of 0.5, the next action
            // is due 7 seconds from now.
            idleNext = Time + feel.Seconds + feel.MinGap + (feel.MaxGap - feel.MinGap) * Scatter.Fraction(idleActions, 5100);
        }

        void IdleActionPose(ActorPose p)
        {
            // Properties can't be passed by ref, so the pose goes through locals and is written
            // back.
            double sx = p.Sx, sy = p.Sy, lift = p.Lift;
            IdleActionShape(ref sx, ref sy, ref lift);
            p.Sx = sx; p.Sy = sy; p.Lift = lift;
        }

        void IdleActionShape(ref double sx, ref double sy, ref double lift)
        {
            double a = (Time - idleActionAt) / anim.IdleActions.Seconds;
            // Outside its own run the action leaves the pose untouched, so a stale idleAction has
            // no effect.
            if (idleAction == "" || a < 0 || a >= 1) return;
            // A half-sine bump that is zero at both ends and full at the midpoint, so each shape
            // starts and ends at rest.
            double hap = Math.Sin(a * Math.PI);
            switch (idleAction)
            {
                case "settle":
                    sy += 0.035 * hap; sx -= 0.01 * hap;
                    // The dip of 3 only starts at 55 percent and is fully recovered by the end.
                    lift -= 3 * Measures.Smoothstep(0.55, 0.75, a) * (1 - Measures.Smoothstep(0.85, 1, a));
                    break;
                case "pulse":
                    // One full cycle over the action: the first half stretches tall, the second
                    // half widens.
                    double spin = Math.Sin(a * Math.PI * 2);
                    // These scales multiply rather than add, so callers must pass factors around
                    // 1, as FigureMoves does.
                    sx *= 1 - 0.05 * hap * hap + 0.03 * Math.Max(0, -spin);
                    sy *= 1 + 0.04 * Math.Max(0, spin);
                    break;
                case "preen":
                    sy += 0.045 * hap; sx -= 0.015 * hap;
                    lift += 2 * hap;
                    break;
                case "glance":
                    sy += 0.01 * hap;
                    break;
            }
        }

        (double Sx, double Sy, double Push) FigureReaction(Simulation s)
        {
            if (!anim.On("captain_reactions")) return (0, 0, 0);
            var (sx, sy, push) = ReactionPose(s);
            // Only the push's size leaves here, and FigureMoves works out the direction again for
            // each figure.
            return (sx, sy, push.Length);
        }

        FigureMotion FigureMoves((double Sx, double Sy, double Push) react, Vec at, Simulation s, bool own)
        {
            if (!anim.On("captain_reactions")) return Still;
            // Reactions are offsets around 1. The idle shape's lift slot receives yaw here.
            double sx = 1 + react.Sx, sy = 1 + react.Sy, yaw = 0;
            if (own && anim.On("idle_actions")) IdleActionShape(ref sx, ref sy, ref yaw);
            Vec d = at - s.Player;
            // Push points from the player through the figure. A figure within one unit of the
            // player is pushed straight up instead, and ReducedFlash trims the push to 0.45.
            return new FigureMotion(new Vector2((float)sx, (float)sy), yaw, (d.LengthSquared > 1 ? d.Normalized : new Vec(0, -1)) * react.Push * ShakeScale);
        }

        Vec IdleGlance(Simulation s, Vec target)
        {
            if (!anim.On("idle_actions")) return target;
            // The glance turns the look only for the first 80 percent (HeldHigh) of the action,
            // and never during a windup or the countdown.
            if (idleAction != "glance" || Time - idleActionAt >= anim.IdleActions.Seconds * HeldHigh
                || Windup(s) > 0 || s.Countdown > 0) return target;
            // Turns by BurstEnds radians, toward the side picked when the glance began.
            return target.Rotate(glanceSide * BurstEnds);
        }

        void React(Simulation s, string kind, bool art)
        {
            // Finale and cinema count as active from zero up. Both rest at -1.
            if (!anim.On(art ? "sigil_reactions" : "boss_reactions") || finale >= 0 || cinema >= 0) return;
            bossReact = kind; bossReactAt = Time; reactToArt = art;
            Vec away = s.BossPresentationPosition - s.Player;
            // A boss standing on the player falls back to being pushed straight up.
            reactAway = away.LengthSquared > 1 ? away.Normalized : new Vec(0, -1);
            // Notice turns the boss's look toward the player, the opposite way from the push.
            if (kind == "notice" && away.LengthSquared > 1) bossLook = away.Normalized * -1;
        }

        /// <summary>
        /// Shares nearMissReactAt with NearMiss, so a ward strike and a huff cannot both land
        /// within one Cooldown.
        /// </summary>
        void ReactWardStruck(WardStrike e) { if (tracked != null && Time - nearMissReactAt > anim.Reactions.Cooldown) { nearMissReactAt = Time; React(tracked, "flinch", false); } }
        /// <summary>
        /// Has no cooldown, so a stagger always replaces whatever reaction is playing.
        /// </summary>
        void ReactWardShattered(WardBreak e) { if (tracked != null) React(tracked, "stagger", false); }
        /// <summary>
        /// Hush startles and crescendo strains; every other art only draws notice.
        /// </summary>
        void ReactArt(ArtUse use) { if (tracked != null) React(tracked, use.Art == "hush" ? "startle" : use.Art == "crescendo" ? "strain" : "notice", true); }

        void NearMiss()
        {
            // Huffing at near misses only starts once the ward is broken.
            if (tracked != null && tracked.WardBroken && Time - nearMissReactAt > anim.Reactions.Cooldown) { nearMissReactAt = Time; React(tracked, "huff", false); }
        }

        (double Sx, double Sy, Vec Push) ReactionPose(Simulation s)
        {
            if (bossReact == "" || !anim.On(reactToArt ? "sigil_reactions" : "boss_reactions")) return (0, 0, new Vec());
            ReactionFeel feel = anim.Reactions;
            double age = Time - bossReactAt;
            switch (bossReact)
            {
                case "taunt":
                    if (age > 0.65) break;         // break inside the outer switch falls out to ReactionPose's own reset - see that comment
                    // Rises over 0.12 seconds and starts fading at 0.25 over 0.4, so it reaches
                    // zero exactly at the 0.65 cutoff above.
                    double g = Measures.Smoothstep(age / 0.12) * (1 - Measures.Smoothstep((age - 0.25) / 0.4));
                    return (-feel.Taunt * 0.4 * g, feel.Taunt * g, new Vec());
                case "flinch":
                    if (age > 0.35) break;
                    // Quadratic ease-out from full strength to nothing. At the halfway point,
                    // 0.175 seconds, it is at a quarter.
                    double lift = (1 - age / 0.35) * (1 - age / 0.35);
                    return ((0 - feel.Flinch) * lift, feel.Flinch * 0.5 * lift, reactAway * feel.Push * lift);
                case "huff":
                    if (age > 0.4) break;
                    double h = Math.Sin(age / 0.4 * Math.PI);
                    return (0.03 * h, (0 - 0.04) * h, new Vec());
                case "stagger":
                    if (age > 0.6) break;
                    double sg = (1 - age / 0.6) * (1 - age / 0.6);
                    return (0.09 * sg, 0 - 0.06 * sg, reactAway * feel.Stagger * sg);
                case "startle":
                    // Startle borrows TentacleRise as its length and FinaleLead as its push
                    // multiplier, so changing either constant changes this reaction too.
                    if (age > TentacleRise) break;
                    double st = (1 - age / TentacleRise) * (1 - age / TentacleRise);
                    return ((0 - 0.05) * st, 0.05 * st, reactAway * feel.Push * FinaleLead * st);
                case "notice":
                    if (age > 0.5) break;
                    double n = Math.Sin(age / 0.5 * Math.PI);
                    return (0 - 0.01 * n, 0.03 * n, new Vec());
                case "strain":
                    if (age > 0.3) break;
                    // Builds over its first 0.2 seconds and then holds. It shakes at two different
                    // rates, one in the squash and one in the sideways push.
                    double pile = Math.Min(1, age / 0.2);
                    return (0.012 * Math.Sin(Time * 37) * pile, 0 - 0.02 * pile,
                        new Vec(Math.Sin(Time * 53) * 1.2 * pile, 0));
            }
            // Unlisted kinds also land here, so an unknown reaction clears itself on the next
            // call.
            bossReact = "";   // out of the switch - reached both by falling past the case (age past the cue) and by break
            return (0, 0, new Vec());
        }

        /// <summary>
        /// Reads nothing but the time passed in, so every caller asking about the same moment gets
        /// the same answer.
        /// </summary>
        static bool BlinkAt(double time)
        {
            // Time is cut into 3.7-second windows, and each window's blink starts 0.6 to 3.0
            // seconds in and lasts 0.12 seconds. At time 10 the window opens at 7.4, and a
            // fraction of 0.5 puts the blink at 9.2.
            int interval = (int)Math.Floor(time / 3.7); double t = time - (interval * 3.7 + 0.6 + Scatter.Fraction(interval, 8100) * 2.4);
            // About three windows in ten add a second blink 0.26 to 0.37 seconds after the first
            // starts. The latest it can end is 3.37 seconds in, so it never spills into the next
            // window.
            return (t >= 0 && t < 0.12) || (Scatter.Fraction(interval, 8101) < 0.3 && t >= 0.26 && t < 0.37);
        }

        string BlinkPrefix(string prefix, string facing)
        {
            // Never blink from above
            if (facing == "up") return prefix;
            // Only walk clips have a blink variant, so "boss/walk" would try "boss/blink".
            if (!prefix.EndsWith("/walk")) return prefix;
            string blink = prefix.Substring(0, prefix.Length - "/walk".Length) + "/blink";
            // Falls back to the walk clip unless frame 0 of the blink exists for this facing, so
            // missing art never blanks the figure.
            return canvas.Has(canvas.Join(canvas.Join(blink, "0"), facing)) ? blink : prefix;
        }

        double PeakHop()
        {
            // A small rise - enough to read as the power pressing up through the feet.
            if (!anim.On("beats")) return 0;
            // The hop lasts 0.34 seconds from the peak and is zero before it starts.
            double age = (Time - auraPeakAt) / 0.34; if (!(age >= 0 && age < 1)) return 0;
            // Five pixels of sine, scaled down to 60 percent by the end. At the midpoint the hop
            // is 4.
            return Math.Sin(age * Math.PI) * (1 - 0.4 * age) * 5;
        }

        void AudioSync(Simulation s)
        {
            // Outside the colossus fight, during finale or cinema, or while fists_on_slam is on,
            // any pound still pending is dropped rather than left to fire later.
            if (s.PresentationKey != "colossus" || finale >= 0 || cinema >= 0 || anim.On("fists_on_slam")) { poundAt = -10; return; }
            int armed = s.Hazards.Count(fault => fault.Fired && fault.Kind == "fault");
            // Only a rise in the count of fired faults is a new eruption. The count is stored
            // again even when it falls.
            if (armed > faultsFired)
            {
                // An eruption within half a second of the previous one schedules nothing. Because
                // every rise moves the mark, a steady stream stays quiet. The pound lands 0.2
                // seconds later on the effects clock, not the simulation clock.
                if (s.Elapsed - lastFaultEruption > 0.5) poundAt = fxTime + 0.2;
                lastFaultEruption = s.Elapsed;
            }
            faultsFired = armed;
            // -10 is the idle mark, so only a scheduled pound passes the first test.
            if (poundAt > 0 && fxTime >= poundAt)
            {
                poundAt = -10;                  // once
                wardenSlamAt = fxTime;
                var slamAt = s.BossPresentationPosition;
                // A boss on top of the player rings straight down the screen.
                Vec artTo = s.Player - slamAt; var face = artTo.LengthSquared > 1 ? artTo.Normalized : new Vec(0, 1);
                RingOut(slamAt + face * 26, 70, 0.3, Color.White, 2, 0);   // forward of the head
            }
        }

        int DuelStrikeFrame(double age, string strike)
        {
            // With audio_sync on, an attack switches frames at 0.11 and 0.26 seconds; otherwise it
            // switches every 0.15 and holds frame 2 at the end. At 0.28 seconds the synced attack
            // shows frame 2 and the plain one shows frame 1.
            return anim.On("audio_sync") && strike == "attack"
                ? age < 0.11 ? 0 : age < 0.26 ? 1 : 2
                : Math.Clamp((int)(age / 0.15), 0, 2);
        }

        void WrenWatch(Simulation s, TutorialCoach k)
        {
            // A learner standing still away from the next objective - point at it, after her usual wait.
            if (k.Goal is Vec goal && !Moving && !wrenStepping && k.Quiet && Time - stillSince > 3.5
                && s.Player.Distance(goal) > k.GoalRadius + 60 && Time - wrenPointAt > 7) { wrenPointAt = Time; wrenPointTo = goal; }
        }

        (string Clip, int Frame) WrenReact((string Clip, int Frame) scripted)
        {
            if (!anim.On("wren_reactions") || scripted.Clip != "idle") return scripted;            // only her idle
            // An unset -10 mark gives an age far past either clip, and a mark in the future gives
            // a negative age; both fall through.
            double cheer = Time - wrenCheerAt, point = Time - wrenPointAt;
            // Cheer beats point when both are live. It runs at five frames a second, wrapped over
            // the clip's frames, and the Max keeps a clip with no frames from dividing by zero.
            if (cheer >= 0 && cheer < 1) return ("cheer", (int)(cheer * 5) % Math.Max(1, canvas.FrameCount(canvas.Join("wren", "cheer"))));
            // Shows frame 0 for 0.15 seconds, then holds frame 1 until 1.6.
            if (point >= 0 && point < 1.6) return ("point", point < 0.15 ? 0 : 1);
            return scripted;
        }
    }
}
