/*
 * Test helpers doing the game's part as the example does: load the mod folder, start a game on a
 * small player home, take off until a site is recorded, enter a site, tick.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpaceTurbulence.Tests;

static class Host
{
    public static Map Home;
    public static T Def<T>(string name) where T : Def => DefDatabase<T>.GetNamed(name);
    public static Thing Make(string def, string stuff = null) => ThingMaker.MakeThing(Def<ThingDef>(def), stuff is null ? null : Def<ThingDef>(stuff));
    public static Pawn NewPawn(string kind, Faction faction = null) => PawnGenerator.GeneratePawn(Def<PawnKindDef>(kind), faction);
    public static T Put<T>(T thing, int x, int z, Map map = null) where T : Thing => (T)GenSpawn.Spawn(thing, new IntVec3(x, 0, z), map ?? Home);

    // A 10x10 home: a closed roofed room on (1,1)-(4,4), items, colonist Engie, a muffalo, a corpse.
    public static void Start()
    {
        PlayDataLoader.LoadAllPlayData();
        Game.StartNew();
        Rand.Seed = 1;
        Log.Messages.Clear();
        var home = (MapParent)WorldObjectMaker.MakeWorldObject(Def<WorldObjectDef>("Settlement"));
        (home.Tile, home.Faction) = (new PlanetTile(210, 0), Faction.OfPlayer);
        Find.World.worldObjects.Add(home);
        Home = MapGenerator.GenerateMap(new IntVec3(10, 1, 10), home, null);
        foreach (var c in Home.AllCells) Home.terrainGrid.SetTerrain(c, TerrainDefOf.Soil);
        foreach (var c in new CellRect(1, 1, 4, 4).Cells) Home.roofGrid.SetRoof(c, Def<RoofDef>("RoofConstructed"));
        foreach (var c in new CellRect(1, 1, 4, 4).Cells.Where(c => c.x is 1 or 4 || c.z is 1 or 4)) Put(Make("Wall", "Steel"), c.x, c.z);
        Put(Make("Steel"), 6, 6).stackCount = 75;
        Put(Make("WoodLog"), 7, 7);
        Put(Make("WoodLog"), 8, 7);
        Put(Make("Plant_Potato"), 5, 8);
        Put(Make("GravEngine"), 8, 8);
        Put(Make("Statue"), 6, 8);
        var colonist = Put(NewPawn("Colonist", Faction.OfPlayer), 6, 2);
        colonist.Name = new Name("Engie");
        var arm = new BodyPartRecord();
        colonist.health.AddHediff(HediffMaker.MakeHediff(Def<HediffDef>("MissingBodyPart"), colonist, arm));
        colonist.health.AddHediff(HediffMaker.MakeHediff(Def<HediffDef>("Scratch"), colonist, new BodyPartRecord { parent = arm }));
        colonist.apparel.Wear((Apparel)Make("Apparel_Parka"));
        colonist.equipment.AddEquipment((ThingWithComps)Make("Gun_Revolver"));
        Put(NewPawn("Muffalo"), 7, 3);
        Put(NewPawn("Colonist"), 9, 1).Kill(null);
    }

    // Takes off from the map toward tile 215 of a layer until a new site is recorded (null if none).
    public static Turbulence Record(int layer = 0, Map from = null)
    {
        var known = Find.World.worldObjects.AllWorldObjects.ToList();
        for (var i = 0; i < 200 && Find.World.worldObjects.AllWorldObjects.Count == known.Count; i++)
            new WorldComponent_GravshipController().InitiateTakeoff((from ?? Home).listerThings.AllThings.OfType<Building_GravEngine>().Single(), new PlanetTile(215, layer));
        return Find.World.worldObjects.AllWorldObjects.Except(known).OfType<Turbulence>().SingleOrDefault();
    }

    // Generates the site's map and puts a colonist on it, as the player arriving.
    public static Map Enter(Turbulence site)
    {
        var map = MapGenerator.GenerateMap(new IntVec3(250, 1, 250), site, site.MapGeneratorDef);
        Put(NewPawn("Colonist", Faction.OfPlayer), 0, 9, map);
        return map;
    }

    public static void Tick(int ticks)
    {
        for (var i = 0; i < ticks; i++) Find.TickManager.DoSingleTick();
    }

    public static WorldObjectComp_Enemy Enemy(this Turbulence site) => site.AllComps.OfType<WorldObjectComp_Enemy>().Single();
    public static List<Thing> Things(Map map) => map.listerThings.AllThings.FindAll(t => t is not Pawn and not Corpse);

    public static WorldObject Launch(Turbulence site)
    {
        var launch = WorldObjectMaker.MakeWorldObject(Def<WorldObjectDef>("GravshipLaunch"));
        launch.Tile = site.Tile;
        Find.World.worldObjects.Add(launch);
        return launch;
    }
}
