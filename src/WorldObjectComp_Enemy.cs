/*
 * Spawns hostile groups on the parent world object's map: five when the map is generated, then
 * three more each time the accumulated tick count reaches 15000. Each group comes from a random
 * enemy faction's pawn group maker that can generate at the map's current threat points. The group
 * gets a defend-point lord at a random walkable cell, and its pawns spawn on walkable cells within
 * radius 10 of that cell. The tick counter is saved with the game, so a pending interval survives
 * a reload.
 */
using RimWorld;
using RimWorld.Planet;
using System.Collections.Generic;
using System.Linq;
using Verse;
using Verse.AI.Group;

namespace SpaceTurbulence
{
    public class WorldObjectComp_Enemy : WorldObjectComp
    {
        /// <summary>
        /// Sum of the deltas given to CompTickInterval since the last wave; reset to 0 when it
        /// reaches 15000 and saved under "time".
        /// </summary>
        public int time = 0;

        public override void PostMapGenerate()
        {
            base.PostMapGenerate();
            if (ParentHasMap && parent is MapParent mapParent && mapParent.Map is Map map)
            {
                for (int i = 0; i < 5; i++)
                {
                    // Threat points are read again for each group, from the current state of this
                    // map.
                    float threatPoints = StorytellerUtility.DefaultThreatPointsNow(map);
                    Faction faction = Find.FactionManager.RandomEnemyFaction(true, false, true);
                    PawnGroupMakerParms parms = new PawnGroupMakerParms
                    {
                        faction = faction,
                        points = threatPoints
                    };
                    PawnGroupMaker pawnGroupMaker = null;
                    if (faction?.def?.pawnGroupMakers?.Any() == true)
                    {
                        pawnGroupMaker = faction.def.pawnGroupMakers.FindAll(m => m.CanGenerateFrom(parms)).RandomElement();
                    }
                    if (pawnGroupMaker is not null)
                    {
                        // Any walkable cell on the whole map can become the defended point.
                        IntVec3 position = map.AllCells.ToList().FindAll(c => c.Walkable(map)).RandomElement();
                        IEnumerable<Pawn> pawns = pawnGroupMaker.GeneratePawns(parms, true);
                        LordMaker.MakeNewLord(faction, new LordJob_DefendPoint(position, null, null, false, true), map, pawns);
                        // The radius includes the centre cell, which is walkable, so this list
                        // always holds at least the centre.
                        List<IntVec3> points = GenRadial.RadialCellsAround(position, 10, true).ToList().FindAll(c => c.Walkable(map));
                        foreach (Pawn pawn in pawns)
                        {
                            // Each pawn draws its cell on its own, so several pawns may land on
                            // the same cell.
                            GenSpawn.Spawn(pawn, points.RandomElement(), map, WipeMode.Vanish);
                        }
                    }                    
                }
            }
        }

        public override void CompTickInterval(int delta)
        {
            base.CompTickInterval(delta);
            time += delta;
            // 30000 / 2 is 15000 ticks; with a delta of 250 per call, a wave comes every 60 calls.
            if (time >= 30000 / 2)
            {
                // Any excess beyond 15000 is dropped rather than carried into the next interval.
                time = 0;
                if (ParentHasMap && parent is MapParent mapParent && mapParent.Map is Map map)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        float threatPoints = StorytellerUtility.DefaultThreatPointsNow(map);
                        Faction faction = Find.FactionManager.RandomEnemyFaction(true, false, true);
                        // A faction without group makers is skipped, but the loop still counts it,
                        // so a wave can bring fewer than three groups.
                        if (faction?.def?.pawnGroupMakers is null)
                        {
                            continue;
                        }
                        PawnGroupMakerParms parms = new PawnGroupMakerParms
                        {
                            faction = faction,
                            points = threatPoints
                        };
                        PawnGroupMaker pawnGroupMaker = null;
                        if (faction.def.pawnGroupMakers.Any())
                        {
                            List<PawnGroupMaker> pawnGroupMakers = faction.def.pawnGroupMakers.FindAll(m => m.CanGenerateFrom(parms));
                            if (pawnGroupMakers.Any())
                            {
                                pawnGroupMaker = pawnGroupMakers.RandomElement();
                            }
                        }
                        if (pawnGroupMaker is not null)
                        {
                            IntVec3 position = map.AllCells.ToList().FindAll(c => c.Walkable(map)).RandomElement();
                            IEnumerable<Pawn> pawns = pawnGroupMaker.GeneratePawns(parms, true);
                            LordMaker.MakeNewLord(faction, new LordJob_DefendPoint(position, null, null, false, true), map, pawns);
                            List<IntVec3> points = GenRadial.RadialCellsAround(position, 10, true).ToList().FindAll(c => c.Walkable(map));
                            foreach (Pawn pawn in pawns)
                            {
                                GenSpawn.Spawn(pawn, points.RandomElement(), map, WipeMode.Vanish);
                            }
                            // Only groups that actually spawned send a message, which names the
                            // faction and points at the defended cell.
                            Messages.Message("TurbulenceEnemyArrived".Translate(faction.Name), new LookTargets(position, map), MessageTypeDefOf.NegativeEvent, true);
                        }
                    }
                }
            }
        }

        public override void PostExposeData()
        {
            base.PostExposeData();
            // A save with no stored value loads as 0, so the interval starts over.
            Scribe_Values.Look(ref time, "time", 0);
        }
    }

    /// <summary>
    /// RimWorld fills these static fields at startup with the defs whose names match the field
    /// names.
    /// </summary>
    [DefOf]
    [StaticConstructorOnStartup]
    public static class ST_DefOf
    {
        public static WorldObjectDef ST_Turbulence;

        public static MapGeneratorDef ST_GeneratorSpace;

        public static GameConditionDef ST_TurbulenceCondition;
    }
}
