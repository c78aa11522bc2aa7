namespace Lumina.Core;

public static class Paths
{
    /// <summary>%APPDATA%\Lumina, the folder the setup's "delete my memory" removes. Created when missing.</summary>
    public static string UserDir()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lumina");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Writes a sibling .tmp file, then moves it over the real one.</summary>
    internal static void WriteAtomic(string path, string text)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, overwrite: true);
    }
}

/// <summary>String rules as Python has them.</summary>
public static class Py
{
    /// <summary>str.islower(): at least one cased character, and every cased character lower case.</summary>
    public static bool IsLower(string s) =>
        s.Any(char.IsLetter) && s.All(c => !char.IsUpper(c)) && s.Any(char.IsLower);
}
