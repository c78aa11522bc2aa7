namespace Lumina.Core;

/// <summary>
/// The English word list with frequencies, the romanized languages the user types in, and the
/// user's own words and word pairs from the store (read live, never cached).
/// </summary>
public sealed class Lexicon(Store store, Settings s)
{
    public ManualResetEventSlim Ready { get; } = new();

    /// <summary>Lower-case word → (the list's own form, frequency).</summary>
    private Dictionary<string, (string Form, long Count)> words = [];
    private string[] sorted = [];
    private HashSet<string> roman = [];
    private string romanKey = "";

    /// <summary>Reads english.txt ("word count" per line, beside the program). Ready is set even when that fails.</summary>
    public void Load(string? file = null)
    {
        try
        {
            var map = new Dictionary<string, (string, long)>();
            foreach (var line in File.ReadLines(file ?? Path.Combine(AppContext.BaseDirectory, "english.txt")))
            {
                var sp = line.LastIndexOf(' ');
                if (sp > 0 && long.TryParse(line.AsSpan(sp + 1), out var n))
                    map.TryAdd(line[..sp].ToLowerInvariant(), (line[..sp], n));
            }
            words = map;
            sorted = [.. map.Keys.Order(StringComparer.Ordinal)];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        finally
        {
            RefreshLanguages();
            Ready.Set();
        }
    }

    /// <summary>Takes up the romanized words of S.Languages; nothing to do while the set is unchanged.</summary>
    public void RefreshLanguages()
    {
        var key = string.Join(',', s.Languages.Order());
        if (key == romanKey) return;
        roman = [.. s.Languages.SelectMany(l => Romanized.Lexicons.GetValueOrDefault(l) ?? [])];
        romanKey = key;
    }

    public bool InList(string word) => words.ContainsKey(word.ToLowerInvariant());

    /// <summary>A word of the list, a pinned word, or one the user typed LearnThreshold times.</summary>
    public bool IsKnown(string word)
    {
        if (InList(word)) return true;
        var (count, pinned) = store.WordInfo(word);
        return pinned || count >= s.LearnThreshold;
    }

    /// <summary>A word of one of the romanized languages the user turned on.</summary>
    public bool IsRomanized(string word) => roman.Contains(word.ToLowerInvariant());

    /// <summary>
    /// Words that start with <paramref name="prefix"/>, ranked by frequency plus the user's own
    /// use, weighed by the letters they save; never a blocked word.
    /// </summary>
    public List<string> Complete(string prefix, int max)
    {
        var low = prefix.ToLowerInvariant();
        var score = new Dictionary<string, (string Form, double Score)>();
        int i = Array.BinarySearch(sorted, low, StringComparer.Ordinal);
        for (i = i < 0 ? ~i : i; i < sorted.Length && sorted[i].StartsWith(low, StringComparison.Ordinal); i++)
            if (sorted[i].Length > low.Length)
                score[sorted[i]] = (words[sorted[i]].Form, (double)words[sorted[i]].Count);
        lock (store.Sync)
            foreach (var (w, e) in store.Words)
            {
                var lw = w.ToLowerInvariant();
                if (lw.Length <= low.Length || !lw.StartsWith(low, StringComparison.Ordinal)) continue;
                // A word of the user's own is offered once it counts as known, so a typo typed once is not.
                if (!score.ContainsKey(lw) && !e.Pinned && e.Count < s.LearnThreshold) continue;
                var (form, sc) = score.GetValueOrDefault(lw, (w, 0));
                score[lw] = (form, sc + e.Count * UserWeight + (e.Pinned ? UserWeight : 0));
            }
        return [.. score.Where(kv => !store.IsBlocked(kv.Key))
            .OrderByDescending(kv => kv.Value.Score * (kv.Key.Length - low.Length)).ThenBy(kv => kv.Key)
            .Take(max).Select(kv => kv.Value.Form)];
    }

    /// <summary>One use of a word by the user counts like this many uses in the list.</summary>
    private const double UserWeight = 20_000;

    /// <summary>Spelling candidates, the closest first (one edit, then two), then the most frequent.</summary>
    public List<string> Suggest(string word, int max, int maxEdits = 2)
    {
        var low = word.ToLowerInvariant();
        var one = Edits(low).ToHashSet();
        var found = Known(one);
        if (found.Count == 0 && maxEdits > 1 && low.Length > 3)
            found = Known(one.SelectMany(Edits));
        return [.. found.Take(max)];
    }

    private List<string> Known(IEnumerable<string> cands) =>
        [.. cands.Distinct().Where(c => words.ContainsKey(c) && !store.IsBlocked(c))
            .OrderByDescending(c => words[c].Count).Select(c => words[c].Form)];

    private static IEnumerable<string> Edits(string w)
    {
        const string letters = "abcdefghijklmnopqrstuvwxyz'";
        for (int i = 0; i <= w.Length; i++)
        {
            if (i < w.Length) yield return w.Remove(i, 1);
            if (i < w.Length - 1) yield return w[..i] + w[i + 1] + w[i] + w[(i + 2)..];
            foreach (var c in letters)
            {
                if (i < w.Length && c != w[i]) yield return w[..i] + c + w[(i + 1)..];
                yield return w.Insert(i, c.ToString());
            }
        }
    }

    /// <summary>
    /// The autocorrection of an unknown word, graded by Aggressiveness: careful takes one edit
    /// and a clear winner, balanced the likeliest word one edit away (two for long words), bold
    /// two edits away from five letters.
    /// Null when the word is known, protected or has no candidate.
    /// </summary>
    public string? Correct(string word)
    {
        if (word.Length < 2 || !word.All(c => char.IsLetter(c) || c == '\'') || IsKnown(word)
            || (s.MixedSafe && IsRomanized(word)) || (word.Length > 1 && word.All(char.IsUpper)))
            return null;
        int edits = s.Aggressiveness switch { "aggressive" when word.Length >= 5 => 2, "balanced" when word.Length >= 7 => 2, _ => 1 };
        var cands = Suggest(word, 2, edits);
        if (cands.Count == 0) return null;
        if (s.Aggressiveness == "conservative" && cands.Count > 1
            && words[cands[0].ToLowerInvariant()].Count < 10 * words[cands[1].ToLowerInvariant()].Count)
            return null;
        return char.IsUpper(word[0]) ? char.ToUpperInvariant(cands[0][0]) + cands[0][1..] : cands[0];
    }

    /// <summary>Words that followed the last one or two words, from the user's pairs and triples.</summary>
    public List<string> Next(IReadOnlyList<string> prev, int max)
    {
        var result = new List<string>();
        if (prev.Count >= 2) result.AddRange(store.NextWords($"{prev[^2]} {prev[^1]}".ToLowerInvariant()).Select(n => n.Word));
        if (prev.Count >= 1) result.AddRange(store.NextWords(prev[^1].ToLowerInvariant()).Select(n => n.Word));
        return [.. result.Distinct().Where(w => !store.IsBlocked(w)).Take(max)];
    }

    /// <summary>A phrase the user typed often after <paramref name="word"/>: each next word seen at least twice.</summary>
    public string? Phrase(string word)
    {
        var parts = new List<string> { word.ToLowerInvariant() };
        while (parts.Count < 4)
        {
            var ctx = parts.Count >= 2 ? $"{parts[^2]} {parts[^1]}" : parts[^1];
            var next = store.NextWords(ctx);
            if (next.Count == 0 || next[0].Count < 2) break;
            parts.Add(next[0].Word);
        }
        return parts.Count >= 3 ? string.Join(' ', parts.Skip(1)) : null;
    }
}
