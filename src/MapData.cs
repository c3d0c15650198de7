/*
 * Records a map as compact data that can be stored in the save. Save walks all things, then every
 * cell's roof and terrain, then the spawned pawns, and fills this instance's lists. Identical
 * things and cells that share a terrain or roof def are merged, and GetRect turns their cells into
 * rectangles, because ExposeData writes only rects and never raw positions. Pawns and corpses are
 * kept either as full copies or as just a kind and position. ThingData, DefData and PawnData are
 * the entries that GenStep_Turbulence reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace SpaceTurbulence;

public class MapData : IExposable
{
    public List<ThingData> things = [];
    public List<DefData> terrains = [];
    public List<DefData> roofs = [];
    public List<PawnData> pawns = [];
    public List<PawnData> corpses = [];
    /// <summary>
    /// Size of the recorded map; the map generation patch reuses it so recorded coordinates fit the
    /// new map.
    /// </summary>
    public IntVec3 size;

    /// <summary>
    /// Appends to this instance's lists, so it is meant to run once on a fresh MapData; a second
    /// call would add every entry again.
    /// </summary>
    public MapData Save(Map map)
    {
        var data = new MapData();
        size = map.Size;
        SaveThings(map.listerThings.AllThings);
        SaveCells(map, map.AllCells.ToList());
        // The loop iterates a copy of the pawn list, so it is unaffected if the list changes while
        // pawns are duplicated.
        foreach (var pawn in map.mapPawns.AllPawns.ListFullCopy())
        {
            if (pawn is null || !pawn.Spawned) continue;
            // Non-humanlike pawns, and humanlikes whose duplicate is null, are kept as kind and
            // position only and are generated fresh later.
            if (!pawn.def.race.Humanlike || pawn.duplicate is null)
            {
                pawns.Add(new PawnData { kind = pawn.kindDef, pos = pawn.Position });
                continue;
            }

            try
            {
                // Humans are duplicated, while other humanlike races get a new pawn of the same
                // kind; both are then given the original's name, health and gear.
                Pawn copy = pawn.def == ThingDefOf.Human
                    ? Find.PawnDuplicator.Duplicate(pawn)
                    : PawnGenerator.GeneratePawn(pawn.kindDef);
                copy.Name = pawn.Name;
                // Starting from no hediffs, each original hediff is rebuilt on the same part and
                // its state is copied. A hediff on a part already missing on the copy is skipped;
                // for example, once a missing arm has been added, a scar on that arm's hand is
                // dropped.
                copy.health.hediffSet.Clear();
                foreach (var hediff in pawn.health.hediffSet.hediffs)
                {
                    if (
                        hediff.Part is not null &&
                        copy.health.hediffSet.HasMissingPartFor(hediff.Part)
                    )
                    {
                        continue;
                    }

                    var newDiff = HediffMaker.MakeHediff(hediff.def, copy, hediff.Part);
                    newDiff.CopyFrom(hediff);
                    copy.health.AddHediff(
                        newDiff, hediff.Part
                    );
                }

                // Apparel and equipment are new items made from the same def and stuff, not the
                // original items.
                foreach (var apparel in pawn.apparel.WornApparel)
                {
                    copy.apparel.Wear(
                        (Apparel)ThingMaker.MakeThing(
                            apparel.def, apparel.Stuff
                        ), true, false
                    );
                }

                foreach (var equip in pawn.equipment.AllEquipmentListForReading)
                {
                    copy.equipment.AddEquipment(
                        (ThingWithComps)ThingMaker.MakeThing(
                            equip.def, equip.Stuff
                        )
                    );
                }

                pawns.Add(new PawnData { pawn = copy, pos = pawn.Position });
            }
            catch (Exception e)
            {
                Log.Message("Can't duplicate:" + e);
                // If anything fails, the pawn falls back to kind-only storage so that it still
                // appears.
                pawns.Add(new PawnData { kind = pawn.kindDef, pos = pawn.Position });
            }
        }

        return data;
    }

    /// <summary>
    /// Groups cells by roof def name and by terrain def name, then turns each group into rects. A
    /// roof is recorded only on roofed cells. Terrain is recorded for every cell except one with no
    /// terrain or with QE_Null.
    /// </summary>
    private void SaveCells(Map map, List<IntVec3> cells)
    {
        foreach (var pos in cells)
        {
            if (map.roofGrid.Roofed(pos))
            {
                var roof = map.roofGrid.RoofAt(pos);
                var roofData = roofs.Find(r => r.def == roof.defName);
                if (roofData is not null)
                {
                    roofData.allPos.Add(pos);
                }
                else
                {
                    roofs.Add(new DefData { def = roof.defName, allPos = [pos] });
                }
            }

            var terrain = pos.GetTerrain(map);
            if (terrain is null) continue;
            if (terrain.defName == "QE_Null") continue;
            var terrainData = terrains.Find(r => r.def == terrain.defName);
            if (terrainData is not null)
            {
                terrainData.allPos.Add(pos);
            }
            else
            {
                terrains.Add(new DefData { def = terrain.defName, allPos = [pos] });
            }
        }

        // GetRect empties each allPos, so after these passes only the rects hold the positions.
        terrains.ForEach(t => t.rects = GetRect(t.allPos));
        roofs.ForEach(t => t.rects = GetRect(t.allPos));
    }

    private void SaveThings(List<Thing> things)
    {
        var grouped = new List<ThingData>();
        foreach (var thing in things)
        {
            // Pawns, gas, unfinished and minified things and statues are not recorded. Corpses go
            // to the corpse list, holding either a duplicate of the inner pawn or just its kind.
            if (thing is Pawn || thing is Gas || thing is UnfinishedThing ||
                thing is MinifiedThing || thing.def == ThingDefOf.Statue)
            {
                continue;
            }

            var pos = thing.Position;
            if (thing is Corpse corpse)
            {
                var corpseData = new PawnData { pos = pos };
                corpses.Add(corpseData);
                if (corpse.InnerPawn.duplicate is not null)
                {
                    corpseData.pawn = Find.PawnDuplicator.Duplicate(corpse.InnerPawn);
                }
                else
                {
                    corpseData.kind = corpse.InnerPawn.kindDef;
                }

                continue;
            }

            var data = new ThingData(thing, pos);
            // Things match by def, stuff, stack count and rotation. The first match becomes the
            // entry and later matches add their positions, so ten identical walls give a single
            // entry.
            var toChange = grouped.Find(d => d.Equals_Def(data));
            if (toChange is not null)
            {
                toChange.allPos.Add(pos);
            }
            else
            {
                grouped.Add(data);
            }
        }

        // Entries that matched more than once add their own pos, set pos to IntVec3.Zero and turn
        // all their cells into rects. Single things keep pos and have no rects, which is how
        // GenStep_Turbulence tells the two apart.
        grouped.ForEach(d =>
        {
            if (d.allPos.Any())
            {
                d.allPos.Add(d.pos);
                d.pos = IntVec3.Zero;
                d.rects = GetRect(d.allPos);
                d.allPos.Clear();
            }

            this.things.Add(d);
        });
    }

    /// <summary>
    /// Covers a set of cells with rectangles and empties allPos as it goes. The remaining cell
    /// nearest the origin starts a rect, which grows east while cells exist and then north while
    /// the whole row above exists. Example: cells (0,0),(1,0),(2,0),(0,1),(1,1) give a 3x1 rect on
    /// z=0, because (2,1) is missing, and then a 2x1 rect on z=1.
    /// </summary>
    public List<CellRect> GetRect(List<IntVec3> allPos)
    {
        var cellRects = new List<CellRect>();
        allPos.SortBy(p => p.DistanceTo(IntVec3.Zero));
        // Each pass removes at least its starting cell, so the loop always ends; lookups use y=0,
        // as map cells do.
        while (allPos.Any())
        {
            var first = allPos.First();
            var startX = first.x;
            var startZ = first.z;
            var endX = first.x;
            var endZ = first.z;
            while (allPos.Contains(first + IntVec3.East))
            {
                first.x++;
                endX++;
            }

            var upCheck = true;
            while (upCheck)
            {
                for (var x = startX; x <= endX; x++)
                {
                    if (!allPos.Contains(new IntVec3(x, 0, endZ + 1)))
                    {
                        upCheck = false;
                        break;
                    }
                }

                if (upCheck)
                {
                    endZ++;
                }
            }

            var rect = new CellRect(startX, startZ, endX - startX + 1, endZ - startZ + 1);
            rect.Cells.ToList().ForEach(c => allPos.Remove(c));
            cellRects.Add(rect);
        }

        return cellRects;
    }

    /// <summary>
    /// Only rects are written, never allPos, so any grouping must finish before saving.
    /// </summary>
    public void ExposeData()
    {
        Scribe_Values.Look(ref size, "size");
        Scribe_Collections.Look(ref things, "things", LookMode.Deep);
        Scribe_Collections.Look(ref terrains, "terrains", LookMode.Deep);
        Scribe_Collections.Look(ref roofs, "roofs", LookMode.Deep);
        Scribe_Collections.Look(ref pawns, "pawns", LookMode.Deep);
        Scribe_Collections.Look(ref corpses, "corpses", LookMode.Deep);
    }
}

/// <summary>
/// One recorded thing, or many identical ones: pos is used for a single thing and rects for a
/// group.
/// </summary>
public class ThingData : IExposable
{
    public List<IntVec3> allPos = [];
    public string def;
    public int count = 1;
    public IntVec3 pos;
    public List<CellRect> rects = [];
    public Rot4 rot;
    public string stuff;

    public ThingData()
    {
    }

    public ThingData(Thing thing, IntVec3 pos)
    {
        def = thing.def.defName;
        // Grav engines are recorded as ancient grav engines, so a site never rebuilds a working
        // one.
        if (thing.def == ThingDefOf.GravEngine)
        {
            def = ThingDefOf.AncientGravEngine.defName;
        }

        rot = thing.Rotation;
        this.pos = pos;
        count = thing.stackCount;
        if (thing.Stuff is not null)
        {
            stuff = thing.Stuff.defName;
        }
    }

    /// <summary>
    /// Position is ignored, since this only decides which things merge into one grouped entry.
    /// </summary>
    public bool Equals_Def(ThingData data)
    {
        return def == data.def && stuff == data.stuff && count == data.count && rot == data.rot;
    }

    public void ExposeData()
    {
        Scribe_Values.Look(ref def, "def");
        Scribe_Values.Look(ref stuff, "stuff");
        Scribe_Values.Look(ref rot, "rot");
        Scribe_Values.Look(ref count, "count");
        Scribe_Values.Look(ref pos, "pos");
        Scribe_Collections.Look(ref rects, "rects", LookMode.Value);
    }
}

/// <summary>
/// Cells that share one terrain or roof def name. allPos is a working list, and only rects are
/// saved.
/// </summary>
public class DefData : IExposable
{
    public string def;
    public List<IntVec3> allPos = [];
    public List<CellRect> rects = [];

    public void ExposeData()
    {
        Scribe_Values.Look(ref def, "def");
        Scribe_Collections.Look(ref rects, "rects", LookMode.Value);
    }
}

/// <summary>
/// Holds either a full stored pawn or only a kind, plus the cell where it stood. Readers use pawn
/// when it is not null and kind otherwise.
/// </summary>
public class PawnData : IExposable
{
    public Pawn pawn;
    public PawnKindDef kind;
    public IntVec3 pos;

    public void ExposeData()
    {
        Scribe_Deep.Look(ref pawn, "pawn");
        Scribe_Defs.Look(ref kind, "kind");
        Scribe_Values.Look(ref pos, "pos");
    }
}
