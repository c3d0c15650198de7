/*
 * Harmony hooks that let recorded sites exist. When a ship takes off from a home map, there is a
 * chance the map is recorded into a new hidden Turbulence on the target's layer. When that site's
 * map is later generated, its size is forced to the recorded one. While the site is hidden, a
 * click on its tile selects whatever else stands there.
 */
using System.Reflection;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace SpaceTurbulence;

[StaticConstructorOnStartup]
public static class PatchMain
{
    static PatchMain()
    {
        var harmony = new Harmony("ST_Patch");
        // PatchAll applies every HarmonyPatch class in this assembly at startup.
        harmony.PatchAll(Assembly.GetExecutingAssembly());
    }
}

[HarmonyPatch(typeof(MapGenerator), nameof(MapGenerator.GenerateMap))]
public class Patch_Size
{
    [HarmonyPrefix]
    public static bool prefix(ref IntVec3 mapSize, MapParent parent)
    {
        // The recorded size makes recorded positions and rects line up with the new map's cells;
        // returning true lets generation continue as usual.
        if (parent is Turbulence turbulence) mapSize = turbulence.data.size;
        return true;
    }
}

[HarmonyPatch(typeof(WorldSelector), nameof(WorldSelector.Select))]
public class Patch_Selectable
{
    [HarmonyPrefix]
    public static bool prefix(WorldObject obj)
    {
        // A hidden site cannot be picked: the click goes to another object on the same tile and
        // the original selection is skipped. With nothing else on the tile, the normal selection
        // runs.
        if (obj is Turbulence { Show: false } turbulence)
        {
            var overlapping = Find.World.worldObjects.AllWorldObjects.Find(w =>
                w.Tile == turbulence.Tile && w != turbulence
            );
            if (overlapping is not null)
            {
                Find.WorldSelector.Select(overlapping);
                return false;
            }
        }

        return true;
    }
}

[HarmonyPatch(typeof(WorldComponent_GravshipController),
    nameof(WorldComponent_GravshipController.InitiateTakeoff)
)]
public class Patch_Launch
{
    [HarmonyPrefix]
    public static void prefix(Building_GravEngine engine, PlanetTile targetTile)
    {
        // Runs before takeoff, so the home map is recorded as it stands. Only 15% of launches
        // qualify, only from a player home that is not itself a site, and only if a land tile 1 to
        // 300 tiles from the target, on its layer and with no world object, is found.
        if (Rand.Chance(0.15f) && engine.Map is { IsPlayerHome: true } startMap &&
            engine.Map.Parent is not Turbulence &&
            TileFinder.TryFindNewSiteTile(out var planetTile, 1, 300, false, null, 0.5f,
                true, TileFinderMode.Near, false, true, targetTile.Layer,
                t =>
                    !t.Tile.PrimaryBiome.isWaterBiome &&
                    !Find.World.worldObjects.AnyWorldObjectAt(t.Tile.tile)
                    && Find.World.worldObjects.WorldObjectAt(t, ST_DefOf.ST_Turbulence) == null
            )
           )
        {
            var turbulence = (Turbulence)WorldObjectMaker.MakeWorldObject(ST_DefOf.ST_Turbulence);
            turbulence.data = new MapData();
            turbulence.data.Save(startMap);
            turbulence.Tile = planetTile;
            // 60000 ticks make a day, so the site stays hidden for 3 to 29 days; for example, a
            // roll of 10 gives 600000 ticks.
            turbulence.timeToShow = 60000 * Rand.Range(3, 30);
            Find.World.worldObjects.Add(turbulence);
        }
    }
}
