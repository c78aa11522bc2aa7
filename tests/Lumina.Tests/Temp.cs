using System.Runtime.CompilerServices;
using Lumina.Core;

namespace Lumina.Tests;

/// <summary>Points the user folder at a fresh temp folder and builds the memory the way the Controller does.</summary>
public static class Temp
{
    /// <summary>
    /// The user folder goes to temp, and https calls (the Lumina service) to a closed loopback
    /// port, so they fail at once as network errors.
    /// </summary>
    [ModuleInitializer]
    internal static void UserDirInTemp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir());
        Environment.SetEnvironmentVariable("HTTPS_PROXY", "http://127.0.0.1:9");
    }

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
