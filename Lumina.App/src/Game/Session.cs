namespace Lumina.App.Game;

/// <summary>The page's tabs, in order: the tab index is cast to this.</summary>
public enum GameMode { Time, Words, Sentences, MyWords }

/// <summary>One test setting. Amount is seconds for Time, sentences for Sentences, words otherwise.</summary>
public sealed record GameConfig(GameMode Mode, int Amount, bool Punctuation, bool Numbers)
{
    /// <summary>Stable id of the setting, stored in typing.json; never change its form.</summary>
    public string Key => $"{Mode.ToString().ToLowerInvariant()}-{Amount}{(Punctuation ? "-p" : "")}{(Numbers ? "-n" : "")}";

    public string Label =>
        (Mode switch
        {
            GameMode.Time => $"Time {Amount}s",
            GameMode.Words => $"{Amount} words",
            GameMode.Sentences => Amount == 1 ? "1 sentence" : $"{Amount} sentences",
            _ => $"My words · {Amount}",
        }) + (Punctuation ? " · punctuation" : "") + (Numbers ? " · numbers" : "");
}

public sealed class GameResult
{
    public double Wpm { get; init; }
    public double Raw { get; init; }
    public double Accuracy { get; init; }
    public double Consistency { get; init; }
    public double Seconds { get; init; }
    public int Correct { get; init; }
    public int Incorrect { get; init; }
    public int Extra { get; init; }
    public int Missed { get; init; }
    /// <summary>One per second: T, the WPM of the characters kept so far, the raw WPM of that second, and its backspaces.</summary>
    public List<(double T, double Chars, double Raw, int Fixes)> Samples { get; init; } = [];
}

/// <summary>
/// One test as it is typed. WPM counts the characters of correctly typed words and their spaces,
/// raw WPM every character typed, five characters to a word. Time mode ends on the clock (in
/// Tick) and asks for more words as it runs out; the others end with the last word.
/// </summary>
public sealed class TypingSession(GameConfig config, List<string> words, Func<int, List<string>> more)
{
    public GameConfig Config { get; } = config;
    public List<string> Words { get; } = words;
    public List<string> Typed { get; } = [""];
    public int Current { get; private set; }
    public bool Started => start != null;
    public bool Finished { get; private set; }

    private double? start;
    private double end;
    private int keys, correctKeys, correctChars, keysAtSample, fixesAtSample, fixes;
    private readonly List<(double T, double Chars, double Raw, int Fixes)> samples = [];

    private bool Timed => Config.Mode == GameMode.Time;

    public double Accuracy => keys == 0 ? 100 : 100.0 * correctKeys / keys;

    public void Type(char c, double now)
    {
        if (Finished || (Timed && start is { } t0 && now >= t0 + Config.Amount)) return;
        // A space on an empty word is ignored, the clock included.
        if (c == ' ' && Typed[Current].Length == 0) return;
        start ??= now;
        var word = Words[Current];
        if (c == ' ')
        {
            keys++;
            bool right = Typed[Current] == word;
            if (right) { correctKeys++; correctChars += word.Length + 1; }
            Commit(now);
            return;
        }
        keys++;
        int i = Typed[Current].Length;
        if (i < word.Length && word[i] == c) correctKeys++;
        Typed[Current] += c;
        // The last word ends the test as soon as it is typed right.
        if (!Timed && Current == Words.Count - 1 && Typed[Current] == word)
        {
            correctChars += word.Length;
            Commit(now);
        }
    }

    private void Commit(double now)
    {
        Current++;
        if (Timed && Words.Count - Current < 40) Words.AddRange(more(40));
        if (Current < Words.Count) Typed.Add("");
        else Finish(now);
    }

    private void Finish(double now)
    {
        Finished = true;
        end = now;
    }

    /// <summary>Ctrl clears the word. On an empty word it steps back into the previous one, if that one is wrong.</summary>
    public void Backspace(bool wholeWord)
    {
        if (Finished || !Started) return;
        var cur = Typed[Current];
        if (cur.Length > 0) Typed[Current] = wholeWord ? "" : cur[..^1];
        else if (Current > 0 && Typed[Current - 1] != Words[Current - 1])
        {
            Typed.RemoveAt(Current);
            Current--;
        }
        else return;
        fixes++;
    }

    /// <summary>Takes the per-second samples and ends a timed test on the clock.</summary>
    public void Tick(double now)
    {
        if (start is not { } t0 || Finished) return;
        var stop = Timed ? Math.Min(now, t0 + Config.Amount) : now;
        while (samples.Count < (int)Math.Floor(stop - t0))
        {
            int t = samples.Count + 1;
            samples.Add((t, correctChars / 5.0 / (t / 60.0), (keys - keysAtSample) * 12.0, fixes - fixesAtSample));
            keysAtSample = keys;
            fixesAtSample = fixes;
        }
        if (Timed && now >= t0 + Config.Amount) Finish(t0 + Config.Amount);
    }

    /// <summary>Seconds left of a timed test: the whole amount before the start, never below 0.</summary>
    public double Clock(double now) =>
        start is { } t0 ? Math.Max(0, Config.Amount - ((Finished ? end : now) - t0)) : Config.Amount;

    public (double Wpm, double Raw) Speeds(double now)
    {
        var minutes = Math.Max((Finished ? end : now) - (start ?? now), 0.001) / 60;
        return (correctChars / 5.0 / minutes, keys / 5.0 / minutes);
    }

    public GameResult Result(double now)
    {
        var (wpm, raw) = Speeds(now);
        int correct = 0, incorrect = 0, extra = 0, missed = 0;
        for (int w = 0; w < Math.Min(Current + 1, Words.Count); w++)
        {
            string word = Words[w], typed = Typed[w];
            for (int i = 0; i < Math.Max(word.Length, typed.Length); i++)
                if (i < typed.Length && i < word.Length) { if (typed[i] == word[i]) correct++; else incorrect++; }
                else if (i < typed.Length) extra++;
                else if (w < Current) missed++;
        }
        var raws = samples.Select(x => x.Raw).ToList();
        double consistency = 0;
        if (raws.Count > 0 && raws.Average() > 0)
        {
            var mean = raws.Average();
            var cv = Math.Sqrt(raws.Average(r => (r - mean) * (r - mean))) / mean;
            consistency = 100 * (1 - Math.Tanh(cv + Math.Pow(cv, 3) / 3 + Math.Pow(cv, 5) / 5));
        }
        return new GameResult
        {
            Wpm = wpm, Raw = raw, Accuracy = Accuracy, Consistency = consistency,
            Seconds = (Finished ? end : now) - (start ?? now),
            Correct = correct, Incorrect = incorrect, Extra = extra, Missed = missed,
            Samples = [.. samples],
        };
    }
}
