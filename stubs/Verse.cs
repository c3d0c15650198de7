/*
 * Stands in for the game's Verse namespace: cells, defs, things, pawns and maps as the mod calls
 * them. Grids are arrays that keep what is set, searches scan cells, flood fills walk them; there
 * is no rendering, AI or pathfinding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.Planet;
using Verse.AI;
using Verse.AI.Group;

namespace Verse;

public struct IntVec3(int x, int y, int z)
{
    public int x = x, y = y, z = z;
    public static readonly IntVec3 Zero = new(0, 0, 0), East = new(1, 0, 0);
    public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
    public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
    /// <summary>
    /// Counts y as well, whereas the game's IntVec3.DistanceTo measures only the horizontal
    /// distance over x and z.
    /// </summary>
    public float DistanceTo(IntVec3 o) => (float)Math.Sqrt((x - o.x) * (x - o.x) + (y - o.y) * (y - o.y) + (z - o.z) * (z - o.z));
    public override string ToString() => $"({x}, {y}, {z})";
}

public struct CellRect(int minX, int minZ, int width, int height)
{
    public int minX = minX, minZ = minZ, maxX = minX + width - 1, maxZ = minZ + height - 1;

    public IEnumerable<IntVec3> Cells
    {
        get
        {
            for (var z = minZ; z <= maxZ; z++)
                for (var x = minX; x <= maxX; x++) yield return new IntVec3(x, 0, z);
        }
    }

    public static CellRect WholeMap(Map map) => new(0, 0, map.Size.x, map.Size.z);
    public override string ToString() => $"({minX},{minZ},{maxX},{maxZ})";
}

public struct Rot4(int rot)
{
    public int AsInt = rot;
    public static bool operator ==(Rot4 a, Rot4 b) => a.AsInt == b.AsInt;
    public static bool operator !=(Rot4 a, Rot4 b) => a.AsInt != b.AsInt;
    public override string ToString() => AsInt.ToString();
}

public class Def
{
    public string defName, label, description;
    public override string ToString() => defName;
}

public enum Traversability { Standable, PassThroughOnly, Impassable }

public class ThingDef : Def
{
    public Type thingClass = typeof(Thing);
    public RaceProperties race;
    public Traversability passability;
    public bool CanHaveFaction => typeof(Building).IsAssignableFrom(thingClass) || typeof(Pawn).IsAssignableFrom(thingClass);
    public static ThingDef Named(string defName) => DefDatabase<ThingDef>.GetNamed(defName);
}

public class RaceProperties { public bool humanlike; public bool Humanlike => humanlike; }

public class TerrainDef : Def
{
    public Traversability passability;
    public static TerrainDef Named(string defName) => DefDatabase<TerrainDef>.GetNamed(defName);
}

public class RoofDef : Def;
public class PawnKindDef : Def { public ThingDef race; public float combatPower; }
public class HediffDef : Def { public Type hediffClass = typeof(Hediff); }
public class EffecterDef : Def { public Effecter Spawn() => new() { def = this }; }
public class Effecter { public EffecterDef def; }
public class WeatherDef : Def;
public class LetterDef : Def;
public class MessageTypeDef : Def;
public class MapGeneratorDef : Def { public List<GenStepDef> genSteps = []; }
public class GenStepDef : Def { public float order; public GenStep genStep; }

public static class DefDatabase<T> where T : Def
{
    public static IEnumerable<T> AllDefs => DefStore.all.OfType<T>();
    public static T GetNamed(string defName, bool errorOnFail = true) => (T)DefStore.Named(typeof(T), defName, errorOnFail);
}

internal static class DefStore
{
    internal static readonly List<Def> all = [];

    internal static Def Named(Type type, string defName, bool errorOnFail = true)
    {
        var def = all.Find(d => type.IsInstanceOfType(d) && d.defName == defName);
        if (def is null && errorOnFail) Log.Error($"Could not find {type.Name} named {defName}");
        return def;
    }
}

public class Thing : IExposable
{
    public ThingDef def;
    public int stackCount = 1;
    public IntVec3 Position { get; set; }
    public Rot4 Rotation { get; set; }
    public ThingDef Stuff { get; internal set; }
    public Map Map { get; internal set; }
    public bool Spawned => Map is not null;
    public Faction Faction { get; private set; }
    public void SetFaction(Faction newFaction) => Faction = newFaction;

    public void DeSpawn()
    {
        Map.listerThings.AllThings.Remove(this);
        if (this is Pawn pawn) Map.mapPawns.AllPawns.Remove(pawn);
        Map = null;
    }

    public virtual void ExposeData() => Scribe_Defs.Look(ref def, "def");
}

public class ThingWithComps : Thing;
public class Building : ThingWithComps;
public class Gas : Thing;
public class MinifiedThing : ThingWithComps;
public class Corpse : ThingWithComps { public Pawn InnerPawn; }
public struct DamageInfo;
public class Name(string name) { public override string ToString() => name; }

public class Pawn : ThingWithComps
{
    public PawnKindDef kindDef;
    public Name Name { get; set; }
    public Pawn_DuplicateTracker duplicate;
    public Pawn_HealthTracker health = new();
    public Pawn_ApparelTracker apparel = new();
    public Pawn_EquipmentTracker equipment = new();
    public Pawn_MindState mindState = new();

    // Leaves a corpse holding this pawn where it stood.
    public void Kill(DamageInfo? dinfo)
    {
        var (map, cell) = (Map, Position);
        DeSpawn();
        GenSpawn.Spawn(new Corpse { InnerPawn = this }, cell, map);
    }

    public override void ExposeData()
    {
        base.ExposeData();
        Scribe_Defs.Look(ref kindDef, "kindDef");
        var name = Name?.ToString();
        Scribe_Values.Look(ref name, "name");
        if (Scribe.mode != LoadSaveMode.LoadingVars) return;
        Name = name is null ? null : new Name(name);
        if (def.race.Humanlike) duplicate = new Pawn_DuplicateTracker();
    }
}

public class Pawn_DuplicateTracker;

/// <summary>
/// Wear only appends and ignores both flags, whereas the game's Wear also takes off worn apparel
/// that conflicts with the new piece.
/// </summary>
public class Pawn_ApparelTracker { public List<Apparel> WornApparel = []; public void Wear(Apparel newApparel, bool dropReplacedApparel = true, bool locked = false) => WornApparel.Add(newApparel); }
public class Pawn_EquipmentTracker { public List<ThingWithComps> AllEquipmentListForReading = []; public void AddEquipment(ThingWithComps newEq) => AllEquipmentListForReading.Add(newEq); }
public class Pawn_HealthTracker { public HediffSet hediffSet = new(); public void AddHediff(Hediff hediff, BodyPartRecord part = null) => hediffSet.hediffs.Add(hediff); }

public class HediffSet
{
    public List<Hediff> hediffs = [];
    public void Clear() => hediffs.Clear();

    // True when the part or one it hangs from is missing.
    public bool HasMissingPartFor(BodyPartRecord part) =>
        part is not null && (hediffs.Any(h => h is Hediff_MissingPart && h.Part == part) || HasMissingPartFor(part.parent));
}

public class BodyPartRecord { public string customLabel; public BodyPartRecord parent; }

public class Hediff
{
    public HediffDef def;
    public float Severity = 1;
    public BodyPartRecord Part { get; set; }
    public virtual void CopyFrom(Hediff other) => Severity = other.Severity;
}

public class Hediff_MissingPart : Hediff;

public static class HediffMaker
{
    public static Hediff MakeHediff(HediffDef def, Pawn pawn, BodyPartRecord partRecord = null)
    {
        var hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
        (hediff.def, hediff.Part) = (def, partRecord);
        return hediff;
    }
}

public static class ThingMaker
{
    public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
    {
        var thing = (Thing)Activator.CreateInstance(def.thingClass);
        (thing.def, thing.Stuff) = (def, stuff);
        return thing;
    }
}

public static class PawnGenerator
{
    /// <summary>
    /// No name, body, gear or hediffs are generated here, unlike the game's generator, so Name
    /// stays null until a caller sets it.
    /// </summary>
    public static Pawn GeneratePawn(PawnKindDef kindDef, Faction faction = null)
    {
        var pawn = (Pawn)ThingMaker.MakeThing(kindDef.race);
        pawn.kindDef = kindDef;
        if (kindDef.race.race.Humanlike) pawn.duplicate = new Pawn_DuplicateTracker();
        pawn.SetFaction(faction);
        return pawn;
    }
}

public enum WipeMode { Vanish }

public static class GenSpawn
{
    /// <summary>
    /// wipeMode is ignored, so things already on the cell stay, whereas the game's spawn with
    /// Vanish removes the things the new one conflicts with.
    /// </summary>
    public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, WipeMode wipeMode = WipeMode.Vanish) =>
        Spawn(newThing, loc, map, newThing.Rotation);

    public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, Rot4 rot)
    {
        (newThing.Position, newThing.Rotation, newThing.Map) = (loc, rot, map);
        map.listerThings.AllThings.Add(newThing);
        if (newThing is Pawn pawn) map.mapPawns.AllPawns.Add(pawn);
        return newThing;
    }
}

public class Map
{
    public IntVec3 Size;
    public MapParent Parent;
    public ListerThings listerThings = new();
    public MapPawns mapPawns = new();
    public TerrainGrid terrainGrid = new();
    public RoofGrid roofGrid = new();
    public FogGrid fogGrid = new();
    public Reachability reachability;
    public GameConditionManager GameConditionManager;
    public MapEvents events = new();
    public EffecterMaintainer effecterMaintainer = new();
    public LordManager lordManager = new();
    public WeatherManager weatherManager = new();

    public Map(IntVec3 size, MapParent parent) => (Size, Parent, reachability, GameConditionManager) = (size, parent, new(this), new(this));

    public PlanetTile Tile => Parent.Tile;
    public bool IsPlayerHome => Parent?.Faction is { def.isPlayer: true };
    public IntVec3 Center => new(Size.x / 2, 0, Size.z / 2);
    public IEnumerable<IntVec3> AllCells => CellRect.WholeMap(this).Cells;
    public bool IsHashIntervalTick(int interval) => Find.TickManager.TicksGame % interval == 0;

    // Every cell reached from root through the 4 neighbours of cells that pass expandFrom.
    internal IEnumerable<IntVec3> Flood(IntVec3 root, Predicate<IntVec3> expandFrom)
    {
        var seen = new HashSet<IntVec3> { root };
        for (var open = new Queue<IntVec3>(seen); open.Count > 0;)
        {
            var c = open.Dequeue();
            yield return c;
            if (!expandFrom(c)) continue;
            foreach (var n in new[] { new IntVec3(c.x + 1, 0, c.z), new(c.x - 1, 0, c.z), new(c.x, 0, c.z + 1), new(c.x, 0, c.z - 1) })
                if (n.InBounds(this) && seen.Add(n)) open.Enqueue(n);
        }
    }
}

public class ListerThings { public List<Thing> AllThings = []; public bool AnyThingWithDef(ThingDef def) => AllThings.Any(t => t.def == def); }
public class MapPawns { public List<Pawn> AllPawns = []; public bool AnyPawnBlockingMapRemoval => AllPawns.Any(p => p.Faction is { def.isPlayer: true }); }

// What is set on each cell of a map.
public class CellGrid<T> : Dictionary<IntVec3, T>
{
    protected T At(IntVec3 c) => TryGetValue(c, out var value) ? value : default;
}

public class TerrainGrid : CellGrid<TerrainDef>
{
    public void SetTerrain(IntVec3 c, TerrainDef newTerr) => this[c] = newTerr;
    public TerrainDef TerrainAt(IntVec3 c) => At(c);
}

public class RoofGrid : CellGrid<RoofDef>
{
    public CellBoolDrawer Drawer = new();
    public bool Roofed(IntVec3 c) => At(c) is not null;
    public RoofDef RoofAt(IntVec3 c) => At(c);
    public void SetRoof(IntVec3 c, RoofDef def) => this[c] = def;
}

public class CellBoolDrawer { public void SetDirty() { } }

public class FogGrid : CellGrid<bool>
{
    public bool IsFogged(IntVec3 c) => At(c);
    public void Unfog(IntVec3 c) => this[c] = false;
    public void Refog(CellRect rect) { foreach (var c in rect.Cells) this[c] = true; }
}

public class MapEvents { public void Notify_MapFogged() { } }
public enum TraverseMode { PassAllDestroyableThingsNotWater }
public struct TraverseParms { public TraverseMode mode; public static TraverseParms For(TraverseMode mode) => new() { mode = mode }; }

public class Reachability(Map map)
{
    // Things are passed through, so only impassable terrain blocks the way.
    public bool CanReachMapEdge(IntVec3 c, TraverseParms traverseParms)
    {
        bool Passable(IntVec3 x) => x.GetTerrain(map)?.passability != Traversability.Impassable;
        return map.Flood(c, Passable).Any(x => Passable(x) && (x.x == 0 || x.z == 0 || x.x == map.Size.x - 1 || x.z == map.Size.z - 1));
    }
}

public static class FloodFillerFog
{
    // Opens every cell reachable on foot from root, and the walls that bound them.
    public static void FloodUnfog(IntVec3 root, Map map)
    {
        foreach (var c in map.Flood(root, c => c.Walkable(map))) map.fogGrid.Unfog(c);
    }
}

public class EffecterMaintainer
{
    public List<(Effecter effecter, IntVec3 pos, int ticksLeft)> maintainedEffecters = [];
    public void AddEffecterToMaintain(Effecter eff, IntVec3 pos, int ticks) => maintainedEffecters.Add((eff, pos, ticks));
    internal void Tick() => maintainedEffecters = maintainedEffecters.ConvertAll(e => (e.effecter, e.pos, e.ticksLeft - 1)).FindAll(e => e.Item3 > 0);
}

public class WeatherManager { public WeatherDef curWeather; public void TransitionTo(WeatherDef newWeather) => curWeather = newWeather; }

public static class GenGrid
{
    public static bool InBounds(this IntVec3 c, Map map) => c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z;
    public static bool Walkable(this IntVec3 c, Map map) => c.InBounds(map) && c.GetTerrain(map)?.passability != Traversability.Impassable && !Blocked(c, map, Traversability.Impassable);
    public static bool Standable(this IntVec3 c, Map map) => c.Walkable(map) && !Blocked(c, map, Traversability.PassThroughOnly);
    public static bool Roofed(this IntVec3 c, Map map) => map.roofGrid.Roofed(c);
    public static TerrainDef GetTerrain(this IntVec3 c, Map map) => map.terrainGrid.TerrainAt(c);
    static bool Blocked(IntVec3 c, Map map, Traversability p) => map.listerThings.AllThings.Any(t => t.Position == c && t.def?.passability == p);
}

public static class CellFinder
{
    public static bool TryFindRandomCellNear(IntVec3 root, Map map, int squareRadius, Predicate<IntVec3> validator, out IntVec3 result) =>
        TryFindRandomCell(map, c => Math.Abs(c.x - root.x) <= squareRadius && Math.Abs(c.z - root.z) <= squareRadius && validator(c), out result);

    /// <summary>
    /// roadChance is ignored here, whereas the game's search uses it to prefer edge cells on roads.
    /// </summary>
    public static bool TryFindRandomEdgeCellWith(Predicate<IntVec3> validator, Map map, float roadChance, out IntVec3 result) =>
        TryFindRandomCell(map, c => (c.x == 0 || c.z == 0 || c.x == map.Size.x - 1 || c.z == map.Size.z - 1) && validator(c), out result);

    public static bool TryFindRandomCell(Map map, Predicate<IntVec3> validator, out IntVec3 result)
    {
        var found = map.AllCells.OrderBy(_ => Rand.Value).Where(c => validator(c)).Take(1).ToList();
        result = found.FirstOrDefault();
        return found.Count > 0;
    }
}

public static class GenRadial
{
    public static IEnumerable<IntVec3> RadialCellsAround(IntVec3 center, float radius, bool useCenter) =>
        new CellRect(center.x - (int)radius, center.z - (int)radius, 2 * (int)radius + 1, 2 * (int)radius + 1).Cells
            .Where(c => c.DistanceTo(center) <= radius && (useCenter || c != center));
}

public struct GenStepParams;

public abstract class GenStep
{
    public abstract int SeedPart { get; }
    public abstract void Generate(Map map, GenStepParams parms);
}

public static class MapGenerator
{
    public static List<IntVec3> rootsToUnfog = [];

    // Runs the generator's steps in order, then the parent's comps' PostMapGenerate.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Map GenerateMap(IntVec3 mapSize, MapParent parent, MapGeneratorDef mapGenerator)
    {
        rootsToUnfog.Clear();
        var map = new Map(mapSize, parent);
        Find.Maps.Add(map);
        foreach (var step in (mapGenerator?.genSteps ?? []).OrderBy(s => s.order)) step.genStep.Generate(map, new GenStepParams());
        foreach (var comp in parent.AllComps) comp.PostMapGenerate();
        return map;
    }
}

public static class Rand
{
    static Random random = new();
    public static int Seed { set => random = new Random(value); }
    public static float Value => (float)random.NextDouble();
    public static bool Chance(float chance) => Value < chance;
    /// <summary>
    /// System.Random throws when min is above max, whereas the game's Rand.Range returns min
    /// whenever max is not above min.
    /// </summary>
    public static int Range(int min, int max) => random.Next(min, max);
    public static float Range(float min, float max) => min + Value * (max - min);
}

public static class GenCollection
{
    public static T RandomElement<T>(this IEnumerable<T> source) => source.ToList() is { Count: > 0 } list ? list[Rand.Range(0, list.Count)] : default;
    public static bool Any<T>(this List<T> list) => list.Count > 0;
    public static List<T> ListFullCopy<T>(this List<T> list) => [.. list];
    public static void SortBy<T, TSortBy>(this List<T> list, Func<T, TSortBy> selector) where TSortBy : IComparable<TSortBy> =>
        list.Sort((a, b) => selector(a).CompareTo(selector(b)));
}

public static class Log
{
    public static readonly List<string> Messages = [];
    public static void Message(string text) => Messages.Add(text);
    public static void Error(string text) => Messages.Add("Error: " + text);
}

public static class DeepProfiler { public static void Start(string label) { } public static void End() { } }

// The stand-in is the game with its Odyssey expansion.
public static class ModsConfig { public static bool OdysseyActive => true; }

public class LookTargets(IntVec3 cell, Map map)
{
    public WorldObject worldObject;
    public static implicit operator LookTargets(WorldObject o) => new(default, null) { worldObject = o };
}

public class Letter { public string label, text; public Def def; public LookTargets lookTargets; }

public class LetterStack
{
    public List<Letter> LettersListForReading = [];
    public void ReceiveLetter(string label, string text, LetterDef textLetterDef, LookTargets lookTargets = null) =>
        LettersListForReading.Add(new Letter { label = label, text = text, def = textLetterDef, lookTargets = lookTargets });
}

public static class Messages
{
    public static readonly List<Letter> liveMessages = [];
    public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true) =>
        liveMessages.Add(new Letter { text = text, def = def, lookTargets = lookTargets });
}

[AttributeUsage(AttributeTargets.Class)]
public class StaticConstructorOnStartupAttribute : Attribute;
