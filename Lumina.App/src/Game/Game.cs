/*
 * Keeps typing-game results in one snake_case JSON file. Load reads the file, or starts empty, and
 * remembers the path. Record appends each finished run, trims the history and practice days,
 * updates the per-mode best and saves at once. Save writes through a temporary file, and Streak
 * counts consecutive practised days from the stored day keys.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lumina.Core;

namespace Lumina.App.Game;

/// <summary>One finished run, as stored in typing.json.</summary>
public sealed class TypingRun
{
    public DateTime Date { get; set; }
    public string Mode { get; set; } = "";
    public double Wpm { get; set; }
    public double Raw { get; set; }
    public double Accuracy { get; set; }
    public double Consistency { get; set; }
}

/// <summary>
/// Personal bests + recent history + a daily practice streak.
/// One tiny JSON file; the personal best per mode only ever rises.
/// </summary>
public sealed class TypingStats
{
    public Dictionary<string, TypingRun> Best { get; set; } = new();
    public List<TypingRun> History { get; set; } = new();
    public List<string> Days { get; set; } = new();

    private string path = "";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    public static TypingStats Load(string? file = null)
    {
        var path = file ?? Path.Combine(Paths.UserDir(), "typing.json");
        TypingStats s;
        try
        {
            s = JsonSerializer.Deserialize<TypingStats>(File.ReadAllText(path), Json) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A missing, unreadable or malformed file gives empty stats, and the path is still set
            // below so the next Save recreates the file.
            s = new();
        }
        s.path = path;
        return s;
    }

    public void Save()
    {
        try
        {
            var tmp = path + ".tmp";
            // Writing a side file and then moving it over the real one means a failed write leaves
            // the previous file intact; errors are swallowed and the in-memory stats stay as they
            // are.
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Store a run and (when earned) a new best. True = new best.</summary>
    public bool Record(GameConfig cfg, GameResult r, DateTime now)
    {
        var run = new TypingRun
        {
            Date = now,
            Mode = cfg.Key,
            Wpm = r.Wpm,
            Raw = r.Raw,
            Accuracy = r.Accuracy,
            Consistency = r.Consistency,
        };
        History.Add(run);
        // Only the newest 50 runs are kept, and the oldest, at the front, are dropped first.
        if (History.Count > 50)
            History.RemoveRange(0, History.Count - 50);
        var day = now.ToString("yyyy-MM-dd");
        if (!Days.Contains(day)) Days.Add(day);
        if (Days.Count > 400)
            Days.RemoveRange(0, Days.Count - 400);
        // A new best needs accuracy of at least 75 and a strictly higher WPM than the stored best,
        // so a tie keeps the earlier run; the first qualifying run of a mode becomes its best.
        bool isBest = r.Accuracy >= 75 && (!Best.TryGetValue(cfg.Key, out var prev) || r.Wpm > prev.Wpm);
        if (isBest) Best[cfg.Key] = run;
        Save();
        return isBest;
    }

    public double? BestFor(GameConfig cfg) =>
        Best.TryGetValue(cfg.Key, out var r) ? r.Wpm : null;
    public double TopWpm => Best.Count == 0 ? 0 : Best.Values.Max(b => b.Wpm);

    /// <summary>Days in a row practised. Not having practised yet today does not break it.</summary>
    public int Streak(DateTime today)
    {
        var days = Days.ToHashSet();
        var d = today.Date;
        // If today has no entry the count starts at yesterday, so with yesterday and the two days
        // before it recorded but not today, the streak is 3.
        if (!days.Contains(d.ToString("yyyy-MM-dd")))
            d = d.AddDays(-1);
        int n = 0;
        while (days.Contains(d.ToString("yyyy-MM-dd")))
        {
            n += 1;
            d = d.AddDays(-1);
        }
        return n;
    }
}
