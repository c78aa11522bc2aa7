using System.Runtime.CompilerServices;
using Lumina.Core;

namespace Lumina.Tests;

/// <summary>Points the user folder at a fresh temp folder and builds the memory the way the Controller does.</summary>
public static class Temp
{
    [ModuleInitializer]
    internal static void UserDirInTemp() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir());

    public static string Dir()
    {
        var d = Path.Combine(Path.GetTempPath(), "lumina-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static (Settings S, Store Store, Lexicon Lex) Core(Settings? s = null)
    {
        s ??= new Settings();
        var store = new Store(Path.Combine(Dir(), "memory.json"));
        var lex = new Lexicon(store, s);
        lex.Load();
        return (s, store, lex);
    }
}
