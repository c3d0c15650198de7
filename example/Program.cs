/*
 * The game's part, played through the stand-in: loads the mod folder, starts a game, lays out a
 * small player home and plays the mod's jobs (shared/jobs.md) in order, printing what each shows.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using LudeonTK;
using RimWorld;
using RimWorld.Planet;
using SpaceTurbulence;
using Verse;

PlayDataLoader.LoadAllPlayData();
Game.StartNew();
Rand.Seed = 42;
T Def<T>(string name) where T : Def => DefDatabase<T>.GetNamed(name);
var objects = Find.World.worldObjects.AllWorldObjects;
Console.WriteLine($"1 loaded {ST_DefOf.ST_Turbulence}, {ST_DefOf.ST_GeneratorSpace}, {ST_DefOf.ST_TurbulenceCondition}; " +
                  $"patched {string.Join(", ", Harmony.GetAllPatchedMethods().Select(m => m.Name))}");

// The home: soil, a room of steel walls under a roof, items, a plant, the grav engine, a statue, a
// colonist (a missing arm, a scratch on that hand and one on the torso, gear), a muffalo, two corpses.
var home = (MapParent)WorldObjectMaker.MakeWorldObject(Def<WorldObjectDef>("Settlement"));
(home.Tile, home.Faction) = (new PlanetTile(210, 0), Faction.OfPlayer);
objects.Add(home);
var map = MapGenerator.GenerateMap(new IntVec3(30, 1, 30), home, null);
// Spans x 4 to 13 and z 4 to 11. Its border of 32 cells gets the walls below, leaving 8 by 6 open
// plank cells inside, and all 80 cells are roofed.
var room = new CellRect(4, 4, 10, 8);
foreach (var c in map.AllCells) map.terrainGrid.SetTerrain(c, room.Cells.Contains(c) ? Def<TerrainDef>("WoodPlankFloor") : TerrainDefOf.Soil);
foreach (var c in room.Cells.Where(c => c.x is 4 or 13 || c.z is 4 or 11)) GenSpawn.Spawn(ThingMaker.MakeThing(Def<ThingDef>("Wall"), Def<ThingDef>("Steel")), c, map);
foreach (var c in room.Cells) map.roofGrid.SetRoof(c, Def<RoofDef>("RoofConstructed"));
// Sets the stack size before spawning and returns the spawned thing as its own type; the default
// count of 1 suits pawns, plants and buildings.
T Put<T>(T thing, int x, int z, int count = 1) where T : Thing
{
    thing.stackCount = count;
    return (T)GenSpawn.Spawn(thing, new IntVec3(x, 0, z), map);
}
Thing Make(string def) => ThingMaker.MakeThing(Def<ThingDef>(def));
Pawn NewPawn(string kind, Faction faction = null) => PawnGenerator.GeneratePawn(Def<PawnKindDef>(kind), faction);
Put(Make("Steel"), 6, 6, 75);
Put(Make("WoodLog"), 20, 12, 20);
Put(Make("WoodLog"), 21, 12, 20);
Put(Make("WoodLog"), 22, 14, 35);
Put(Make("Plant_Potato"), 18, 20);
Put(Make("Statue"), 16, 4);
var engine = (Building_GravEngine)Put(Make("GravEngine"), 24, 24);
var colonist = Put(NewPawn("Colonist", Faction.OfPlayer), 8, 8);
// A bare record stands for the arm. The first scratch's part has it as parent, so that scratch
// sits below the missing part, and the second scratch gets an unrelated record.
var arm = new BodyPartRecord();
foreach (var (hediff, part) in new[] { ("MissingBodyPart", arm), ("Scratch", new() { parent = arm }), ("Scratch", new BodyPartRecord()) })
    colonist.health.AddHediff(HediffMaker.MakeHediff(Def<HediffDef>(hediff), colonist, part));
colonist.apparel.Wear((Apparel)Make("Apparel_Parka"));
colonist.equipment.AddEquipment((ThingWithComps)Make("Gun_Revolver"));
Put(NewPawn("Muffalo"), 25, 5);
// Both are killed where they stand, leaving the two corpses that the takeoff record counts.
Put(NewPawn("Colonist", Faction.OfPlayer), 27, 27).Kill(null);
Put(NewPawn("Muffalo"), 26, 27).Kill(null);

// Calls InitiateTakeoff again and again until the world holds a Turbulence that was not in the
// list taken before the first try. It prints the number of tries and the days until it shows
// (60000 ticks a day); if no site ever appears, the loop never ends.
Turbulence TakeOff(PlanetTile target)
{
    for (var (tries, before) = (1, objects.ToList()); ; tries++)
    {
        // InitiateTakeoff does nothing by itself here, so any site comes from code attached to it,
        // such as the patched methods listed on step 1.
        new WorldComponent_GravshipController().InitiateTakeoff(engine, target);
        if (objects.Except(before).FirstOrDefault() is Turbulence site)
        {
            Console.WriteLine($"  takeoff {tries} toward {target} made a site on {site.Tile}, showing in {site.timeToShow / 60000} days");
            return site;
        }
    }
}
Console.WriteLine($"2 home {map.Size}: {map.listerThings.AllThings.Count} things, {map.mapPawns.AllPawns.Count} pawns");
// Target tile 215 is column 15 of row 10 on the 20-wide grid, five steps east of home tile 210 at
// column 10.
var site = TakeOff(new PlanetTile(215, 0));
var data = site.data;
// Single throws unless exactly one pawn record keeps a whole pawn; the other records are printed
// as kind only.
var stored = data.pawns.Single(p => p.pawn is not null).pawn;
Console.WriteLine($"  record {data.size}: terrain rects {data.terrains.Sum(t => t.rects.Count)}, roof rects {data.roofs.Sum(r => r.rects.Count)}, " +
                  $"things grouped {data.things.Count(t => t.rects.Any())}, single {data.things.Count(t => !t.rects.Any())}; pawns stored 1 " +
                  $"(hediffs {stored.health.hediffSet.hediffs.Count}), kind only {data.pawns.Count - 1}; corpses {data.corpses.Count}");

// Clears the selection, selects the site, then lists the defs actually selected, so a click that
// is refused or redirected shows in the output.
string Click()
{
    Find.WorldSelector.ClearSelection();
    Find.WorldSelector.Select(site);
    return string.Join(", ", Find.WorldSelector.SelectedObjects.Select(o => o.def));
}
Console.WriteLine($"3 hidden: drawn {site.Material is not null}, selectable {site.SelectableNow}; a click selects {Click()}");
// Put on the site's own tile, to see whether a click there still reaches the site and, on step 4,
// whether the launch is gone once the site shows.
var launch = WorldObjectMaker.MakeWorldObject(Def<WorldObjectDef>("GravshipLaunch"));
launch.Tile = site.Tile;
objects.Add(launch);
Console.WriteLine($"  beside a grav ship launch a click selects {Click()}");

// World objects tick only on every 250th tick, so the waiting loops step one tick at a time and
// stop on the exact tick a change shows.
void Tick(int ticks) { for (var i = 0; i < ticks; i++) Find.TickManager.DoSingleTick(); }
while (!site.Show) Tick(1);
// Last throws when the letter stack is empty; otherwise the newest letter is taken as the one
// about the site.
var letter = Find.LetterStack.LettersListForReading.Last();
Console.WriteLine($"4 shown on day {Find.TickManager.TicksGame / 60000f}, drawn {site.Material is not null}, launch gone {!objects.Contains(launch)}; letter \"{letter.label}\"");
var second = TakeOff(new PlanetTile(215, 0));
// Run straight after the second takeoff with no ticks between, so a true Show below comes from the
// action and not from waiting.
DebugActionsUtility.Run("SpaceTurbulence", "ActiveAll");
Console.WriteLine($"  debug action ActiveAll: second site shown {second.Show}");

// 300000 ticks are five days at 60000 a day; the loop that follows then catches the first tick on
// which the site moves.
Tick(300000);
var from = site.Tile;
Console.WriteLine($"5 five days on: \"{site.GetInspectString()}\"");
while (site.Tile == from) Tick(1);
// DistanceTo counts grid steps with a diagonal as one; for example, tiles 210 and 231 are one step
// apart.
Console.WriteLine($"  on day {Find.TickManager.TicksGame / 60000f:0.##} {from} -> {site.Tile}, {site.Tile.DistanceTo(home.Tile)} from home: \"{site.GetInspectString()}\"");

var ancients = Faction.OfAncientsHostile;
Map Enter(Turbulence t)
{
    // Uses the site's own generator def. Single below throws unless exactly one lord belongs to
    // the hostile ancients.
    var m = MapGenerator.GenerateMap(new IntVec3(250, 1, 250), t, t.MapGeneratorDef);
    var lord = m.lordManager.lords.Single(l => l.faction == ancients);
    // Floor counts the cells whose terrain is not soil. The things count leaves pawns out but
    // keeps corpses, which are also counted on their own.
    Console.WriteLine($"  on {m.Tile.LayerDef}: {m.Size}, {t.MapGeneratorDef}, {m.GameConditionManager.ActiveConditions[0].def}; floor " +
                      $"{m.AllCells.Count(c => c.GetTerrain(m) != TerrainDefOf.Soil)}, roofed {m.AllCells.Count(c => c.Roofed(m))}, things {m.listerThings.AllThings.Count(t => t is not Pawn)} " +
                      $"(corpses {m.listerThings.AllThings.Count(t => t is Corpse)}), {lord.LordJob.GetType().Name} of {lord.faction.Name}: " +
                      $"{string.Join(", ", lord.ownedPawns.Select(p => $"{p.mindState.duty.def} at {p.mindState.duty.focus}"))}; fogged {m.AllCells.Count(m.fogGrid.IsFogged)}");
    return m;
}
Console.WriteLine("6 entering:");
var siteMap = Enter(site);
// Layer 1 is the second world layer, made in def order by StartNew.
var orbitSite = TakeOff(new PlanetTile(215, 1));
Enter(orbitSite);
// The only player pawn on the site map. ShouldRemoveMapNow is asked on step 9 while it is there
// and again after it is despawned.
GenSpawn.Spawn(NewPawn("Colonist", Faction.OfPlayer), new IntVec3(1, 0, 1), siteMap);

string Enemies() => string.Join(", ", siteMap.lordManager.lords.Where(l => l.faction != ancients).Select(l => $"{l.faction.Name} {l.ownedPawns.Count}"));
// Taken before any ticks, so that step 8 can set the groups at generation beside those after 17000
// ticks (2000 plus 15000).
var enemies = Enemies();
Tick(2000);
var kept = siteMap.effecterMaintainer.maintainedEffecters;
// Max throws on an empty list, so at least one effecter must still be kept here.
Console.WriteLine($"7 2000 ticks on: weather {siteMap.weatherManager.curWeather}, effects kept {kept.Count}, longest left {kept.Max(e => e.ticksLeft)}");
Tick(15000);
Console.WriteLine($"8 enemy groups at generation: {enemies}; 17000 ticks on: {Enemies()}");
// Indexing the first live message throws if none was posted.
Console.WriteLine($"  {Messages.liveMessages.Count} x {Messages.liveMessages[0].def}: {Messages.liveMessages[0].text}");

Console.WriteLine($"9 orbit site left empty while ticking: map kept {orbitSite.HasMap}, site kept {objects.Contains(orbitSite)}");
Console.WriteLine($"  with a colonist: remove {site.ShouldRemoveMapNow(out var alsoSite)}, site too {alsoSite}");
// FindAll builds a separate list first, so despawning can change the map's pawn list while ForEach
// walks the copy.
siteMap.mapPawns.AllPawns.FindAll(p => p.Faction == Faction.OfPlayer).ForEach(p => p.DeSpawn());
Console.WriteLine($"  once the colonist left: remove {site.ShouldRemoveMapNow(out alsoSite)}, site too {alsoSite}");

Console.WriteLine("10 save and load (show, skip, enemy timer, record's terrains/roofs/things/pawns/corpses):");
TakeOff(new PlanetTile(215, 0));
// Reads Find.World afresh each time, since LoadGame puts a new world in place and objects then
// holds the old list. Single throws unless each site has exactly one enemy comp.
string Sites() => string.Join("; ", Find.World.worldObjects.AllWorldObjects.OfType<Turbulence>().Select(t => $"{t.timeToShow} {t.timeToSkip} " +
    $"{t.AllComps.OfType<WorldObjectComp_Enemy>().Single().time} {t.data.terrains.Count}/{t.data.roofs.Count}/{t.data.things.Count}/{t.data.pawns.Count}/{t.data.corpses.Count}"));
Console.WriteLine($"  saved:  {Sites()}");
var save = Path.Combine(Path.GetTempPath(), "SpaceTurbulence-example.xml");
GameDataSaveLoader.SaveGame(save);
// LoadGame starts a new game before reading, so the loaded line shows only what the file held.
GameDataSaveLoader.LoadGame(save);
File.Delete(save);
Console.WriteLine($"  loaded: {Sites()}");
Console.WriteLine($"errors logged: {Log.Messages.Count(m => m.StartsWith("Error"))}");
