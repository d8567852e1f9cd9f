/*
 * Defines the undead encounter's timed hazards and their hit tests, registers that encounter's
 * catalog data, checks a catalog against the official encounter roster, and loads, validates and
 * turns user encounter projects into catalog entries. The hazard classes hold an age and timing
 * window. Most of them test a point or a one-frame move against a 7 px hurt radius. The wall and
 * ring hazards keep their timing in a shared SweepingFront and test a swept crossing of their
 * moving front. A user project is read from JSON, walked once by ProjectCheck, then copied with
 * the base catalog into a new Catalog, which EncounterRegistry.Validate checks before it is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Collections.Frozen;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace DralaLin.Core;


public sealed class DuelBoarder
 {public string Kind;public readonly Minion Actor;public DuelBoarder(Vec berth,string crew){Kind=crew;Actor=new(berth,1.25,9,2,null);}
  /// <summary>
  /// These properties forward to the wrapped Minion, so any read or write goes to the Actor's own
  /// state rather than a copy held here.
  /// </summary>
  public Vec Pos { get => Actor.Pos; set => Actor.Pos=value; }
  public Vec Heading { get => Actor.Heading; set => Actor.Heading=value; }
  public double Age { get => Actor.Age; set => Actor.Age=value; }
  public double Wake { get => Actor.Wake; set => Actor.Wake=value; }
  public double Lifetime { get => Actor.Lifetime; set => Actor.Lifetime=value; }
  public double ShotClock { get => Actor.ShotClock; set => Actor.ShotClock=value; }
  public double AttackAt { get => Actor.AttackAt; set => Actor.AttackAt=value; }}
  
public sealed class TideWall
 {public int Axis,Sign;
  /// <summary>
  /// The wall is a band of half-thickness HalfWidth along Axis, with an opening of half-size
  /// HalfGap centred at Gap on the other axis.
  /// </summary>
  public double Gap, HalfGap=100, HalfWidth=12;
  public readonly SweepingFront Front;
  public TideWall(int axis,int sign,double gap) { Axis=axis;Sign=sign;Gap=gap;Front=new(1.55,210);}
  public double Age { get => Front.Age; set => Front.Age=value; }
  public double Delay { get => Front.Delay; set => Front.Delay=value; }
  public double Speed { get => Front.Speed; set => Front.Speed=value; }
  public bool Hit { get => Front.Hit; set => Front.Hit=value; }
  /// <summary>
  /// The front waits at -520 until Delay, then advances at Speed. For example, 2 s past Delay at
  /// 210 gives -520+420 = -100, and Sign = -1 mirrors that to 100 so the wall sweeps in from the
  /// other side.
  /// </summary>
  public double Position => Sign*(-520+Math.Max(0,Age-Delay)*Speed);
  public bool Crosses(Vec previous,Vec current,double dt) {
   // This recovers last frame's front by stepping back one dt of travel, clamped at the -520
   // start, so a body is tested against the front's motion during the frame and not just its
   // current line.
   double old=Sign*Math.Max(-520,(Position*Sign)-Speed*dt);
   double from=previous[Axis]-old,to=current[Axis]-Position,limit=HalfWidth+7;
   if(!SweepingFront.TryCrossingPoint(previous,current,from,to,-limit,limit,out Vec point)) return false;
   // A hit needs the 7 px body to reach past the gap edge. With Gap 0 and HalfGap 100, a crossing
   // at 90 gives 97 and is safe, while one at 95 gives 102 and is hit.
   return Math.Abs(point[1-Axis]-Gap)+7 >= HalfGap;}}

public static class EncounterRegistry
{public static IReadOnlyList<EncounterRegistration> All{get;} = Array.AsReadOnly(Simulation.Roster());
 /// <summary>
 /// Ids are compared ordinally, so a lookup is case-sensitive and culture-independent.
 /// </summary>
 static readonly FrozenDictionary<string,EncounterRegistration> Lookup=All.ToFrozenDictionary(entry=>entry.Id,StringComparer.Ordinal);

 /// <summary>
 /// Find returns null for an unknown id; Get below turns that into an InvalidDataException.
 /// </summary>
 public static EncounterRegistration Find(string id)=>Lookup.TryGetValue(id,out var entry)?entry:null;
 public static EncounterRegistration Get(string id)=>Find(id)??throw new InvalidDataException("No boss script is registered for '"+id+"'.");
 /// <summary>
 /// Each registered setting adds its data first, so validation sees the finished catalog.
 /// </summary>
 internal static void CompleteCatalog(Catalog catalog)
 {foreach(var entry in All) entry.Setting.AddsToCatalog(catalog);
  Validate(catalog);}
 public static void Validate(Catalog catalog)
 {foreach(var entry in All) if(!catalog.Encounters.ContainsKey(entry.Id))
   throw new InvalidDataException($"Missing official encounter '{entry.Id}' in {entry.DefinitionSource}.");
  // A custom entry must use a key no official entry has, must match the key its project derives,
  // and must have an encounter definition. Its Theme must name a registered id, or Get throws.
  foreach(var creation in catalog.Creations)
   {string key=creation.Key;
    if(Lookup.ContainsKey(key)||key!=creation.Value.CatalogKey||!catalog.Encounters.ContainsKey(key))
      throw new InvalidDataException("Custom encounter '"+key+"' must have its own definition and cannot replace an official encounter.");
    Get(creation.Value.Theme);}
  foreach(var definition in catalog.Encounters)
   {if(!catalog.Creations.ContainsKey(definition.Key))Get(definition.Key);
    Encounter encounter=definition.Value;
    if(encounter.Key!=definition.Key)
     throw new InvalidDataException($"Encounter '{definition.Key}' has a mismatched definition key '{encounter.Key}'.");
    // The is-pattern rejects a null and an empty phase array in one test.
    if(encounter.Phases is not {Length:>0})throw new InvalidDataException("Encounter '"+definition.Key+"' needs phases with finite positive durations.");
    foreach(var phase in encounter.Phases)
     if(phase==null||!double.IsFinite(phase.Duration)||phase.Duration<=0)
      throw new InvalidDataException("Encounter '"+definition.Key+"' has invalid phase durations.");
     else if(string.IsNullOrWhiteSpace(phase.Name))
      throw new InvalidDataException("Encounter '"+definition.Key+"' has an unnamed phase.");}}}

public sealed class GoldTile
 {public Vec Pos;public double Age,Delay,Duration,HalfSize=40;public GoldTile(Vec pos,double delay=1.4,double duration=4){Pos=pos;Delay=delay;Duration=duration;}
  public bool Active => Delay<=Age&&Age<Delay+Duration;
  /// <summary>
  /// This measures from the point to the nearest part of the square. The hit needs that distance
  /// squared at or under 49, so the 7 px body touches. An offset of (45,0) gives 5² = 25 and
  /// touches. An offset of (45,45) gives 50 and does not.
  /// </summary>
  public bool Touches(Vec p) { double dx=Math.Max(0,Math.Abs(p.X-Pos.X)-HalfSize),dy=Math.Max(0,Math.Abs(p.Y-Pos.Y)-HalfSize);return dx*dx+dy*dy<=49;}}

/// <summary>
/// HalfGap is π/5, so the safe wedge spans 36 degrees either side of Angle.
/// </summary>
public sealed class RoyalDecree
 {public Vec Pos;public double Angle,HalfGap=.6283185307179586,HalfWidth=12;
  public readonly SweepingFront Front;
  public RoyalDecree(Vec pos,double angle){Pos=pos;Angle=angle;Front=new(1.8,220);}
  public double Age { get => Front.Age; set => Front.Age=value; }
  public double Delay { get => Front.Delay; set => Front.Delay=value; }
  public double Speed { get => Front.Speed; set => Front.Speed=value; }
  public bool Hit { get => Front.Hit; set => Front.Hit=value; }
  /// <summary>
  /// The ring starts at radius 65 and grows at Speed once Delay has passed.
  /// </summary>
  public double Radius => 65+Math.Max(0,Age-Delay)*Speed;
  /// <summary>
  /// The angle to the point is wrapped so that a is its distance in radians from the gap's centre
  /// line. The asin term adds the angular half-width of the 7 px body at that range. At 70 px this
  /// is asin(0.1) ≈ 0.1, and within 7 px it becomes π/2, which can never fit the gap.
  /// </summary>
  public bool Safe(Vec point) { Vec d=point-Pos;double raw=Measures.AngleOf(d)-Angle;double diff=Measures.Mod(raw+Math.PI,Math.PI*2),a=Math.Abs(diff-Math.PI);return a+Math.Asin(Math.Min(1,7/Math.Max(1,d.Length)))<HalfGap;}
  /// <summary>
  /// The guide shows before the ring moves, and keeps showing until the ring is HalfWidth+7 plus
  /// 0.45 s of travel past the player. At Speed 220 that is 19+99 = 118 px.
  /// </summary>
  public bool GuideVisible(Vec player) => Age<Delay||Radius<=player.Distance(Pos)+HalfWidth+7+Speed*.45;
  /// <summary>Did the ring's leading edge cross this body outside the gap?</summary>
  public bool Crosses(Vec previous,Vec current,double dt)
   {double old=Math.Max(65,Radius-Speed*dt),from=previous.Distance(Pos)-old,to=current.Distance(Pos)-Radius,limit=HalfWidth+7;
    // As with TideWall, the previous edge is one dt of travel back, clamped at the 65 start
    // radius. A crossing only hits when its point lies outside the safe wedge.
    return SweepingFront.TryCrossingPoint(previous,current,from,to,-limit,limit,out Vec point)&&!Safe(point);}}
  
/// <summary>Hostile ground that arms slowly, then must be walked out of.</summary>
public sealed class BlackFire
 {public const double Wake=.4,Lifetime=2.9;public readonly Vec Pos;public readonly double Radius;public double Age;
  public BlackFire(Vec pos,double radius){Pos=pos;Radius=radius;}
  /// <summary>
  /// The fire is harmless for its first 0.4 s and expires at 2.9 s.
  /// </summary>
  public bool Active => Age>=Wake&&Age<Lifetime;
  public bool Touches(Vec p) => p.Distance(Pos)<=Radius+7;}
  
public sealed class CutlassRush
 {public const double Duration=.55,HalfWidth=27;public readonly Vec From,To;public readonly double Delay;public readonly bool Echo;
  public double Age;public bool Hit,NearMiss,Grazed,EchoQueued;
  public CutlassRush(Vec from,Vec to,double delay=1.1,bool echo=false){From=from;To=to;Delay=delay;Echo=echo;}
  /// <summary>
  /// The blade travels From to To during the 0.55 s after Delay.
  /// </summary>
  public bool Active => Age>=Delay&&Age<Delay+Duration;
  /// <summary>
  /// The fraction is clamped, so the blade sits at From before the rush and at To after it.
  /// </summary>
  public Vec Position(double age)=>From.Lerp(To,Math.Clamp((age-Delay)/Duration,0,1));
  /// <summary>Signed distance from the sampled hurt body to the fast blade.</summary>
  public double Clearance(Vec oldPlayer,Vec player,double dt)
   {if(Age<Delay||Age-dt>=Delay+Duration)return double.PositiveInfinity;
    // This works in the blade's frame: it takes the player's offset from the blade at the start
    // and end of the frame and measures how close that path passes to the origin, which catches a
    // fast blade passing between samples.
    double distance=Measures.SegmentDistance(default(Vec),oldPlayer-Position(Age-dt),player-Position(Age));
    // The result is clearance beyond blade half-width 27 plus body radius 7. A closest pass of 30
    // px gives -4, which counts as a hit.
    return distance-HalfWidth-7;}
  /// <summary>Did this sampled blade transition touch a 7px hurt radius?</summary>
  public bool Crosses(Vec oldPlayer,Vec player,double dt)=>Clearance(oldPlayer,player,dt)<=0;}

public static class UndeadEntry
 {public static void AddTo(Catalog into)
   {var catalog=into;
    var phases=new[]{
     Stage("The waking dead",24,"Ghost sailors rise in pairs. Weave through their shots and sidestep the amber rush.",
       "Summoned ghost crew, rotating soul streams and committed cutlass rushes."),
     Stage("Storm windows",28,"The ghost crew never stops shooting. Get into the safe lane and keep dodging until the storm passes.",
       "Faster six-arm soul streams, stronger crew volleys and sustained lightning."),
     Stage("The watching dead",30,"Two paintings aim together. Jack turns back for a second cutlass pass.",
       "Paired portrait volleys, opposing cannon crossfire and chained sword rushes."),
     Stage("Cursed cargo",32,"Shelter is now a pocket. Bait the powder away; its fire blocks your return.",
       "The storm closes from both axes. Exploded powder leaves burning ground."),
     Stage("Eye of the storm",38,"Find the moving storm eye. Dodge the return cutlass and keep an escape route.",
       "A tighter moving pocket, persistent fire and the captain's relentless last stand.")};
    // The five phases run 24+28+30+32+38 = 152 s in total.
    catalog.Encounters["undead"]=new("undead","Undead Captain Jack","UNDEAD JACK",new[]{"Undead","Captain Jack"},"The duel left its mark. Summon the captain and face the curse aboard his haunted ship.",phases,new int[0],"FINAL BOSS","THE BLACK TIDE / CURSED",140,36);
    // Each shot kind gets an RGB colour, damage and hit radius.
    AddShot(catalog,"ghost_pistol",new[]{156,255,222},115,6);
    AddShot(catalog,"ghost_cannon",new[]{181,208,255},150,10);
    AddShot(catalog,"soul_ember",new[]{241,177,255},135,7);
    AddShot(catalog,"ghost_wisp",new[]{132,210,242},95,5);}
  /// <summary>
  /// Each stage's last Phase argument is always 0.
  /// </summary>
  static Phase Stage(string name,double seconds,string hint,string about)=>new(name,seconds,hint,about,0);
  /// <summary>
  /// The trailing arguments are the slots CreateCatalog fills from Piercing, Status and
  /// StatusDuration; here they are false, empty and 0.
  /// </summary>
  static void AddShot(Catalog catalog,string kind,int[] colour,double damage,double radius)=>catalog.Shots[kind]=new(colour,damage,radius,false,"",0);}

public sealed class GhostSailor
 {public const double Wake=1.4,Lifetime=10.5;public readonly int Berth;public readonly Minion Actor;
  /// <summary>
  /// The Minion is built from the class's Wake and Lifetime constants.
  /// </summary>
  public GhostSailor(Vec pos,int berth)
   {Berth=berth;Actor=new(pos,Wake,Lifetime,2.1,.8);}
  public Vec Pos { get => Actor.Pos; set => Actor.Pos=value; }
  public Vec Heading { get => Actor.Heading; set => Actor.Heading=value; }
  public double Age { get => Actor.Age; set => Actor.Age=value; }
  public double ShotClock { get => Actor.ShotClock; set => Actor.ShotClock=value; }
  public double AttackAt { get => Actor.AttackAt; set => Actor.AttackAt=value; }}
  
public sealed class ShelterLightning
 {public const int Damage=300;public const double ShelterReveal=.5;public readonly int SafeRow;public readonly double Delay,HoldDuration,HalfSafe,HalfSafeX;public readonly double? SafeX;public double Age;public bool Fired,Hit;
  public ShelterLightning(int safeRow,double delay=3,double halfSafe=135,double? safeX=null,double halfSafeX=520,double hold=.65){SafeRow=safeRow;Delay=delay;HalfSafe=halfSafe;SafeX=safeX;HalfSafeX=halfSafeX;HoldDuration=hold;}
  /// <summary>
  /// Rows 0, 1 and 2 map to y = -350, 0 and 350.
  /// </summary>
  public static double RowY(int row)=>(row-1)*350;
  public double SafeY=>RowY(SafeRow);
  public Vec ShelterCenter=>new(SafeX??0,SafeY);
  /// <summary>
  /// The safe band is clamped to the ±520 arena. With row 0 and HalfSafe 135 it runs from -485 to
  /// -215.
  /// </summary>
  public double SafeMin=>Math.Max(-520,SafeY-HalfSafe);
  public double SafeMax=>Math.Min(520,SafeY+HalfSafe);
  /// <summary>
  /// With no SafeX the band spans the full width, and Dangerous skips the X test.
  /// </summary>
  public double SafeLeft=>SafeX is double x?Math.Max(-520,x-HalfSafeX):-520;
  public double SafeRight=>SafeX is double x?Math.Min(520,x+HalfSafeX):520;
  /// <summary>
  /// By default the strike holds from 3 s to 3.65 s.
  /// </summary>
  public bool Active=>Age>=Delay&&Age<Delay+HoldDuration;
  /// <summary>
  /// A body whose 7 px edge touches a band edge is already in danger. In the row 0 example, y =
  /// -220 reaches -213, which is past -215.
  /// </summary>
  public bool Dangerous(Vec p)=>p.Y-7<=SafeMin||p.Y+7>=SafeMax||(SafeX is not null&&(p.X-7<=SafeLeft||p.X+7>=SafeRight));}
  
/// <summary>
/// A user's encounter, deliberately not a scripting language. JSON tells the
/// simulation which boss, sequence and generic attack motifs to assemble.
/// </summary>
public sealed class CreationProject
 {public static readonly JsonSerializerOptions Json=new() {IncludeFields=true,WriteIndented=true,PropertyNamingPolicy=JsonNamingPolicy.CamelCase,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
  public int Version=1;
  public string Id="my-encounter";
  public string Name="My encounter";
  public string Description="A custom survival encounter";
  public string Theme="colossus";
  public int Seed=27;
  public double ContactDamage=75,ContactRadius=26;
  public List<CreationPhase> Phases=[new()];
  /// <summary>
  /// Keys are namespaced under "custom/" so they cannot share a key with an official id unless that
  /// id also begins with "custom/". Shot keys then add the attack id, as in
  /// "custom/my-encounter/attack-1".
  /// </summary>
  [JsonIgnore] public string CatalogKey=>"custom/"+Id;
  public string ShotKey(string attackId)=>CatalogKey+"/"+attackId;
  /// <summary>A fingerprint of the serialized project.</summary>
  [JsonIgnore] public string ContentHash=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(this,Json))).ToLowerInvariant();
  /// <summary>
  /// The options include fields, use camelCase names and reject unknown JSON members, so an extra
  /// member fails deserialization. A JSON null becomes an InvalidDataException, and the project is
  /// validated before it is returned.
  /// </summary>
  public static CreationProject Load(string path,CreationRegistry registry)
   {var project=JsonSerializer.Deserialize<CreationProject>(File.ReadAllText(path),Json)??throw new InvalidDataException("Empty encounter project.");project.Validate(registry);return project;}
  /// <summary>
  /// A fresh ProjectCheck is made for each call, because its id set must start empty.
  /// </summary>
  public void Validate(CreationRegistry registry) => new ProjectCheck(registry).Project(this);
  /// <summary>
  /// The new catalog's collections are built from the original's, and the project's entries are
  /// added to those rather than to the original.
  /// </summary>
  public Catalog CreateCatalog(Catalog original)
   {var catalog=new Catalog(){Encounters=new(original.Encounters),Shots=new(original.Shots),Creations=new(original.Creations)};
    // The phase hint fills both text slots of the Phase.
    Phase[] phases=Phases.Select(phase=>new Phase(phase.Name,phase.Duration,phase.Hint,phase.Hint,phase.Pull)).ToArray();
    // The contact values are cast to int, which truncates, so 75.9 becomes 75.
    catalog.Encounters[CatalogKey]=new(CatalogKey,Name,"CUSTOM",new[]{Name},Description,phases,[],"CUSTOM / UNRANKED","CREATOR ARENA",(int)ContactDamage,(int)ContactRadius);
    // Attacks are registered whether or not they are Enabled.
    foreach(var attack in Phases.SelectMany(phase=>phase.Attacks))
     catalog.Shots[ShotKey(attack.Id)]=new(Channels(attack.Appearance.Color),attack.Damage,attack.ProjectileRadius,attack.Piercing,attack.Status,attack.StatusDuration);
    // The project records itself as the creation before validation, so Validate can match its
    // CatalogKey and Theme; a mismatch throws instead of returning.
    catalog.Creations[CatalogKey]=this;EncounterRegistry.Validate(catalog);return catalog;}
  /// <summary>
  /// This skips the leading '#' and splits the rest into bytes, so "#102030" gives 16, 32 and 48.
  /// The format is checked earlier by HexColour.
  /// </summary>
  static int[] Channels(string hex){int value=Convert.ToInt32(hex.Substring(1),16);return [value>>16,(value>>8)&0xff,value&0xff];}}

/// <summary>The project validation state: the seen attack/cue ids and the loaded
/// registry, kept for one walk over the project.</summary>
internal sealed class ProjectCheck
 {readonly CreationRegistry r;readonly HashSet<string> seen=new();
  public ProjectCheck(CreationRegistry registry){r=registry;}
  /// <summary>
  /// ProjectId allows 1–64 characters starting with a lowercase letter; ItemId allows 1–80 letters,
  /// digits, underscores or hyphens.
  /// </summary>
  static readonly Regex ProjectId=new("^[a-z][a-z0-9-]{0,63}$"),ItemId=new("^[a-zA-Z0-9_-]{1,80}$"),HexColour=new("^#[0-9a-fA-F]{6}$");
  /// <summary>
  /// Checks stop at the first failure, which throws an InvalidDataException with a message for the
  /// user.
  /// </summary>
  public void Project(CreationProject p)
   {Require(p.Version==1,"Unsupported encounter version. This game supports version 1.");
    Require(p.Id!=null&&ProjectId.IsMatch(p.Id),"Project ID must use lowercase letters, digits and hyphens.");
    Require(Named(p.Name),"Encounter name must contain 1–80 characters.");
    Require(p.Description!=null&&p.Description.Length<=2000,"Description is too long.");
    Require(r.Themes.Contains(p.Theme),"Unknown theme: "+p.Theme);
    Within(p.ContactDamage,0,1000,"Contact damage");Within(p.ContactRadius,0,120,"Contact radius");
    // The Count pattern also fails for a null list, so the later null-forgiving loop is reached
    // only with 1–32 phases.
    Require(p.Phases is {Count:>=1 and <=32},"Use 1–32 phases.");
    foreach(var phase in p.Phases!)Phase(phase);
   }
  void Phase(CreationPhase phase)
   {Require(phase!=null,"Missing phase.");Require(Fresh(phase!.Id),"Phase IDs must be unique.");
    Require(Named(phase.Name),"Phase name must contain 1–80 characters.");Require(phase.Hint!=null&&phase.Hint.Length<=300,"Phase hint is too long.");
    Within(phase.Duration,1,300,"Phase duration");Within(phase.Pull,-250,250,"Gravity");
    Require(r.Movements.Contains(phase.Movement),"Unknown movement.");Within(phase.MoveRadius,0,400,"Movement radius");Within(phase.MoveSpeed,0,3,"Movement speed");
    // Attacks are checked against this phase's duration, and a null list fails the count pattern.
    Require(phase.Attacks is {Count:<=64},"At most 64 attack tracks per phase.");foreach(var attack in phase.Attacks)Attack(attack,phase.Duration);
    Require(phase.Cues is {Count:<=64},"At most 64 sound/animation tracks per phase.");foreach(var cue in phase.Cues)Cue(cue,phase);}
  void Attack(CreationAttack attack,double length)
   {Require(attack!=null,"Missing attack.");Require(Fresh(attack!.Id),"Attack IDs must be unique across the project.");Require(Named(attack.Name),"Attack name must contain 1–80 characters.");
    Require(r.Mechanics.ContainsKey(attack.Mechanic),"Unknown mechanic: "+attack.Mechanic);
    // End must fall between Start and the phase length, so a track cannot outlive its phase.
    Within(attack.Start,0,length,"Attack start");Within(attack.End,attack.Start,length,"Attack end");Within(attack.Interval,.1,60,"Repeat interval");
    Require(attack.Origin is "boss"or"player"or"fixed"or"random"or"orbit","Unknown attack origin.");Within(attack.X,-500,500,"Origin X");Within(attack.Y,-500,500,"Origin Y");Within(attack.OrbitRadius,0,480,"Origin orbit radius");
    // Each parameter must be one the mechanic declares, lie within that field's range, and be
    // whole when the field is an integer. A value of 2.5 for an integer field fails.
    Require(attack.Parameters!=null,"Missing parameters.");var mechanic=r.Mechanics[attack.Mechanic];foreach(var(key,value)in attack.Parameters!)
     {Require(mechanic.Parameters.TryGetValue(key,out var field),"Unsupported parameter: "+key);Within(value,field.Min,field.Max,attack.Name+" / "+field.Label);Require(!field.Integer||value==Math.Truncate(value),field.Label+" must be a whole number.");}
    Require(attack.Appearance!=null,"Missing appearance.");var look=attack.Appearance;Require(r.Shapes.Contains(look!.Shape),"Unknown projectile silhouette.");Require(look.Color!=null&&HexColour.IsMatch(look.Color),"Use a six-digit hex color.");Within(look.Glow,0,1,"Glow");Within(look.Trail,0,5,"Trail");Within(look.Scale,.3,3,"Visual scale");
    Require(attack.Status is ""or"slow"or"curse"or"gilded","Unknown status.");Within(attack.StatusDuration,0,10,"Status duration");Within(attack.Damage,0,1000,"Damage");Within(attack.ProjectileRadius,2,40,"Projectile hit radius");
    // An empty sound means none; any other value must be a registered sound.
    foreach(var sound in new[]{attack.WarningSound,attack.ReleaseSound,attack.StopSound})Require(sound!=null&&(sound==""||r.Sounds.Contains(sound)),"Unknown sound event: "+sound);
    Within(attack.SoundGain,0,1,"Sound gain");}
  void Cue(CreationSequenceCue cue,CreationPhase phase)
   {Require(cue!=null,"Missing sequence cue.");Require(Fresh(cue!.Id),"Cue IDs must be unique across the project.");Require(Named(cue.Name),"Cue name must contain 1–80 characters.");
    Require(cue.Kind is "sound"or"animation","Unknown sequence cue kind.");Within(cue.Start,0,phase.Duration,"Cue start / delay");Within(cue.End,cue.Start,phase.Duration,"Cue last trigger");Within(cue.Interval,.1,60,"Cue repeat interval");
    // An empty AnchorAttack leaves the cue unanchored; otherwise the anchor must be an attack in
    // the same phase.
    Require(cue.AnchorAttack!=null,"Missing cue anchor.");Require(cue.AnchorEvent is "trigger"or"release"or"end","Unknown cue anchor event.");
    if(cue.AnchorAttack!="")
     {var anchor=phase.Attacks.Find(attack=>attack.Id==cue.AnchorAttack);Require(anchor!=null,"Cue anchor must reference an attack in this phase.");
      // Anchoring to "end" is refused for attacks whose mechanic belongs to the Projectiles
      // family.
      Require(cue.AnchorEvent!="end"||r.Mechanics[anchor!.Mechanic].Family!="Projectiles","Projectile tracks have no single natural end; use trigger or release.");}
    Require(cue.Origin is "boss"or"player"or"fixed"or"event","Unknown cue origin.");Within(cue.X,-500,500,"Cue X");Within(cue.Y,-500,500,"Cue Y");
    Require(cue.Sound!=null&&(cue.Sound==""||r.Sounds.Contains(cue.Sound)),"Unknown sequence sound: "+cue.Sound);
    Require(cue.Kind!="sound"||cue.Sound!="","Choose a sound for the sound track.");Within(cue.Gain,0,1,"Cue volume");
    Require(cue.Animation is "ring"or"pulse"or"burst","An animation is a ring, a pulse or a burst.");Within(cue.Duration,.05,20,"Animation duration");
    Within(cue.FromRadius,0,500,"Animation start size");Within(cue.Radius,1,500,"Animation end size");Within(cue.Rotation,-360,360,"Animation rotation");Within(cue.Spin,-720,720,"Animation spin");Within(cue.Opacity,0,1,"Animation opacity");Require(cue.Color!=null&&HexColour.IsMatch(cue.Color),"Give the animation a six-digit hex color.");}
  static void Require(bool holds,string message){if(!holds)throw new InvalidDataException(message);}
  /// <summary>
  /// NaN and infinities fail even when the bounds would otherwise admit them.
  /// </summary>
  static void Within(double value,double low,double high,string what)=>Require(double.IsFinite(value)&&value>=low&&value<=high,$"{what}: expected {low}–{high}.");
  /// <summary>
  /// An id is added to the seen set before the pattern test, and a repeated id fails because Add
  /// returns false.
  /// </summary>
  bool Fresh(string id)=>id!=null&&seen.Add(id)&&ItemId.IsMatch(id);
  static bool Named(string name)=>!string.IsNullOrWhiteSpace(name)&&name.Length<=80;
 }
 
public sealed class CreationPhase
 {public string Id="phase-1";public string Name="Opening";public string Hint="Read the warning, then move.";
  /// <summary>
  /// A new phase lasts 24 s with no pull and a stationary movement.
  /// </summary>
  public double Duration=24,Pull;public string Movement="stationary";public double MoveRadius=150,MoveSpeed=.4;
  public List<CreationAttack> Attacks=[];public List<CreationSequenceCue> Cues=[];}

public sealed class CreationAttack
 {public string Id="attack-1";public string Name="Aimed fan";public string Mechanic="fan";public bool Enabled=true;
  /// <summary>
  /// By default an attack repeats every 3 s from 1 s until 24 s, which fits the default phase.
  /// </summary>
  public double Start=1,End=24,Interval=3;public string Origin="boss";public double X,Y,OrbitRadius=240;
  public Dictionary<string,double> Parameters=new();
  public double Damage=90,ProjectileRadius=7;public bool Once,Piercing;public string Status="";public double StatusDuration=2;
  public CreationAppearance Appearance=new();
  public string WarningSound="",ReleaseSound="shot-stone",StopSound="";public double SoundGain=.4;}

public sealed class CreationSequenceCue
 {public string Id="cue-1";public string Name="Sound cue";public string Kind="sound";public bool Enabled=true;
  public double Start,End=24,Interval=3;public bool Once=true;
  /// <summary>
  /// The defaults fire a cue on release of no particular attack, from the event's origin.
  /// </summary>
  public string AnchorAttack="",AnchorEvent="release";
  public string Origin="event";public double X,Y;
  public string Sound="";public double Gain=.4;
  public string Animation="ring";public double Duration=.6,FromRadius=12,Radius=100,Rotation,Spin,Opacity=.6;
  public string Color="#91d9ed";}
  
/// <summary>Authored projectile look of an attack.</summary>
public sealed class CreationAppearance
 {public string Shape="pearl";public string Color="#f2aa62";public double Glow=.3;public int Trail=1;public double Scale=1;}
