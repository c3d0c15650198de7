/*
 * Lord job with a single toil that gives each owned pawn a defend duty at its current position, so
 * inhabitants stay near where they spawned.
 */
using RimWorld;
using Verse.AI;
using Verse.AI.Group;

namespace SpaceTurbulence;

public class LordJob_Wander : LordJob
{
    public override StateGraph CreateGraph()
    {
        var stateGraph = new StateGraph();
        stateGraph.AddToil(new LordToil_Wander());
        return stateGraph;
    }
}

public class LordToil_Wander : LordToil
{
    public override void UpdateAllDuties()
    {
        foreach (var pawn in lord.ownedPawns)
        {
            pawn.mindState.duty = new PawnDuty(DutyDefOf.Defend, pawn.Position);
        }
    }
}
