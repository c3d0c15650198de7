/*
 * Stands in for the game's start-up, game state, ticking and saving. PlayDataLoader loads the core
 * defs and then the mod folder as the game does; Game.StartNew starts a game on a fresh world;
 * TickManager ticks it; Scribe saves and loads it as XML.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;

namespace Verse;

public static class PlayDataLoader
{
    public static string modFolder;
    static List<Assembly> assemblies = [];
    static readonly List<Action> crossRefs = [];
    internal static IEnumerable<Type> AllTypes => assemblies.SelectMany(a => a.GetTypes());

    // Loads the core defs, then the mod folder (by default the nearest folder above this program
    // with About/About.xml): its assembly, defs and keyed strings. Then fills the [DefOf] fields
    // and runs the [StaticConstructorOnStartup] classes.
    public static void LoadAllPlayData(string folder = null)
    {
        Current.ProgramState = ProgramState.Entry;
        (modFolder, assemblies) = (folder ?? FindModFolder(), [typeof(Def).Assembly]);
        DefStore.all.Clear();
        LanguageDatabase.keyed.Clear();
        LoadDefs(XDocument.Load(typeof(Def).Assembly.GetManifestResourceStream("CoreDefs.xml")));
        foreach (var dll in Files("Assemblies", "*.dll")) assemblies.Add(LoadAssembly(dll));
        foreach (var xml in Files("Defs", "*.xml")) LoadDefs(XDocument.Load(xml));
        crossRefs.ForEach(resolve => resolve());
        crossRefs.Clear();
        foreach (var field in AllTypes.Where(t => t.IsDefined(typeof(DefOfAttribute))).SelectMany(t => t.GetFields()))
            field.SetValue(null, DefStore.Named(field.FieldType, field.Name));
        foreach (var e in Files("Languages/English/Keyed", "*.xml").SelectMany(xml => XDocument.Load(xml).Root.Elements()))
            LanguageDatabase.keyed[e.Name.LocalName] = e.Value;
        foreach (var type in AllTypes.Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute))))
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
    }

    static string FindModFolder()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "About", "About.xml"))) return dir.FullName;
        throw new DirectoryNotFoundException("No folder with About/About.xml above " + AppContext.BaseDirectory);
    }

    static IEnumerable<string> Files(string sub, string pattern) => Directory.Exists(Path.Combine(modFolder, sub))
        ? Directory.GetFiles(Path.Combine(modFolder, sub), pattern, SearchOption.AllDirectories).OrderBy(f => f) : [];

    // The assembly of that name already loaded, or else the file itself.
    static Assembly LoadAssembly(string path)
    {
        try { return Assembly.Load(AssemblyName.GetAssemblyName(path)); }
        catch (FileNotFoundException) { return Assembly.LoadFrom(path); }
    }

    internal static Type TypeNamed(string name)
    {
        var type = AllTypes.FirstOrDefault(t => t.FullName == name) ?? AllTypes.FirstOrDefault(t => t.Name == name);
        if (type is null) Log.Error("Could not find a type named " + name);
        return type;
    }

    /// <summary>
    /// Unlike the game, no Name, ParentName or Abstract inheritance and no XML patches are applied:
    /// each def gets only the fields written in its own element.
    /// </summary>
    static void LoadDefs(XDocument doc)
    {
        foreach (var e in doc.Root.Elements())
        {
            if (TypeNamed(e.Attribute("Class")?.Value ?? e.Name.LocalName) is { } type && typeof(Def).IsAssignableFrom(type))
                DefStore.all.Add((Def)Read(e, type));
            else Log.Error($"{e.Name} is not a def type");
        }
    }

    // Builds an object from XML; a def named in it is looked up once all defs are read.
    static object Read(XElement e, Type type)
    {
        if (e.Attribute("Class") is { } cls) type = TypeNamed(cls.Value);
        if (type == typeof(Type)) return TypeNamed(e.Value);
        if (type.IsValueType || type == typeof(string)) return ParseHelper.FromString(e.Value, type);
        var obj = Activator.CreateInstance(type);
        foreach (var child in e.Elements())
        {
            var field = obj is IList ? null : type.GetField(child.Name.LocalName);
            var fieldType = obj is IList ? type.GetGenericArguments()[0] : field?.FieldType;
            Action<object> set = obj is IList list ? v => list.Add(v) : v => field.SetValue(obj, v);
            if (fieldType is null) Log.Error($"{type.Name} has no field {child.Name}");
            else if (typeof(Def).IsAssignableFrom(fieldType)) crossRefs.Add(() => set(DefStore.Named(fieldType, child.Value)));
            else set(Read(child, fieldType));
        }
        return obj;
    }
}

public static class LanguageDatabase { public static readonly Dictionary<string, string> keyed = []; }

public static class Translator
{
    // The keyed string with {0}... filled, or the key itself when no string has it.
    public static string Translate(this string key, params object[] args) =>
        LanguageDatabase.keyed.TryGetValue(key, out var text) ? string.Format(CultureInfo.InvariantCulture, text, args) : key;
}

public static class ContentFinder<T> where T : Texture2D, new()
{
    public static T Get(string itemPath, bool reportFailure = true)
    {
        if (itemPath is not null && File.Exists(Path.Combine(PlayDataLoader.modFolder, "Textures", itemPath + ".png"))) return new T { name = itemPath };
        if (reportFailure) Log.Error("Could not load texture at " + itemPath);
        return null;
    }
}

public enum ProgramState { Entry, Playing }
public static class Current { public static ProgramState ProgramState; }

// The running game's state.
public static class Find
{
    public static World World;
    public static List<Map> Maps;
    public static TickManager TickManager;
    public static WorldSelector WorldSelector;
    public static LetterStack LetterStack;
    public static FactionManager FactionManager;
    public static PawnDuplicator PawnDuplicator = new();
}

public static class Game
{
    // A new game on a fresh world: a faction of each faction def, a world layer of each layer def.
    public static void StartNew()
    {
        (Find.World, Find.Maps, Find.TickManager) = (new(), [], new());
        (Find.WorldSelector, Find.LetterStack, Find.FactionManager) = (new(), new(), new());
        Messages.liveMessages.Clear();
        foreach (var def in DefDatabase<FactionDef>.AllDefs) Find.FactionManager.AllFactions.Add(new Faction { def = def, Name = def.label });
        foreach (var def in DefDatabase<PlanetLayerDef>.AllDefs) Find.World.layers.Add(new PlanetLayer(Find.World.layers.Count, def));
        Current.ProgramState = ProgramState.Playing;
    }

    // The time and the world's objects; maps are not saved.
    public static void ExposeData()
    {
        Scribe_Values.Look(ref Find.TickManager.TicksGame, "ticks");
        Scribe_Collections.Look(ref Find.World.worldObjects.AllWorldObjects, "worldObjects", LookMode.Deep);
    }
}

public class TickManager
{
    public int TicksGame;

    // Ticks each map's conditions and effects; every 250 ticks the world objects tick.
    public void DoSingleTick()
    {
        TicksGame++;
        // Unlike the game, things, pawns, lords and each map's weather are not ticked here, so
        // only conditions and effecters change a map over time.
        foreach (var map in Find.Maps)
        {
            map.effecterMaintainer.Tick();
            map.GameConditionManager.ActiveConditions.ForEach(c => c.GameConditionTick());
        }
        if (TicksGame % 250 == 0)
            foreach (var o in Find.World.worldObjects.AllWorldObjects.ToList().Where(Find.World.worldObjects.AllWorldObjects.Contains)) o.DoTick(250);
    }
}

public static class GameDataSaveLoader
{
    public static void SaveGame(string fileName)
    {
        var root = new XElement("savegame");
        Scribe.Run(LoadSaveMode.Saving, root);
        root.Save(fileName);
    }

    public static void LoadGame(string fileName)
    {
        Game.StartNew();
        Scribe.Run(LoadSaveMode.LoadingVars, XElement.Load(fileName));
    }
}

public interface IExposable { void ExposeData(); }
public enum LoadSaveMode { Inactive, Saving, LoadingVars }
public enum LookMode { Value, Deep }

// Values are written as text and deep objects as elements naming their class.
public static class Scribe
{
    public static LoadSaveMode mode;
    static XElement node;

    internal static void Run(LoadSaveMode newMode, XElement root)
    {
        mode = newMode;
        Within(root, Game.ExposeData);
        mode = LoadSaveMode.Inactive;
    }

    static void Within(XElement e, Action expose)
    {
        var outer = node;
        node = e;
        expose();
        node = outer;
    }

    internal static void Look<T>(ref T value, string label, LookMode lookMode, bool write, Func<XElement, T> read)
    {
        if (mode == LoadSaveMode.Saving && write) node.Add(Element(label, value, lookMode));
        if (mode == LoadSaveMode.LoadingVars) value = read(node.Element(label));
    }

    internal static XElement Element(string label, object value, LookMode lookMode)
    {
        var e = new XElement(label);
        if (value is IList items) foreach (var item in items) e.Add(Element("li", item, lookMode));
        else if (lookMode == LookMode.Value) e.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
        else
        {
            // The game writes a Class attribute only when the value's type differs from the
            // declared one. This stub always writes it, and its Read needs it on every deep
            // element.
            e.SetAttributeValue("Class", value.GetType().FullName);
            Within(e, ((IExposable)value).ExposeData);
        }
        return e;
    }

    internal static T Read<T>(XElement e, LookMode lookMode)
    {
        if (lookMode == LookMode.Value) return (T)ParseHelper.FromString(e.Value, typeof(T));
        var obj = (IExposable)Activator.CreateInstance(PlayDataLoader.TypeNamed(e.Attribute("Class").Value), true);
        Within(e, obj.ExposeData);
        return (T)obj;
    }
}

public static class Scribe_Values
{
    public static void Look<T>(ref T value, string label, T defaultValue = default) =>
        Scribe.Look(ref value, label, LookMode.Value, !Equals(value, defaultValue), e => e is null ? defaultValue : Scribe.Read<T>(e, LookMode.Value));
}

public static class Scribe_Deep
{
    public static void Look<T>(ref T target, string label) =>
        Scribe.Look(ref target, label, LookMode.Deep, target is not null, e => e is null ? default : Scribe.Read<T>(e, LookMode.Deep));
}

public static class Scribe_Defs
{
    public static void Look<T>(ref T value, string label) where T : Def =>
        Scribe.Look(ref value, label, LookMode.Value, value is not null, e => e is null ? null : DefDatabase<T>.GetNamed(e.Value));
}

public static class Scribe_Collections
{
    public static void Look<T>(ref List<T> list, string label, LookMode lookMode) =>
        Scribe.Look(ref list, label, lookMode, list is not null, e => e?.Elements("li").Select(li => Scribe.Read<T>(li, lookMode)).ToList());
}

public static class ParseHelper
{
    public static object FromString(string s, Type type)
    {
        var n = Regex.Matches(s, @"-?\d+").Cast<Match>().Select(m => int.Parse(m.Value)).ToArray();
        return type == typeof(string) ? s : type.IsEnum ? Enum.Parse(type, s)
            : type == typeof(IntVec3) ? new IntVec3(n[0], n[1], n[2])
            : type == typeof(CellRect) ? new CellRect(n[0], n[1], n[2] - n[0] + 1, n[3] - n[1] + 1)
            : type == typeof(Rot4) ? new Rot4(n[0])
            : type == typeof(PlanetTile) ? new PlanetTile(n[0], n[1])
            : Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
    }
}
