/*
 * Debug action, usable during play, that reveals every hidden Turbulence site on the world map at
 * once by calling StartShow on each.
 */
using LudeonTK;
using UnityEngine;
using Verse;

namespace SpaceTurbulence;

public static class DevTool
{
    [DebugAction("SpaceTurbulence", null,
        actionType = DebugActionType.Action,
        allowedGameStates = AllowedGameStates.Playing)]
    private static void ActiveAll()
    {
        foreach (var worldObject in Find.World.worldObjects.MapParents)
        {
            if (worldObject is Turbulence turbulence) turbulence.StartShow();
        }
    }
}
