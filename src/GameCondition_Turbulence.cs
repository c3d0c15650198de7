/*
 * Weather condition for site maps that forces its weather and also keeps emergence effects
 * appearing at random cells.
 */
using RimWorld;
using Verse;

namespace SpaceTurbulence;

public class GameCondition_Turbulence : GameCondition_ForceWeather
{
    public EffecterDef EmergencePointSustained2X2;
    public EffecterDef EmergencePointSustained8X8;

    public GameCondition_Turbulence()
    {
        EmergencePointSustained2X2 =
            DefDatabase<EffecterDef>.GetNamed("EmergencePointSustained2X2");
        EmergencePointSustained8X8 =
            DefDatabase<EffecterDef>.GetNamed("EmergencePointSustained8X8");
    }


    public override void GameConditionTick()
    {
        base.GameConditionTick();
        // Every 40 ticks one effect is spawned at a random cell and kept for 1300 ticks; one spawn
        // in five is the 8x8 kind and the rest are 2x2.
        if (SingleMap.IsHashIntervalTick(40))
        {
            SingleMap.effecterMaintainer.AddEffecterToMaintain(
                (Rand.Chance(0.2f)
                    ? EmergencePointSustained8X8
                    : EmergencePointSustained2X2
                ).Spawn(),
                SingleMap.AllCells.RandomElement(),
                1300
            );
        }
    }
}
