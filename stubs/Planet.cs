/*
 * Stands in for the game's RimWorld.Planet namespace: a world of square-grid layers (a surface of
 * land and water, an orbit), the world objects on it, the selector and the tile finder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;

namespace RimWorld.Planet;

public class PlanetLayerDef : Def { public bool isSpace; public List<BiomeDef> biomes = []; }
public class Tile { public PlanetTile tile; public BiomeDef PrimaryBiome; }

// Width x Width tiles; tile i has the def's biome at i modulo their count.
public class PlanetLayer(int layerId, PlanetLayerDef def)
{
    public const int Width = 20;
    public int layerId = layerId;
    public PlanetLayerDef Def = def;
    public List<Tile> tiles = Enumerable.Range(0, Width * Width)
        .Select(i => new Tile { tile = new PlanetTile(i, layerId), PrimaryBiome = def.biomes[i % def.biomes.Count] }).ToList();
}

public struct PlanetTile(int tileId, int layerId)
{
    public int tileId = tileId, layerId = layerId;
    public PlanetLayer Layer => Find.World.layers[layerId];
    public PlanetLayerDef LayerDef => Layer.Def;
    public Tile Tile => Layer.tiles[tileId];
    public static bool operator ==(PlanetTile a, PlanetTile b) => a.tileId == b.tileId && a.layerId == b.layerId;
    public static bool operator !=(PlanetTile a, PlanetTile b) => !(a == b);
    public override string ToString() => $"({tileId}, {layerId})";

    // Steps on the layer's grid, a diagonal step counting one.
    public int DistanceTo(PlanetTile o) => Math.Max(Math.Abs(tileId % PlanetLayer.Width - o.tileId % PlanetLayer.Width),
        Math.Abs(tileId / PlanetLayer.Width - o.tileId / PlanetLayer.Width));
}

public class World
{
    public WorldObjectsHolder worldObjects = new();
    public List<PocketMapParent> pocketMaps = [];
    public List<PlanetLayer> layers = [];
}

public class WorldObjectsHolder
{
    public List<WorldObject> AllWorldObjects = [];
    public List<MapParent> MapParents => AllWorldObjects.OfType<MapParent>().ToList();
    public void Add(WorldObject o) => AllWorldObjects.Add(o);
    public bool AnyWorldObjectAt(PlanetTile tile) => AllWorldObjects.Exists(o => o.Tile == tile);
    public WorldObject WorldObjectAt(PlanetTile tile, WorldObjectDef def) => AllWorldObjects.Find(o => o.Tile == tile && o.def == def);

    public bool TryGetWorldObjectAt<T>(PlanetTile tile, out T worldObject) where T : WorldObject =>
        (worldObject = AllWorldObjects.OfType<T>().FirstOrDefault(o => o.Tile == tile)) is not null;
}

public static class WorldObjectMaker
{
    public static WorldObject MakeWorldObject(WorldObjectDef def)
    {
        var o = (WorldObject)Activator.CreateInstance(def.worldObjectClass);
        o.def = def;
        o.InitializeComps();
        return o;
    }
}

public class WorldObject : IExposable
{
    public WorldObjectDef def;
    public List<WorldObjectComp> AllComps = [];
    public Faction Faction { get; set; }
    public PlanetTile Tile { get; set; }
    public virtual bool SelectableNow => true;
    public virtual bool VisibleInBackground => true;
    public virtual Texture2D ExpandingIcon => ExpandingMaterial?.mainTexture;
    public virtual Color ExpandingIconColor => Color.white;
    public virtual Material Material => WorldObjectDef.MaterialOf(def.texture);
    public virtual Material ExpandingMaterial => WorldObjectDef.MaterialOf(def.expandingIconTexture);
    public virtual string GetInspectString() => "";
    public void Destroy() => Find.World.worldObjects.AllWorldObjects.Remove(this);
    protected virtual void TickInterval(int delta) => AllComps.ForEach(c => c.CompTickInterval(delta));
    internal void DoTick(int delta) => TickInterval(delta);

    internal void InitializeComps() => AllComps = def.comps.ConvertAll(p =>
    {
        var comp = (WorldObjectComp)Activator.CreateInstance(p.compClass);
        comp.parent = this;
        return comp;
    });

    public virtual void ExposeData()
    {
        Scribe_Defs.Look(ref def, "def");
        var tile = Tile;
        Scribe_Values.Look(ref tile, "tile");
        Tile = tile;
        if (Scribe.mode == LoadSaveMode.LoadingVars) InitializeComps();
        AllComps.ForEach(c => c.PostExposeData());
    }
}

public class WorldObjectComp
{
    public WorldObject parent;
    public bool ParentHasMap => parent is MapParent { HasMap: true };
    public virtual void PostMapGenerate() { }
    public virtual void CompTickInterval(int delta) { }
    public virtual void PostExposeData() { }
}

public class MapParent : WorldObject
{
    public Map Map => Find.Maps.Find(m => m.Parent == this);
    public bool HasMap => Map is not null;
    public virtual MapGeneratorDef MapGeneratorDef => def.mapGenerator;
    public virtual bool GravShipCanLandOn => false;

    public virtual bool ShouldRemoveMapNow(out bool alsoRemoveWorldObject) => alsoRemoveWorldObject = false;

    // Removes the map, and with it this object if asked, once ShouldRemoveMapNow says so.
    protected override void TickInterval(int delta)
    {
        base.TickInterval(delta);
        if (!HasMap || !ShouldRemoveMapNow(out var alsoRemoveWorldObject)) return;
        // The game deinitializes a map when it removes it; here the map is only dropped from
        // Find.Maps, and its contents are left as they were.
        Find.Maps.Remove(Map);
        if (alsoRemoveWorldObject) Destroy();
    }
}

public class PocketMapParent : MapParent { public Map sourceMap; }
public class GravshipLaunch : WorldObject;
public class TravellingTransporters : WorldObject { public PlanetTile destinationTile; }

public class WorldSelector
{
    public List<WorldObject> SelectedObjects = [];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Select(WorldObject obj, bool playSound = true)
    {
        // playSound is ignored, while the game plays a selection sound when it is true.
        if (!SelectedObjects.Contains(obj)) SelectedObjects.Add(obj);
    }

    public void ClearSelection() => SelectedObjects.Clear();
}

public class WorldComponent_GravshipController
{
    // Only the start of a takeoff is stood in for: the ship's flight and landing are not.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitiateTakeoff(Building_GravEngine engine, PlanetTile targetTile) { }
}

public enum TileFinderMode { Near }

public static class TileFinder
{
    // A random land tile with no world object, minDist to maxDist steps from a random player home,
    // on the given layer (by default the home's own).
    public static bool TryFindNewSiteTile(out PlanetTile tile, int minDist = 7, int maxDist = 27, bool allowCaravans = false,
        List<LandmarkDef> allowedLandmarks = null, float selectLandmarkChance = 0.5f, bool canSelectComboLandmarks = true,
        TileFinderMode tileFinderMode = TileFinderMode.Near, bool exitOnFirstTileFound = false, bool canBeSpace = false,
        PlanetLayer layer = null, Predicate<PlanetTile> validator = null)
    {
        tile = default;
        // allowCaravans, the landmark options, tileFinderMode and exitOnFirstTileFound are
        // ignored, so the root is always a player home map.
        if (Find.Maps.Where(m => m.IsPlayerHome).RandomElement() is not { } home || (layer ??= home.Tile.Layer).Def.isSpace && !canBeSpace) return false;
        var root = new PlanetTile(home.Tile.tileId, layer.layerId);
        var found = layer.tiles.Select(t => t.tile).Where(t => root.DistanceTo(t) >= minDist && root.DistanceTo(t) <= maxDist &&
            !t.Tile.PrimaryBiome.isWaterBiome && !Find.World.worldObjects.AnyWorldObjectAt(t) && (validator?.Invoke(t) ?? true)).ToList();
        tile = found.RandomElement();
        return found.Count > 0;
    }
}
