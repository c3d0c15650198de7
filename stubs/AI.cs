// Stands in for the game's Verse.AI and Verse.AI.Group: a lord's toil sets its pawns' duties; no pawn acts.
using System.Collections.Generic;
using RimWorld;

namespace Verse.AI
{
    public class DutyDef : Def;
    public class PawnDuty(DutyDef def, IntVec3 focus) { public DutyDef def = def; public IntVec3 focus = focus; }
    public class Pawn_MindState { public PawnDuty duty; }
}

namespace Verse.AI.Group
{
    public abstract class LordJob { public abstract StateGraph CreateGraph(); }
    public class StateGraph { public List<LordToil> lordToils = []; public void AddToil(LordToil toil) => lordToils.Add(toil); }
    public abstract class LordToil { public Lord lord; public virtual void UpdateAllDuties() { } }
    public class LordManager { public List<Lord> lords = []; }

    public class Lord
    {
        public Faction faction;
        public LordJob LordJob;
        public LordToil CurLordToil;
        public List<Pawn> ownedPawns = [];

        public void AddPawn(Pawn p)
        {
            ownedPawns.Add(p);
            CurLordToil.UpdateAllDuties();
        }
    }

    public static class LordMaker
    {
        public static Lord MakeNewLord(Faction faction, LordJob lordJob, Map map, IEnumerable<Pawn> startingPawns = null)
        {
            // Only the graph's first toil is ever used; the game moves a lord between toils by
            // transitions, which this stub lacks.
            var lord = new Lord { faction = faction, LordJob = lordJob, CurLordToil = lordJob.CreateGraph().lordToils[0] };
            lord.CurLordToil.lord = lord;
            map.lordManager.lords.Add(lord);
            foreach (var pawn in startingPawns ?? []) lord.AddPawn(pawn);
            return lord;
        }
    }
}
