/*
 * World site that holds recorded map data and stays hidden until its countdown ends. While hidden
 * it draws nothing, cannot be selected and only counts timeToShow down. StartShow reveals it with
 * a letter and destroys any grav ship launch object on its tile. Once shown, timeToSkip counts up,
 * and every 15 days the site tries to jump to a new tile.
 */
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI.Group;

namespace SpaceTurbulence;

public class Turbulence : MapParent
{
    public MapData data;
    public int timeToShow = 0;
    public int timeToSkip = 0;

    public override bool GravShipCanLandOn => true;

    public override MapGeneratorDef MapGeneratorDef
    {
        // Space layers use the space generator and other layers use the def's usual one.
        get => Tile.LayerDef.isSpace ? ST_DefOf.ST_GeneratorSpace : base.MapGeneratorDef;
    }

    public bool Show => timeToShow <= 0;
    public override bool SelectableNow => Show;
    public override bool VisibleInBackground => Show && base.VisibleInBackground;

    public override Texture2D ExpandingIcon => Show ? base.ExpandingIcon : null;

    public override Color ExpandingIconColor => Show ? base.ExpandingIconColor : Color.white;

    public override Material Material => Show ? base.Material : null;
    public override Material ExpandingMaterial => Show ? base.ExpandingMaterial : null;

    /// <summary>
    /// 900000 ticks is 15 days, and the string shows the days left before the next jump; for
    /// example, 300000 ticks in gives 10.
    /// </summary>
    public override string GetInspectString()
    {
        return (base.GetInspectString() + "TurbulenceSkip".Translate(
            GenDate.TicksToDays(900000 - timeToSkip)
        )).Trim();
    }

    /// <summary>
    /// The map stays while pawns on it, or in pocket maps made from it, block removal, or while an
    /// Odyssey grav anchor stands there. Otherwise the map and the site are removed together unless
    /// a transporter is incoming.
    /// </summary>
    public override bool ShouldRemoveMapNow(out bool alsoRemoveWorldObject)
    {
        alsoRemoveWorldObject = false;
        if (Map.mapPawns.AnyPawnBlockingMapRemoval) return false;

        foreach (var pocketMap in Find.World.pocketMaps.ToList())
        {
            if (pocketMap.sourceMap == Map && pocketMap.Map.mapPawns.AnyPawnBlockingMapRemoval) return false;
        }

        if (ModsConfig.OdysseyActive && Map.listerThings.AnyThingWithDef(ThingDefOf.GravAnchor))
            return false;
        alsoRemoveWorldObject = !TransporterUtility.IncomingTransporterPreventingMapRemoval(Map);
        return alsoRemoveWorldObject;
    }

    protected override void TickInterval(int delta)
    {
        base.TickInterval(delta);
        // A hidden site only counts down; timeToSkip starts counting only after the reveal.
        if (!Show)
        {
            IncreaseTime(delta);
        }
        else
        {
            timeToSkip += delta;
            if (timeToSkip > 900000)
            {
                // The counter resets even if no tile 7 to 27 tiles away is found, so the site then
                // waits another 15 days.
                timeToSkip = 0;
                if (TileFinder.TryFindNewSiteTile(out var newTile, 7, 27))
                {
                    Tile = newTile;
                }
            }
        }
    }

    public void IncreaseTime(int time)
    {
        timeToShow -= time;
        if (timeToShow <= 0)
        {
            StartShow();
        }
    }

    /// <summary>
    /// Zeroing timeToShow makes Show true at once, so this runs a single time from the countdown;
    /// the debug action can also force it.
    /// </summary>
    public void StartShow()
    {
        timeToShow = 0;
        Find.World.worldObjects.TryGetWorldObjectAt(Tile, out GravshipLaunch launch);
        launch?.Destroy();

        Find.LetterStack.ReceiveLetter(
            "TurbulenceLabel".Translate(), "TurbulenceText".Translate(),
            LetterDefOf.PositiveEvent, this
        );
    }

    public override void ExposeData()
    {
        base.ExposeData();
        Scribe_Deep.Look(ref data, "data");
        Scribe_Values.Look(ref timeToShow, "timeToShow");
        Scribe_Values.Look(ref timeToSkip, "timeToSkip");
    }
}
