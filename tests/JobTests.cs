/*
 * One test for each job of shared/jobs.md, reached through the calls the game makes, then the rules,
 * branches and error paths the jobs rest on.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using LudeonTK;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Xunit;
using static SpaceTurbulence.Tests.Host;

namespace SpaceTurbulence.Tests;

public class JobTests
{
    /// <summary>
    /// xUnit makes a new instance for every fact, so each test starts from a freshly loaded game
    /// and a new Host home map.
    /// </summary>
    public JobTests() => Start();

    [Fact]
    public void Job1_LoadsTheModFolder()
    {
        Assert.Empty(Log.Messages);
        Assert.Equal("ST_Turbulence ST_GeneratorSpace ST_TurbulenceCondition", $"{ST_DefOf.ST_Turbulence} {ST_DefOf.ST_GeneratorSpace} {ST_DefOf.ST_TurbulenceCondition}");
        Assert.IsType<Turbulence>(WorldObjectMaker.MakeWorldObject(ST_DefOf.ST_Turbulence));
        // The names are sorted, so this checks for exactly these three patched methods, whatever
        // order they were patched in.
        Assert.Equal(["GenerateMap", "InitiateTakeoff", "Select"], Harmony.GetAllPatchedMethods().Select(m => m.Name).Order());
        Assert.Equal(["TurbulenceEnemyArrived", "TurbulenceLabel", "TurbulenceSkip", "TurbulenceText"], LanguageDatabase.keyed.Keys.Order());
        // The keyed strings take their argument in place: 10 becomes the day count, and the
        // faction name becomes the subject.
        Assert.Equal("Jumps to another place in 10 days.", "TurbulenceSkip".Translate(10));
        Assert.Equal("Red Blades have arrived at the space turbulence.", "TurbulenceEnemyArrived".Translate("Red Blades"));
    }

    [Fact]
    public void Job2_TakeoffRecordsTheHomeIntoAHiddenSite()
    {
        var site = Record();
        var data = site.data;
        // The countdown is a whole number of days, at 60000 ticks a day, from 3 to 29 days.
        Assert.True(site.timeToShow is >= 3 * 60000 and <= 29 * 60000 && site.timeToShow % 60000 == 0);
        Assert.InRange(site.Tile.DistanceTo(Home.Tile), 1, 300);
        Assert.Equal(new IntVec3(10, 1, 10), data.size);
        // The 10x10 home is all soil, so the soil rectangles must cover exactly 100 cells.
        Assert.Equal(100, data.terrains.Single(t => t.def == "Soil").rects.Sum(r => r.Cells.Count()));
        // Only the 4x4 room at (1,1)-(4,4) is roofed, which is 16 cells.
        Assert.Equal(16, data.roofs.Single().rects.Sum(r => r.Cells.Count()));
        // The wall ring is the room's 16 cells less the 4 inside it, so 12. The logs at (7,7) and
        // (8,7) share one record with no stuff, hence the two spaces.
        Assert.Equal(["Wall Steel 12", "WoodLog  2"], data.things.Where(t => t.rects.Any()).Select(t => $"{t.def} {t.stuff} {t.rects.Sum(r => r.Cells.Count())}"));
        // Single things keep their count and position. The steel keeps its 75, the grav engine is
        // recorded as AncientGravEngine, and the statue is absent.
        Assert.Equal(["Steel 75 (6, 0, 6)", "Plant_Potato 1 (5, 0, 8)", "AncientGravEngine 1 (8, 0, 8)"],
            data.things.Where(t => !t.rects.Any()).Select(t => $"{t.def} {t.count} {t.pos}"));
        var copy = data.pawns.Single(p => p.pawn is not null).pawn;
        // The missing arm, the parka and the revolver are copied, but the scratch on the part
        // hanging from the missing arm is not.
        Assert.Equal("Engie: MissingBodyPart; Apparel_Parka Gun_Revolver", $"{copy.Name}: {string.Join(" ", copy.health.hediffSet.hediffs.Select(h => h.def))}; " +
            string.Join(" ", copy.apparel.WornApparel.Concat(copy.equipment.AllEquipmentListForReading).Select(t => t.def)));
        // The muffalo is kept by kind alone, with no pawn copy.
        Assert.Equal("Muffalo", data.pawns.Single(p => p.pawn is null).kind.defName);
        // The colonist that Start kills at (9,1) leaves the one recorded corpse.
        Assert.Equal(new IntVec3(9, 0, 1), data.corpses.Single().pos);
    }

    [Fact]
    public void Job3_HiddenSiteIsNotDrawnAndPassesClicksOn()
    {
        var site = Record();
        Assert.False(site.SelectableNow || site.VisibleInBackground);
        Assert.Null(site.Material ?? site.ExpandingMaterial);
        // With nothing else on the tile, the hidden site itself is selected. Once a launch shares
        // the tile, clicking the site selects the launch instead.
        Find.WorldSelector.Select(site);
        Assert.Equal([site], Find.WorldSelector.SelectedObjects);
        Find.WorldSelector.ClearSelection();
        var launch = Launch(site);
        Find.WorldSelector.Select(site);
        Assert.Equal([launch], Find.WorldSelector.SelectedObjects);
    }

    [Fact]
    public void Job4_SiteShowsWhenItsCountdownEnds()
    {
        var site = Record();
        var launch = Launch(site);
        // 250 ticks before the countdown ends, the site is still hidden. The last 250 ticks show
        // it, remove the launch and send exactly one letter.
        Tick(site.timeToShow - 250);
        Assert.False(site.Show);
        Tick(250);
        Assert.True(site.Show && site.Material is not null);
        Assert.DoesNotContain(launch, Find.World.worldObjects.AllWorldObjects);
        var letter = Find.LetterStack.LettersListForReading.Single();
        Assert.Equal(("TurbulenceLabel".Translate(), "TurbulenceText".Translate(), LetterDefOf.PositiveEvent), (letter.label, letter.text, letter.def));
        // Two more hidden sites, one of them on layer 1, are both shown by a single run of the
        // debug action.
        var hidden = new[] { Record(), Record(1) };
        DebugActionsUtility.Run("SpaceTurbulence", "ActiveAll");
        Assert.All(hidden, t => Assert.True(t.Show));
    }

    [Fact]
    public void Job5_ShownSiteJumpsEveryFifteenDays()
    {
        var site = Record();
        site.StartShow();
        // After 300000 ticks (5 days at 60000) there are 10 days left, so a jump falls every 15
        // days, which is 900000 ticks.
        Tick(300000);
        Assert.Equal("Jumps to another place in 10 days.", site.GetInspectString());
        var tile = site.Tile;
        // At 900000 ticks the tile is unchanged. The jump lands within the next 250 ticks, 7 to 27
        // tiles from home, and the countdown starts again at 15 days.
        Tick(600000);
        Assert.Equal(tile, site.Tile);
        Tick(250);
        Assert.InRange(site.Tile.DistanceTo(Home.Tile), 7, 27);
        Assert.Equal("Jumps to another place in 15 days.", site.GetInspectString());
    }

    [Fact]
    public void Job6_EnteringBuildsTheSiteMapFromTheRecord()
    {
        var site = Record();
        var map = Enter(site);
        var ancients = Faction.OfAncientsHostile;
        // The map takes the recorded 10x10 size rather than the 250x250 that Enter passes, and it
        // uses ST_Generator.
        Assert.Equal((new IntVec3(10, 1, 10), "ST_Generator"), (map.Size, site.MapGeneratorDef.defName));
        Assert.True(map.GameConditionManager.ActiveConditions.Single() is GameCondition_Turbulence { Permanent: true });
        Assert.True(map.AllCells.All(c => c.GetTerrain(map) == TerrainDefOf.Soil));
        Assert.Equal(16, map.AllCells.Count(c => c.Roofed(map)));
        // The 17 things are 12 walls, the steel, two logs, the potato and the grav engine. Things
        // leaves out pawns and corpses.
        Assert.Equal(17, Things(map).Count);
        // Things whose def can have a faction (buildings and pawns) belong to the hostile
        // ancients. All other things have no faction.
        Assert.All(Things(map), t => Assert.Equal(t.def.CanHaveFaction ? ancients : null, t.Faction));
        Assert.InRange(Things(map).OfType<Plant>().Single().Growth, 0.1f, 1f);
        var lord = map.lordManager.lords.Single(l => l.faction == ancients);
        Assert.IsType<LordJob_Wander>(lord.LordJob);
        // The copies of Engie and the muffalo stand at their recorded cells in one wandering lord,
        // and each defends its own cell.
        Assert.Equal(["Engie (6, 0, 2)", "Muffalo (7, 0, 3)"], lord.ownedPawns.Select(p => $"{p.Name?.ToString() ?? p.kindDef.defName} {p.Position}"));
        Assert.All(lord.ownedPawns, p => Assert.Equal((DutyDefOf.Defend, p.Position), (p.mindState.duty.def, p.mindState.duty.focus)));
        Assert.Equal(new IntVec3(9, 0, 1), map.listerThings.AllThings.OfType<Corpse>().Single().Position);
        // Fog is lifted from outside the room and from the walls bounding it, so only the room's
        // 2x2 inside, (2,2)-(3,3), stays fogged.
        Assert.Equal([new(2, 0, 2), new(3, 0, 2), new(2, 0, 3), new(3, 0, 3)], map.AllCells.Where(map.fogGrid.IsFogged));
    }

    [Fact]
    public void Job7_TurbulenceForcesWeatherAndKeepsEmergenceEffects()
    {
        var map = Enter(Record());
        // After 40 ticks the weather is Fog and a single sustained emergence effecter is kept.
        Tick(40);
        Assert.Equal("Fog", map.weatherManager.curWeather.defName);
        var first = Assert.Single(map.effecterMaintainer.maintainedEffecters).effecter;
        Assert.StartsWith("EmergencePointSustained", first.def.defName);
        // That effecter is still kept at 1339 ticks and gone at 1340. By then 32 effecters are
        // kept, and it is not one of them.
        Tick(1299);
        Assert.Contains(first, map.effecterMaintainer.maintainedEffecters.Select(e => e.effecter));
        Tick(1);
        Assert.DoesNotContain(first, map.effecterMaintainer.maintainedEffecters.Select(e => e.effecter));
        Assert.Equal(32, map.effecterMaintainer.maintainedEffecters.Count);
    }

    [Fact]
    public void Job8_EnemyGroupsComeAtGenerationAndEvery15000Ticks()
    {
        var site = Record();
        var map = Enter(site);
        // Every lord except the ancients' inhabitant lord is an enemy group, and 1 to 5 groups
        // come at generation.
        var groups = map.lordManager.lords.Count - 1;
        Assert.InRange(groups, 1, 5);
        foreach (var lord in map.lordManager.lords.Where(l => l.LordJob is LordJob_DefendPoint))
        {
            var point = lord.ownedPawns[0].mindState.duty.focus;
            // Each defend-point group is spawned, is of one faction, shares one focus and stands
            // within 10 cells of it.
            Assert.All(lord.ownedPawns, p => Assert.True(p.Spawned && p.Position.DistanceTo(point) <= 10 && p.mindState.duty.focus == point && p.Faction == lord.faction));
        }
        // With the enemy timer at 0, 14750 ticks bring no group. The next 250 ticks, reaching
        // 15000, bring 1 to 3 groups, each announced by one message.
        site.Enemy().time = 0;
        Tick(14750);
        Assert.Equal(groups, map.lordManager.lords.Count - 1);
        Tick(250);
        var wave = map.lordManager.lords.Count - 1 - groups;
        Assert.InRange(wave, 1, 3);
        Assert.Equal(wave, Messages.liveMessages.Count(m => m.text == "Red Blades have arrived at the space turbulence."));
    }

    [Fact]
    public void Job9_MapStaysWhileBlockedAndOtherwiseGoesWithTheSite()
    {
        var site = Record();
        var map = Enter(site);
        Assert.False(site.ShouldRemoveMapNow(out _));
        map.mapPawns.AllPawns.Single(p => p.Faction == Faction.OfPlayer).DeSpawn();
        // Once the player's only colonist is despawned, the map is due to go and the site with it,
        // and both are gone within 250 ticks.
        Assert.True(site.ShouldRemoveMapNow(out var alsoSite) && alsoSite);
        Tick(250);
        Assert.False(site.HasMap);
        Assert.DoesNotContain(site, Find.World.worldObjects.AllWorldObjects);
    }

    [Fact]
    public void Job10_SavedGameKeepsRecordCountdownsAndEnemyTimer()
    {
        var site = Record();
        (site.timeToShow, site.timeToSkip, site.Enemy().time) = (120000, 300, 7250);
        var save = Path.GetTempFileName();
        GameDataSaveLoader.SaveGame(save);
        GameDataSaveLoader.LoadGame(save);
        File.Delete(save);
        var loaded = Find.World.worldObjects.AllWorldObjects.OfType<Turbulence>().Single();
        Assert.NotSame(site, loaded);
        Assert.Equal((120000, 300, 7250, site.Tile), (loaded.timeToShow, loaded.timeToSkip, loaded.Enemy().time, loaded.Tile));
        // Text flattens a record's rectangles, things, pawns, corpses and size into one string, so
        // the loaded record can be compared whole.
        string Text(MapData d) => string.Join(" ", d.terrains.Concat(d.roofs).Select(t => t.def + string.Join(",", t.rects))
            .Concat(d.things.Select(t => $"{t.def}{t.stuff}{t.count}{t.rot}{t.pos}{string.Join(",", t.rects)}"))
            .Concat(d.pawns.Concat(d.corpses).Select(p => $"{p.pawn?.Name}{p.pawn?.kindDef ?? p.kind}{p.pos}")).Append($"{d.size}"));
        Assert.Equal(Text(site.data), Text(loaded.data));
    }
}

public class RuleTests
{
    public RuleTests() => Start();

    [Fact]
    public void GetRectCoversExactlyTheGivenCells()
    {
        // Row z=0 at x 0..2 and row z=1 at x 0..1 give two rectangles, printed as
        // (minX,minZ,maxX,maxZ).
        var rects = new MapData().GetRect([new(0, 0, 0), new(1, 0, 0), new(2, 0, 0), new(0, 0, 1), new(1, 0, 1)]);
        Assert.Equal(["(0,0,2,0)", "(0,1,1,1)"], rects.Select(r => r.ToString()));
        // A 5x4 block at (3,2) with two holes has 18 cells. Equal counts and equal sets mean each
        // cell is covered exactly once.
        var ring = new CellRect(3, 2, 5, 4).Cells.Where(c => c != new IntVec3(5, 0, 3) && c != new IntVec3(6, 0, 4)).ToList();
        var covered = new MapData().GetRect([.. ring]).SelectMany(r => r.Cells).ToList();
        Assert.Equal(ring.Count, covered.Count);
        Assert.Equal(new HashSet<IntVec3>(ring), new HashSet<IntVec3>(covered));
    }

    [Fact]
    public void TakeoffRecordsNothingFromAMapThatIsNoHomeOrIsASite()
    {
        // With no faction the home is not a player home, so a takeoff from it records nothing.
        Home.Parent.Faction = null;
        Assert.Null(Record());
        Home.Parent.Faction = Faction.OfPlayer;
        var site = Record();
        // A site map records nothing on takeoff, even when the site is the player's and has a grav
        // engine on it.
        site.Faction = Faction.OfPlayer;
        var siteMap = Enter(site);
        Put(ThingMaker.MakeThing(ThingDefOf.GravEngine), 5, 5, siteMap);
        Home.Parent.Faction = null;
        Assert.Null(Record(0, siteMap));
    }

    [Fact]
    public void UnknownDefsInTheRecordAreSkippedAndTheRestGenerates()
    {
        var site = Record();
        site.data.things.Add(new ThingData { def = "Gone_Thing", pos = new IntVec3(5, 0, 5) });
        // GetNamed with errorOnFail false gives null for the unknown kind. The bad thing and pawn
        // are both skipped with a "Can't generate:" message, and the counts stay at 17 things and
        // 2 inhabitants.
        site.data.pawns.Add(new PawnData { kind = DefDatabase<PawnKindDef>.GetNamed("Gone_Kind", false), pos = new IntVec3(5, 0, 6) });
        var map = Enter(site);
        Assert.Contains(Log.Messages, m => m.StartsWith("Can't generate:"));
        Assert.Equal(17, Things(map).Count);
        Assert.Equal(2, map.lordManager.lords.Single(l => l.faction == Faction.OfAncientsHostile).ownedPawns.Count);
    }

    [Fact]
    public void SiteOnASpaceLayerUsesTheSpaceGeneratorAndStaysUnfogged()
    {
        var site = Record(1);
        // On space layer 1 the space generator is used, the 16 roofed cells still come back, and
        // no cell is fogged.
        Assert.True(site.Tile.LayerDef.isSpace);
        Assert.Same(ST_DefOf.ST_GeneratorSpace, site.MapGeneratorDef);
        var map = Enter(site);
        Assert.Equal(16, map.AllCells.Count(c => c.Roofed(map)));
        Assert.DoesNotContain(map.AllCells, map.fogGrid.IsFogged);
    }

    [Fact]
    public void SecondGenerationBringsNoInhabitantsOrCorpsesAgain()
    {
        var site = Record();
        // The first map is dropped from the map list. Generating again still gives the 17 things,
        // but no inhabitants or corpses.
        Find.Maps.Remove(Enter(site));
        var map = Enter(site);
        Assert.Equal(17, Things(map).Count);
        Assert.DoesNotContain(map.lordManager.lords, l => l.faction == Faction.OfAncientsHostile && l.ownedPawns.Any());
        Assert.Empty(map.listerThings.AllThings.OfType<Corpse>());
    }

    [Fact]
    public void JumpCounterResetsEvenWhenNoNewTileIsFound()
    {
        var site = Record();
        site.StartShow();
        Find.Maps.Remove(Home);
        var tile = site.Tile;
        // With the home map removed and 900250 ticks passed, the site keeps its tile, yet its
        // counter is back at 0.
        Tick(900250);
        Assert.Equal((tile, 0), (site.Tile, site.timeToSkip));
    }

    [Fact]
    public void AnAnchorAPocketMapOrAnIncomingTransporterKeepsTheMap()
    {
        var site = Record();
        var map = Enter(site);
        // With the player colonist gone, the map is still kept in turn by a grav anchor on it, by
        // a pocket map sourced from it with a colonist inside, and by transporters bound for its
        // tile. None of these removes the site.
        map.mapPawns.AllPawns.Single(p => p.Faction == Faction.OfPlayer).DeSpawn();
        var anchor = Put(ThingMaker.MakeThing(ThingDefOf.GravAnchor), 5, 5, map);
        Assert.False(site.ShouldRemoveMapNow(out _));
        anchor.DeSpawn();
        var pocket = new PocketMapParent { sourceMap = map };
        Find.World.pocketMaps.Add(pocket);
        Find.Maps.Add(new Map(new IntVec3(5, 1, 5), pocket));
        Put(NewPawn("Colonist", Faction.OfPlayer), 1, 1, pocket.Map);
        Assert.False(site.ShouldRemoveMapNow(out _));
        Find.World.pocketMaps.Clear();
        Find.World.worldObjects.Add(new TravellingTransporters { destinationTile = site.Tile });
        Assert.False(site.ShouldRemoveMapNow(out var alsoSite) || alsoSite);
    }
}
