// Stands in for the game's engine types (UnityEngine, named textures only) and its debug menu (LudeonTK).
using System;
using System.Linq;
using System.Reflection;
using Verse;

namespace UnityEngine
{
    public class Texture2D { public string name; }
    public class Material { public Texture2D mainTexture; }

    public struct Color(float r, float g, float b, float a) { public static Color white => new(1, 1, 1, 1); }
}

namespace LudeonTK
{
    public enum DebugActionType { Action }

    public enum AllowedGameStates { Playing }

    [AttributeUsage(AttributeTargets.Method)]
    public class DebugActionAttribute(string category = null, string name = null) : Attribute
    {
        public string category = category, name = name;
        public DebugActionType actionType;
        public AllowedGameStates allowedGameStates;
    }

    public static class DebugActionsUtility
    {
        // Runs the debug actions of that category and name, as the debug menu would.
        public static void Run(string category, string name)
        {
            foreach (var method in PlayDataLoader.AllTypes.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
            {
                if (method.GetCustomAttribute<DebugActionAttribute>() is { } a && a.category == category && (a.name ?? method.Name) == name &&
                    (a.allowedGameStates != AllowedGameStates.Playing || Current.ProgramState == ProgramState.Playing))
                    method.Invoke(null, null);
            }
        }
    }
}
