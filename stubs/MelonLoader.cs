// Stand-in for MelonLoader, the mod loader that runs the mod inside the game: the mod base class and
// attributes, a console logger, preferences read from UserData/MelonPreferences.cfg, and coroutines
// that the host steps once a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(Type type, string name, string version, string author) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonGameAttribute : Attribute
{
    public MelonGameAttribute(string developer, string name) { }
}

public abstract class MelonMod
{
    public virtual void OnInitializeMelon() { }
    public virtual void OnUpdate() { }
}

public static class MelonLogger
{
    public static void Msg(string text) => Console.WriteLine(text);

    public static void Msg(ConsoleColor color, string text)
    {
        Console.ForegroundColor = color;
        Console.WriteLine(text);
        Console.ResetColor();
    }

    public static void Warning(string text) => Msg(ConsoleColor.Yellow, "[Warning] " + text);
    public static void Error(string text) => Msg(ConsoleColor.Red, "[Error] " + text);
}

public static class MelonPreferences
{
    internal const string File = "UserData/MelonPreferences.cfg";
    static readonly Dictionary<string, MelonPreferences_Category> categories = [];

    public static MelonPreferences_Category CreateCategory(string identifier)
    {
        if (!categories.TryGetValue(identifier, out var category))
            categories[identifier] = category = new MelonPreferences_Category(identifier);
        return category;
    }

    /// <summary>The value a `[Category]` section of the file gives as `Key = value`, or null.</summary>
    internal static string Stored(string category, string key)
    {
        if (!System.IO.File.Exists(File)) return null;
        string section = null;
        foreach (var line in System.IO.File.ReadLines(File).Select(l => l.Trim()))
        {
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
            else if (section == category && line.Split('=', 2) is [var name, var value] && name.Trim() == key)
                return value.Trim().Trim('"');
        }
        return null;
    }
}

public sealed class MelonPreferences_Category(string identifier)
{
    readonly Dictionary<string, object> entries = [];

    /// <summary>An entry created before is returned as it is, with its current value.</summary>
    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
    {
        if (entries.TryGetValue(identifier, out var existing)) return (MelonPreferences_Entry<T>)existing;
        var stored = MelonPreferences.Stored(Identifier, identifier);
        var entry = new MelonPreferences_Entry<T>
        {
            Value = stored is null ? default_value : (T)Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture)
        };
        entries[identifier] = entry;
        return entry;
    }

    public string Identifier => identifier;
}

public sealed class MelonPreferences_Entry<T>
{
    public T Value { get; set; }
}

public static class MelonCoroutines
{
    static readonly List<IEnumerator> running = [];

    public static object Start(IEnumerator routine)
    {
        running.Add(routine);
        return routine;
    }

    /// <summary>Called by the host once a frame: each coroutine runs to its next yield.</summary>
    public static void Process()
    {
        foreach (var routine in running.ToList())
            if (!routine.MoveNext()) running.Remove(routine);
    }
}
