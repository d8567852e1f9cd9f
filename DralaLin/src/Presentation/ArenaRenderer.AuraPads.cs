/*
 * Supplies two boss presentations and a set of small pad painters for the arena renderer.
 * UndeadShow and VoidShow hold no state and implement the renderer's effect, arena, body and death
 * hooks by forwarding each one to a drawing method on the ArenaRenderer passed in. Each pad class
 * pairs its own effect values with a shared Pad holding feet position, depth scale z, renderer,
 * clock and intensity h. The caller must fill both, including the pad reference, before calling
 * Draw, or FloodPad's Glow and Ring, or WavePad's Crash. Sizes scale with z, most line widths are
 * clamped to at least 1, and most flash terms are multiplied by the renderer's FlashCap.
 */
using System;
using System.Collections.Generic;
using DralaLin.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace DralaLin.Presentation;
public sealed partial class ArenaRenderer {
sealed class UndeadShow: ArenaRenderer.IEffects, ArenaRenderer.IArena, ArenaRenderer.IBody, ArenaRenderer.IDeath { public Color Accent => ArenaRenderer.SoulFlame;
public (Color, Color) Pieces(ArenaRenderer view,Simulation fight) => (ArenaRenderer.SoulFlame, new(236,228,208));
public ArenaRenderer.Bit StaggerBit => ArenaRenderer.Bit.Flame;
public void Scenery(ArenaRenderer view,Simulation fight) { view.DrawHauntedShip(fight);view.DrawStormRags(fight); }
public void Floor(ArenaRenderer view,Simulation fight) => view.DrawShipThreats(fight);
public bool LiveFloor => true;
/// <summary>
/// Guide markers are skipped entirely while the menu is showing.
/// </summary>
public void Guides(ArenaRenderer view,Simulation fight,bool menu) { if(!menu)view.DrawUndeadGuides(fight); }
/// <summary>
/// A ring at the hit point, plus one flame per Compass direction, starting 20 units out and moving
/// outward at 10 along the same direction.
/// </summary>
public void Attacked(ArenaRenderer view,Simulation fight,string kind,Vec at) { view.RingOut(at,50,0.35,ArenaRenderer.SoulFlame); foreach(Vec s in ArenaRenderer.Compass(4,ArenaRenderer.FloatBreath))view.Throw(ArenaRenderer.Bit.Flame,ArenaRenderer.SoulFlame,at+s*20,s*10,0.5,0,10,-60); }
public bool OwnFigures => true;
public void Figures(ArenaRenderer view,Simulation fight,bool menu,bool playing) => view.DrawCaptainAndCrew(fight,menu);
/// <summary>
/// UnravelSteps runs on every call. Rising soul flames are spawned only before UnravelGone, and the
/// odds handed to Chance grow with clock.Step, so longer steps give more chances.
/// </summary>
public void Dying(ArenaRenderer view,Simulation fight,ArenaRenderer.DeathClock clock) { view.UnravelSteps(fight,clock);if(clock.Now<ArenaRenderer.UnravelGone && view.Chance(clock.Step*30)) view.SoulFlameRises(fight); }
public void Sky(ArenaRenderer view,Simulation fight) => view.DrawStormRack(fight); }
sealed class VoidShow: ArenaRenderer.IEffects, ArenaRenderer.IArena, ArenaRenderer.IBody, ArenaRenderer.IDeath { public Color Accent => ArenaRenderer.EyeViolet;
public (Color, Color) Pieces(ArenaRenderer view,Simulation fight) => (new(170,140,255), new(120,236,230));
public ArenaRenderer.Bit StaggerBit => ArenaRenderer.Bit.Star;
public void Floor(ArenaRenderer view,Simulation fight) => view.DrawTideRings(fight);
public bool LiveFloor => true;
public void Guides(ArenaRenderer view,Simulation fight,bool menu) => view.DrawRingGaps();
public bool GapGuides => true;
public void Watch(ArenaRenderer view,Simulation fight,double dt) => view.FlowTide(fight,dt);
public void Attacked(ArenaRenderer view,Simulation fight,string kind,Vec at) => view.EyeFlares(at);
/// <summary>
/// The shadow fades out as Drifted(pose.Death) approaches 1 during the death.
/// </summary>
public void Shadow(ArenaRenderer view,ActorPose pose) => view.RoundShadow(pose.Pos,pose.Alpha*(float)(1-ArenaRenderer.Drifted(pose.Death)),1.3f);
public double DeathLength => 4.4;
/// <summary>
/// The death has no shake and no flash; only its 4.4 length and drift are customised.
/// </summary>
public double DeathShake(double death) => 0;
public double DeathFlash(ArenaRenderer view,double death) => 0;
/// <summary>
/// The death spot starts at the boss and rises by up to 208 units as Drifted(view.finale) grows.
/// The offset is rotated by the negative of view.Rotation.
/// </summary>
public Vec DeathSpot(ArenaRenderer view,Simulation fight) => fight.BossPresentationPosition+new Vec(0,-208*ArenaRenderer.Drifted(view.finale)).Rotate(-view.Rotation);
public void DeathPose(ArenaRenderer view,Simulation fight,ActorPose pose) => view.EyeFading(pose);
/// <summary>
/// A negative pose.Death means still alive, so it blinks; zero or more means it is dying and drifts
/// instead.
/// </summary>
public void Motion(ArenaRenderer view,Simulation fight,ActorPose pose) { if(pose.Death>=0)view.EyeDrifting(pose);else view.EyeBlinks(pose); }
public void Remains(ArenaRenderer view,Simulation fight,Vec at,double death) => view.EyeStar(at,death);
public void Dying(ArenaRenderer view,Simulation fight,ArenaRenderer.DeathClock clock) => view.EyeLeaves(fight,clock);
public void Sky(ArenaRenderer view,Simulation fight) => view.DrawKinBloom(fight);
}
/// <summary>
/// Shared per-pad state read by every pad painter; h is used as an intensity weight, and max
/// switches on each painter's extra effects.
/// </summary>
sealed class Pad { public Vector2 feet; public float z; public ArenaRenderer view; public float h; public Vector2 body; public double clock; public bool max;
/// <summary>
/// One of six corners spaced 60 degrees apart from a 30-degree start, using radii r and r*0.42, the
/// same vertical squash as the rings.
/// </summary>
internal Vector2 Corner(float r,int corner) => Around(feet,Math.PI/6+Math.Tau*corner/6,r,r*0.42f); }
sealed class LampPad { public float w; public Color lamp; public Color white; public double an; public float len; public float blaze; public float hot; public Pad pad;
/// <summary>
/// The beam starts 5*z out from the feet along dir and ends l units away; side is dir turned a
/// quarter turn, giving the beam's width axis.
/// </summary>
internal void Beam(double a,float l,float alpha) { Vector2 dir=Around(Vector2.Zero,a,1f,0.42f); Vector2 side=new(-dir.Y,dir.X); Vector2 from=pad.feet+dir*5f*pad.z; Vector2 to=pad.feet+dir*l;
// Three layered triangles narrow with spread 1, 0.7 and 0.4, while their opacity rises by
// CrispSquashMost per layer.
for(int g=0;g<3;g++) { float spread=1f-g*0.3f; pad.view.canvas.FillPolygon([from,to+side*w*spread,to-side*w*spread],Canvas.WithOpacity(lamp,alpha*(0.35f+CrispSquashMost*g))); }
pad.view.canvas.Line(from,to,Canvas.WithOpacity(white,alpha*0.6f),Math.Max(1f,0.8f*pad.z)); }
internal void Draw() { Beam(an,len,0.16f+0.12f*pad.h+0.3f*blaze);
// A second, shorter beam points the opposite way only while hot is positive; blaze lengthens it
// from 0.6 up to the full len.
if(hot>0f)Beam(an+Math.PI,len*(0.6f+0.4f*blaze),0.1f*hot+0.22f*blaze);
pad.view.canvas.Glow(pad.feet-new Vector2(0f,2f*pad.z),(5f+4f*pad.h+18f*blaze)*pad.z,Canvas.WithOpacity(lamp,(0.35f+0.3f*pad.h+0.5f*blaze)*pad.view.FlashCap));
pad.view.canvas.Glow(pad.body,(12f+30f*blaze)*pad.z,Canvas.WithOpacity(white,(0.08f*pad.h+0.1f*hot+0.35f*blaze)*pad.view.FlashCap));
// With blaze above zero, eight rays turning with the clock and a horizontal bar of half-width
// 30*z*blaze are drawn over the body.
if(blaze>0f) { Color ray=Canvas.WithOpacity(white,0.5f*blaze*pad.view.FlashCap); float thick=Math.Max(1f,1.2f*pad.z); float bar=30f*pad.z*blaze;
for(int i=0;i<8;i++) { Vector2 dir=Around(Vector2.Zero,Math.Tau*i/8+pad.clock*BeardDamping,1f,0.5f); pad.view.canvas.Line(pad.body+dir*8f*pad.z,pad.body+dir*(8f+26f*blaze)*pad.z,ray,thick); }
pad.view.canvas.Line(new Vector2(pad.body.X-bar,pad.body.Y),new Vector2(pad.body.X+bar,pad.body.Y),Canvas.WithOpacity(white,0.45f*blaze*pad.view.FlashCap),Math.Max(1f,1.5f*pad.z)); } } }
sealed class PulsePad { public double beat; public Color ink; public float boom; public Pad pad;
/// <summary>
/// Two rings cycle on the beat, the second lagging by 0.28. The double modulo keeps t in [0,1) for
/// negative values too: beat 0.1 gives -0.18, then 0.82. Each ring grows from 6 to 24 times z while
/// fading.
/// </summary>
internal void Draw() { for(int a=0;a<2;a++) { bool lead=a==0; double t=((beat-a*0.28)%1+1)%1; float rr=(6f+18f*(float)t)*pad.z; float alpha=(float)(1-t)*(lead?0.6f:0.35f)*(0.4f+0.6f*pad.h);
pad.view.EllipseRing(pad.feet,rr,rr*0.42f,Canvas.WithOpacity(ink,alpha),Math.Max(1f,(lead?1.3f:0.9f)*pad.z)); }
pad.view.canvas.SoftEllipse(pad.feet,14f*pad.z,5.5f*pad.z,Canvas.WithOpacity(ink,0.06f+0.08f*pad.h+(pad.max?0.06f:0f)));
if(boom>0f) { Color flash=Color.Lerp(ink,Color.White,0.4f);
// The boom rings expand as boom falls: t=1-boom, the second trailing by 0.2. Any ring with t
// outside [0,1] is skipped, so at boom 0.9 only the first shows.
for(int g=0;g<2;g++) { float t=1f-boom-g*0.2f; if(t<0f||t>1f)continue; float rr=(10f+40f*t)*pad.z; pad.view.EllipseRing(pad.feet,rr,rr*0.42f,Canvas.WithOpacity(flash,(1f-t)*(g==0?1f:0.6f)*pad.view.FlashCap),Math.Max(1f,1.8f*pad.z)); } } } }
sealed class AmberPad { public float rr; public Color amber; public float fling; public Pad pad;
internal void Draw() => pad.view.EllipseRing(pad.feet,rr,rr*0.42f,Canvas.WithOpacity(amber,CrispSquashMost+0.4f*fling*pad.view.FlashCap),Math.Max(1f,pad.z)); }
sealed class HexPad { public Vector2 centre; public float rx; public float ry; public Color cyan; public float form; public float wave; public int per; public Color white; public int cells; public float reform; public double down; public Pad pad;
internal void Draw() { pad.view.canvas.SoftEllipse(centre,rx*1.05f,ry*1.05f,Canvas.WithOpacity(cyan,0.05f*form+0.08f*wave*pad.view.FlashCap));
pad.view.EllipseRing(centre,rx,ry,Canvas.WithOpacity(cyan,(0.22f+0.3f*pad.h)*form+0.35f*wave*pad.view.FlashCap),Math.Max(1f,1.2f*pad.z));
pad.view.EllipseRing(pad.feet,rx*0.95f,rx*0.4f,Canvas.WithOpacity(cyan,(0.18f+0.28f*pad.h)*form),Math.Max(1f,pad.z));
// Cells are laid out per to a row. A cell appears only when its CosHash value is not above form,
// so raising form reveals cells in a fixed per-index order.
for(int i=0;i<cells;i++) { int row=i/per, col=i%per; if(CosHash(i,7)>form)continue;
// Each row is offset half a step and pulled inward 17 percent. With per 6, i=8 is row 1, col 2, at
// angle Tau*2.5/6 and shrink 0.83.
double angle=Math.Tau*(col+row*0.5)/per; float shrink=1f-row*0.17f; Vector2 at=Around(centre,angle,rx*shrink,ry*shrink);
// facing lights cells near a direction that turns with the clock; height maps sin(angle) to 1 at
// one side of the ellipse and 0 at the other.
float facing=(float)Math.Max(0,Math.Cos(angle-pad.clock*GapGuideLife*pad.view.Sway)); float height=(float)(1-(Math.Sin(angle)+1)/2);
// crest lights the cells whose height is within 0.25 of (1-wave)*2. At wave 0.75 the band is
// centred on height 0.5.
float crest=wave>0f?Math.Clamp(1f-Math.Abs((1f-wave)*2f-height)*4f,0f,1f):0f; float alpha=0.18f+0.35f*facing*pad.h+0.8f*crest*pad.view.FlashCap;
pad.view.Hexagon(at,2.2f*pad.z*shrink,Canvas.WithOpacity(Color.Lerp(cyan,white,crest),alpha),Math.Max(1f,0.7f*pad.z)); }
// Once fully re-formed at max, two short crackle lines are redrawn at new hashed spots eight times
// per unit of view.Time.
if(pad.max&&reform>=1f) { int tick=(int)(pad.view.Time*8);
for(int m=0;m<2;m++) { Vector2 from=Around(centre,CosHash(tick,m)*Math.Tau,rx,ry); Vector2 to=from+new Vector2((float)(CosHash(tick,m+5)-0.5)*6f*pad.z,(float)(CosHash(tick,m+9)-0.5)*6f*pad.z);
pad.view.canvas.Line(from,to,Canvas.WithOpacity(white,0.6f),Math.Max(1f,0.7f*pad.z)); } }
// While down is below 0.5, p runs from 0 to 1. The shards spread out to 1.6 times the radius, fall
// by p*p*12*z, shrink and fade.
if(down<0.5) { float p=(float)(down/0.5);
for(int n=pad.view.Pieces(16),i=0;i<n;i++) { Vector2 at=centre+Around(Vector2.Zero,Math.Tau*i/16,rx,ry)*(1f+0.6f*p)+new Vector2(0f,p*p*12f*pad.z);
pad.view.Hexagon(at,1.6f*pad.z*(1f-p*0.5f),Canvas.WithOpacity(white,0.8f*(1f-p)),Math.Max(1f,0.7f*pad.z)); } } } }
sealed class FloodPad { public float r; public float walk; public float flood; public Pad pad;
internal void Glow() => pad.view.canvas.SoftEllipse(pad.feet,r*1.3f,r*0.55f,Canvas.WithOpacity(new Color(240,190,80),(0.1f+0.14f*pad.h)*walk+0.3f*flood*pad.view.FlashCap));
/// <summary>
/// The ring starts wide and closes in as flood rises: at flood 0.5 its radius is 1.6r at half
/// opacity, and at flood 1 it is exactly r.
/// </summary>
internal void Ring() { float spread=1f-flood; pad.view.EllipseRing(pad.feet,r*(1f+1.2f*spread),r*0.42f*(1f+1.2f*spread),Canvas.WithOpacity(new Color(255,236,160),flood*pad.view.FlashCap),Math.Max(1f,2f*pad.z)); } }
sealed class WavePad { public float r; public Color foam; public float crash; public Color steel; public Color coral; public Pad pad;
internal void Crash() { int n=pad.view.Pieces(LaneStart); float spent=1f-crash;
// Sparks sit in three radial bands, c%3+1 thirds of the radius, and swirl and rise as the crash is
// spent.
for(int c=0;c<n;c++) { float d=r*(1f-crash*0.7f)*(c%3+1)/3f; Vector2 at=Around(pad.feet,c*WardenSinks+spent*7f,d,d*0.42f); at.Y-=spent*14f*pad.z*(0.5f+c%4*CrispSquashMost);
// Colours repeat foam, coral, steel, foam, steel, coral for c from 0 to 5.
pad.view.Spark(at,Math.Max(1f,1.5f*pad.z),Canvas.WithOpacity(c%3==0?foam:c%2==0?steel:coral,crash)); }
pad.view.EllipseRing(pad.feet,r*(1f+0.6f*spent),r*0.42f*(1f+0.6f*spent),Canvas.WithOpacity(foam,0.6f*crash*pad.view.FlashCap),Math.Max(1f,1.4f*pad.z));
pad.view.canvas.SoftEllipse(pad.feet,r*1.2f,r*0.5f,Canvas.WithOpacity(foam,0.35f*crash*pad.view.FlashCap)); } }
sealed class EmberPad { public int sparks; public float r; public float deep; public Color ember; public Color hot; public float blast; public Pad pad;
/// <summary>
/// Sparks are spaced evenly around the ellipse and orbit faster as h grows.
/// </summary>
internal void Draw() { for(int i=0;i<sparks;i++) { double angle=pad.clock*(GangwayPause+2f*pad.h)*pad.view.Sway+i*Math.Tau/sparks; Vector2 at=Around(pad.feet,angle,r,deep);
pad.view.canvas.Glow(at,4f*pad.z,Canvas.WithOpacity(ember,0.55f)); pad.view.Spark(at,Math.Max(1f,1.4f*pad.z),hot);
// Four trailing dots lag by FitEase per step, with opacity falling from 0.4 to 0.1.
for(int t=1;t<=4;t++)pad.view.canvas.Ellipse(Around(pad.feet,angle-t*FitEase,r,deep),0.7f*pad.z,0.7f*pad.z,Canvas.WithOpacity(ember,0.5f-0.1f*t)); }
if(blast>0f) { for(int i=0;i<8;i++) { float f=Math.Clamp(blast*1.4f-i*0.05f,0f,1f); Vector2 at=Around(pad.feet,Math.Tau*i/8,r,deep);
pad.view.canvas.Glow(at,(6f+8f*f)*pad.z,Canvas.WithOpacity(new Color(255,190,90),0.8f*f*pad.view.FlashCap)); } } } }
sealed class CandlePad { public float r; public int lit; public float crown; public Color gold; public Pad pad;
/// <summary>
/// Eight candles on a slowly turning ring; a candle is lit if its index is below lit, and all are
/// lit at max.
/// </summary>
internal void Draw() { for(int i=0;i<8;i++) { Vector2 at=pad.feet+Around(Vector2.Zero,Math.Tau*i/8+pad.clock*0.25*pad.view.Sway,1f,0.42f)*r*0.9f; bool on=i<lit||pad.max; Color hue=Hue(i/8.0);
float bob=(float)Math.Sin(pad.clock*3+i)*pad.z; float alpha=on?0.85f:0.2f;
pad.view.canvas.Ellipse(at+new Vector2(0f,bob),1.4f*pad.z,1.1f*pad.z,Canvas.WithOpacity(hue,alpha));
pad.view.canvas.Line(at+new Vector2(1.2f*pad.z,bob),at+new Vector2(1.2f*pad.z,bob-4.5f*pad.z),Canvas.WithOpacity(hue,alpha),Math.Max(1f,0.6f*pad.z));
if(on)pad.view.canvas.Glow(at,3.5f*pad.z,Canvas.WithOpacity(hue,CrispSquashMost)); }
// More motes appear as h grows. Each rise wraps from 0 to 1, staggered by 0.31, and the motes fade
// as they climb 30*z.
for(int g=0;g<pad.view.Pieces(2+(int)(4f*pad.h));g++) { double rise=(pad.clock*0.5+g*0.31)%1; Vector2 at=pad.feet+new Vector2((float)Math.Sin(g*2.3+pad.clock*WardenSinks)*14f*pad.z,-(float)rise*30f*pad.z);
pad.view.canvas.Ellipse(at,pad.z,0.8f*pad.z,Canvas.WithOpacity(Hue(g/6.0),(float)(1-rise)*0.6f*pad.h)); }
// The crown glow settles downward as crown grows toward 1 and grows brighter with it.
if(crown>0f)pad.view.canvas.Glow(pad.feet-new Vector2(0f,(46f+6f*(1f-crown))*pad.z),10f*pad.z,Canvas.WithOpacity(gold,0.35f*crown*pad.view.FlashCap)); } }
}
