// Stand-in for MelonLoader, the mod loader: the mod's base class and its logger, the assembly's MelonInfo and
// MelonGame, the preferences kept in UserData/MelonPreferences.cfg (TOML, through Tomlet as the loader does), and
// the loader's own part (MelonBase.Load). Only the members the mod calls.
using System.Globalization;
using System.Reflection;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public Type SystemType { get; }
    public string Name { get; }
    public string Version { get; }
    public string Author { get; }

    public MelonInfoAttribute(Type type, string name, string version, string author)
    {
        SystemType = type;
        Name = name;
        Version = version;
        Author = author;
    }
}

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class MelonGameAttribute : Attribute
{
    public string Developer { get; }
    public string Name { get; }

    /// <summary>Null for both: any game.</summary>
    public MelonGameAttribute(string developer = null, string name = null)
    {
        Developer = developer;
        Name = name;
    }
}

public abstract class MelonBase
{
    public MelonLogger.Instance LoggerInstance { get; private set; }

    public virtual void OnInitializeMelon() { }
    public virtual void OnFixedUpdate() { }
    public virtual void OnUpdate() { }
    public virtual void OnLateUpdate() { }
    public virtual void OnDeinitializeMelon() { }

    /// <summary>Stand-in only: what the loader does with a mod's assembly. It finds its MelonInfo, refuses a mod
    /// made for another game, creates the mod with its logger and initialises it.</summary>
    public static MelonBase Load(Assembly assembly)
    {
        var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
            ?? throw new InvalidOperationException(assembly.GetName().Name + " has no MelonInfo");
        var games = assembly.GetCustomAttributes<MelonGameAttribute>().ToList();
        if (games.Count > 0 && !games.Any(g => (g.Developer ?? "Stress Level Zero") == "Stress Level Zero" && (g.Name ?? "BONELAB") == "BONELAB"))
            throw new InvalidOperationException(info.Name + " is made for another game");
        var melon = (MelonBase)Activator.CreateInstance(info.SystemType);
        melon.LoggerInstance = new MelonLogger.Instance(info.Name);
        melon.OnInitializeMelon();
        return melon;
    }
}

public abstract class MelonMod : MelonBase { }

public static class MelonLogger
{
    /// <summary>Stand-in only: every line logged, with its level ("Msg", "Warning", "Error") and text.</summary>
    public static event Action<string, string> Logged;

    public sealed class Instance
    {
        private readonly string name;

        public Instance(string name) => this.name = name;

        public void Msg(string text) => Write("Msg", text);
        public void Warning(string text) => Write("Warning", text);
        public void Error(string text) => Write("Error", text);

        private void Write(string level, string text)
        {
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{name}] {(level == "Msg" ? "" : $"[{level}] ")}{text}");
            Logged?.Invoke(level, text);
        }
    }
}

public static class MelonPreferences
{
    private static readonly Dictionary<string, MelonPreferences_Category> categories = new();

    private static string FilePath => Path.Combine("UserData", "MelonPreferences.cfg");

    /// <summary>A category made again starts afresh from the file, as at a new start of the game.</summary>
    public static MelonPreferences_Category CreateCategory(string identifier)
    {
        var table = File.Exists(FilePath) && TomlParser.ParseFile(FilePath).TryGetValue(identifier, out var t) ? t as TomlTable : null;
        return categories[identifier] = new MelonPreferences_Category(identifier, table);
    }

    /// <summary>Writes every category into the file, keeping the file's other tables.</summary>
    public static void Save()
    {
        var doc = File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();
        foreach (var c in categories.Values)
        {
            var table = new TomlTable();
            foreach (var e in c.Entries)
            {
                var value = e.Toml();
                value.Comments.PrecedingComment = e.Description;
                table.PutValue(e.Identifier, value);
            }
            doc.PutValue(c.Identifier, table);
        }
        // One [table] per category, never inlined.
        foreach (var entry in doc)
            if (entry.Value is TomlTable t) t.ForceNoInline = true;
        Directory.CreateDirectory("UserData");
        File.WriteAllText(FilePath, doc.SerializedValue);
    }
}

public sealed class MelonPreferences_Category
{
    public string Identifier { get; }
    internal readonly List<MelonPreferences_Entry> Entries = new();
    private readonly TomlTable saved;

    internal MelonPreferences_Category(string identifier, TomlTable saved)
    {
        Identifier = identifier;
        this.saved = saved;
    }

    /// <summary>The entry takes the value the file holds for it, else its default.</summary>
    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
    {
        var entry = new MelonPreferences_Entry<T>(identifier, default_value, description);
        // A value of the wrong type keeps the default.
        if (saved != null && saved.TryGetValue(identifier, out var v))
            try { entry.Value = TomletMain.To<T>(v); } catch (Exception) { }
        Entries.Add(entry);
        return entry;
    }
}

public abstract class MelonPreferences_Entry
{
    public string Identifier { get; protected init; }
    public string Description { get; protected init; }

    internal abstract TomlValue Toml();
}

public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
{
    public T Value { get; set; }
    public T DefaultValue { get; }

    internal MelonPreferences_Entry(string identifier, T value, string description)
    {
        Identifier = identifier;
        Description = description;
        Value = DefaultValue = value;
    }

    // A float is written as its shortest text (0.7, not 0.699999988079071).
    internal override TomlValue Toml() => Value is float f
        ? new TomlDouble(double.Parse(f.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture))
        : TomletMain.ValueFrom(Value);
}
