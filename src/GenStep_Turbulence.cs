/*
 * Builds the map of a revealed site from its recorded MapData, and acts only when the map's parent
 * is a Turbulence that holds data. It registers the permanent turbulence condition and lays soil
 * everywhere. It then paints the recorded terrain and roof rects and spawns the recorded things,
 * inhabitants and corpses. Last, it fogs the map unless the site is on a space layer. Each
 * recorded entry has its own try, so one bad def only logs a message and the rest still generate.
 * Pawns and corpses are cleared from the data once spawned, while terrain, roofs and things stay
 * for later visits.
 */
using System;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Verse.AI.Group;

namespace SpaceTurbulence;

public class GenStep_Turbulence : GenStep
{
    public override int SeedPart => 111;

    public override void Generate(Map map, GenStepParams parms)
    {
        // Maps with any other parent, and a Turbulence without data, get nothing from this step.
        if (map.Parent is Turbulence turbulence && turbulence.data is { } data)
        {
            map.GameConditionManager.RegisterCondition(
                GameConditionMaker.MakeConditionPermanent(ST_DefOf.ST_TurbulenceCondition)
            );
            // Every cell starts as soil, so cells that no recorded terrain rect covers still have
            // a floor.
            foreach (var cell in map.AllCells)
            {
                map.terrainGrid.SetTerrain(cell, TerrainDefOf.Soil);
            }

            foreach (var terrainData in data.terrains)
            {
                try
                {
                    // An unknown name gives null and that def's rects are skipped; the catch
                    // covers any other failure for this def only.
                    var terrainDef = TerrainDef.Named(terrainData.def);
                    if (terrainDef is null) continue;
                    foreach (var rect in terrainData.rects)
                    {
                        foreach (var cell in rect.Cells)
                        {
                            map.terrainGrid.SetTerrain(cell, terrainDef);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Message("Can't generate:" + e);
                }
            }

            foreach (var roofData in data.roofs)
            {
                try
                {
                    var roofDef = DefDatabase<RoofDef>.GetNamed(roofData.def);
                    if (roofDef is null) continue;
                    foreach (var rect in roofData.rects)
                    {
                        foreach (var cell in rect.Cells)
                        {
                            map.roofGrid.SetRoof(cell, roofDef);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Message("Can't generate:" + e);
                }
            }

            foreach (var thingData in data.things)
            {
                try
                {
                    // Passing false makes an unknown def return null without an error, and
                    // unfinished and minified defs are never spawned.
                    var def = DefDatabase<ThingDef>.GetNamed(thingData.def, false);
                    if (def is not null && def.thingClass != typeof(UnfinishedThing) &&
                        def.thingClass != typeof(MinifiedThing))
                    {
                        // An entry with no rects is a single thing at pos. Grouped entries have
                        // pos set to IntVec3.Zero, so a lone entry recorded at the origin cell
                        // also takes no part in this branch.
                        if (!thingData.rects.Any() && thingData.pos != IntVec3.Zero)
                        {
                            var thing = ThingMaker.MakeThing(def,
                                thingData.stuff is not null
                                    ? ThingDef.Named(thingData.stuff)
                                    : null
                            );
                            switch (thing)
                            {
                                case Plant plant:
                                    // Plants get a random growth between 0.1 and 1 instead of
                                    // their recorded state.
                                    plant.Growth = Rand.Range(0.1f, 1);
                                    break;
                                case Book book:
                                    book.GenerateBook();
                                    break;
                            }

                            thing.stackCount = thingData.count;
                            thing.Rotation = thingData.rot;
                            GenSpawn.Spawn(thing, thingData.pos, map, thingData.rot);
                            // Anything that can have a faction is given to the hostile ancients,
                            // so the player does not own it.
                            if (thing.def.CanHaveFaction)
                            {
                                thing.SetFaction(Faction.OfAncientsHostile);
                            }
                        }

                        // Grouped entries spawn one identical thing, with the recorded count and
                        // rotation, on every cell of every rect.
                        foreach (var rect in thingData.rects)
                        {
                            foreach (var cell in rect.Cells)
                            {
                                var thing = ThingMaker.MakeThing(def,
                                    thingData.stuff is not null
                                        ? ThingDef.Named(thingData.stuff)
                                        : null
                                );
                                if (thing is Plant plant) plant.Growth = Rand.Range(0.1f, 1);
                                thing.stackCount = thingData.count;
                                thing.Rotation = thingData.rot;
                                GenSpawn.Spawn(thing, cell, map, thingData.rot);
                                if (thing.def.CanHaveFaction)
                                {
                                    thing.SetFaction(Faction.OfAncientsHostile);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Message("Can't generate:" + e);
                }
            }

            // One lord gathers all inhabitants; its wander job gives each of them a defend duty at
            // the cell where it stands.
            var lord =
                LordMaker.MakeNewLord(Faction.OfAncientsHostile, new LordJob_Wander(), map);
            foreach (var pawnData in data.pawns)
            {
                try
                {
                    Pawn spawned = null;
                    // A stored copy keeps the name, health and gear recorded for it; without one,
                    // a fresh hostile pawn of the recorded kind appears at the position.
                    if (pawnData.pawn is not null)
                    {
                        pawnData.pawn.SetFaction(Faction.OfAncientsHostile);
                        spawned = (Pawn)GenSpawn.Spawn(pawnData.pawn, pawnData.pos, map);
                    }
                    else
                    {
                        spawned = (Pawn)GenSpawn.Spawn(
                            PawnGenerator.GeneratePawn(pawnData.kind,
                                Faction.OfAncientsHostile
                            ), pawnData.pos,
                            map);
                    }

                    if (spawned is not null) lord.AddPawn(spawned);
                }
                catch (Exception e)
                {
                    Log.Message("Can't generate:" + e);
                }
            }

            // Clearing the list means a later generation from the same data spawns no inhabitants
            // again.
            data.pawns.Clear();
            foreach (var pawnData in data.corpses)
            {
                try
                {
                    // The stored pawn, or a fresh one of the kind, is spawned alive and killed at
                    // once, which leaves its corpse on the recorded cell.
                    var corpsePawn = pawnData.pawn ?? PawnGenerator.GeneratePawn(pawnData.kind);
                    GenSpawn.Spawn(corpsePawn, pawnData.pos, map);
                    if (corpsePawn is { Spawned: true })
                        corpsePawn.Kill(null);
                }
                catch (Exception e)
                {
                    Log.Message("Can't generate:" + e);
                }
            }

            // Corpses are cleared for the same reason as pawns, so each is placed only once.
            data.corpses.Clear();
            if (!map.Tile.LayerDef.isSpace)
            {
                Fog(map);
            }
        }
    }

    /// <summary>
    /// The order matters: the whole map is refogged first, or the unfogging that follows would be
    /// covered again. Areas reachable from one open cell and from each root in
    /// MapGenerator.rootsToUnfog are then opened.
    /// </summary>
    public void Fog(Map map)
    {
        DeepProfiler.Start("GenerateInitialFogGrid");
        map.fogGrid.Refog(
            CellRect.WholeMap(map)
        );
        if (Current.ProgramState == ProgramState.Playing)
        {
            // The roof overlay has to redraw after the fog change, but only once the game is in
            // play.
            map.roofGrid.Drawer.SetDirty();
        }

        map.events.Notify_MapFogged();
        UnfogMapFromEdge(map);
        foreach (var c in MapGenerator.rootsToUnfog)
        {
            FloodFillerFog.FloodUnfog(c, map);
            map.fogGrid.Unfog(c);
        }

        DeepProfiler.End();
    }

    public void UnfogMapFromEdge(Map map)
    {
        // A valid start is a standable, unroofed cell from which the map edge can be reached when
        // destroyable things are passed through, but not water.
        Predicate<IntVec3> validator = c => c.Standable(map) && !c.Roofed(map) &&
                                       map.reachability.CanReachMapEdge(c,
                                           TraverseParms.For(TraverseMode.PassAllDestroyableThingsNotWater)
                                       );
        // The search tries within 30 cells of the centre, then the map edge, then anywhere. If all
        // three fail, nothing is unfogged from here.
        if (
            !CellFinder.TryFindRandomCellNear(map.Center, map, 30, validator, out var result
            ) &&
            !CellFinder.TryFindRandomEdgeCellWith(validator, map, 0f, out result) &&
            !CellFinder.TryFindRandomCell(map, validator, out result)
        )
        {
            return;
        }

        FloodFillerFog.FloodUnfog(result, map);
    }
}
