/*
 * Stands in for the game's RimWorld namespace: the DefOf classes, factions and their pawn groups,
 * game conditions, the defend-point lord job and the thing classes the mod names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace RimWorld;

[AttributeUsage(AttributeTargets.Class)]
public class DefOfAttribute : Attribute;

[DefOf] public static class ThingDefOf { public static ThingDef Human, Statue, GravEngine, AncientGravEngine, GravAnchor; }
[DefOf] public static class TerrainDefOf { public static TerrainDef Soil; }
[DefOf] public static class DutyDefOf { public static DutyDef Defend; }
[DefOf] public static class LetterDefOf { public static LetterDef PositiveEvent; }
[DefOf] public static class MessageTypeDefOf { public static MessageTypeDef NegativeEvent; }

public class Plant : ThingWithComps { public float Growth { get; set; } }
public class Book : ThingWithComps { public void GenerateBook() { } }
public class Apparel : ThingWithComps;
public class UnfinishedThing : ThingWithComps;
public class Building_GravEngine : Building;
public class BiomeDef : Def { public bool isWaterBiome; }
public class LandmarkDef : Def;

public class WorldObjectDef : Def
{
    public Type worldObjectClass = typeof(WorldObject);
    public string texture, expandingIconTexture;
    public bool expandingIcon;
    public MapGeneratorDef mapGenerator;
    public List<WorldObjectCompProperties> comps = [];
    internal static Material MaterialOf(string texPath) => ContentFinder<Texture2D>.Get(texPath) is { } tex ? new Material { mainTexture = tex } : null;
}

public class WorldObjectCompProperties { public Type compClass = typeof(WorldObjectComp); }

public class FactionDef : Def
{
    public bool isPlayer, hidden, permanentEnemy;
    public List<PawnGroupMaker> pawnGroupMakers;
}

public class Faction
{
    public FactionDef def;
    public string Name;
    public static Faction OfPlayer => Find.FactionManager.AllFactions.Find(f => f.def.isPlayer);
    public static Faction OfAncientsHostile => Find.FactionManager.AllFactions.Find(f => f.def.defName == "AncientsHostile");
}

/// <summary>
/// RandomEnemyFaction ignores allowDefeated and allowNonHumanlike and picks by the permanentEnemy
/// flag. The game picks among factions hostile to the player and filters by both arguments.
/// </summary>
public class FactionManager
{
    public List<Faction> AllFactions = [];

    // A faction that is a permanent enemy, hidden ones only when allowed.
    public Faction RandomEnemyFaction(bool allowHidden = false, bool allowDefeated = false, bool allowNonHumanlike = true) =>
        AllFactions.Where(f => (allowHidden || !f.def.hidden) && f.def.permanentEnemy).RandomElement();
}

public class PawnGroupMakerParms { public Faction faction; public float points; }
public class PawnGenOption { public PawnKindDef kind; }

public class PawnGroupMaker
{
    public List<PawnGenOption> options = [];
    public bool CanGenerateFrom(PawnGroupMakerParms parms) => options.Exists(o => o.kind.combatPower <= parms.points);

    // Spends the points on pawns of kinds that still fit, each drawn at random.
    public IEnumerable<Pawn> GeneratePawns(PawnGroupMakerParms parms, bool errorOnZeroResults = true)
    {
        var (pawns, points) = (new List<Pawn>(), parms.points);
        while (options.FindAll(o => o.kind.combatPower <= points).RandomElement()?.kind is { } kind)
        {
            points -= kind.combatPower;
            pawns.Add(PawnGenerator.GeneratePawn(kind, parms.faction));
        }
        return pawns;
    }
}

public static class StorytellerUtility
{
    // The things on the map stand in for its wealth.
    public static float DefaultThreatPointsNow(Map target) => 35f + target.listerThings.AllThings.Count;
}

public static class TransporterUtility
{
    public static bool IncomingTransporterPreventingMapRemoval(Map map) =>
        Find.World.worldObjects.AllWorldObjects.Exists(o => o is TravellingTransporters t && t.destinationTile == map.Tile);
}

public class PawnDuplicator
{
    public Pawn Duplicate(Pawn pawn)
    {
        var copy = PawnGenerator.GeneratePawn(pawn.kindDef, pawn.Faction);
        copy.Name = pawn.Name;
        // The copy gets the very same hediff objects as the original, not new ones. It takes
        // nothing else from it but kind, faction and name.
        copy.health.hediffSet.hediffs.AddRange(pawn.health.hediffSet.hediffs);
        return copy;
    }
}

public class GameConditionDef : Def
{
    public Type conditionClass = typeof(GameCondition);
    public WeatherDef weatherDef;
}

public class GameCondition
{
    public GameConditionDef def;
    public Map SingleMap;
    public bool Permanent;
    public virtual void GameConditionTick() { }
}

public class GameCondition_ForceWeather : GameCondition
{
    public override void GameConditionTick()
    {
        if (SingleMap.weatherManager.curWeather != def.weatherDef) SingleMap.weatherManager.TransitionTo(def.weatherDef);
    }
}

public class GameConditionManager(Map map)
{
    public List<GameCondition> ActiveConditions = [];

    public void RegisterCondition(GameCondition cond)
    {
        cond.SingleMap = map;
        ActiveConditions.Add(cond);
    }
}

public static class GameConditionMaker
{
    public static GameCondition MakeConditionPermanent(GameConditionDef def)
    {
        var cond = (GameCondition)Activator.CreateInstance(def.conditionClass);
        (cond.def, cond.Permanent) = (def, true);
        return cond;
    }
}

public class LordJob_DefendPoint(IntVec3 point, float? wanderRadius = null, float? defendRadius = null,
    bool isCaravanSendable = false, bool addFleeToil = true) : LordJob
{
    /// <summary>
    /// Only one toil is made, and the radii, isCaravanSendable and addFleeToil are ignored, so no
    /// flee toil is added, unlike the game's graph when addFleeToil is true.
    /// </summary>
    public override StateGraph CreateGraph() => new() { lordToils = [new LordToil_DefendPoint(point)] };
}

public class LordToil_DefendPoint(IntVec3 point) : LordToil
{
    public override void UpdateAllDuties() => lord.ownedPawns.ForEach(p => p.mindState.duty = new PawnDuty(DutyDefOf.Defend, point));
}

public static class GenDate
{
    public static float TicksToDays(int numTicks) => numTicks / 60000f;
}
