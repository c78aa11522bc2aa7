using System.Text.RegularExpressions;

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
    /// <summary>The lower-case list words by length.</summary>
    private ILookup<int, string> byLength = Array.Empty<string>().ToLookup(w => w.Length);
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
            byLength = map.Keys.ToLookup(w => w.Length);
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

    /// <summary>
    /// A word of the list or a regular inflected form of one, a contraction or possessive of a
    /// known word (they're, isn't, Anna's, students'), a pinned word, or one the user typed
    /// LearnThreshold times.
    /// </summary>
    public bool IsKnown(string word)
    {
        if (InList(word) || IsInflected(word.ToLowerInvariant())) return true;
        var (count, pinned) = store.WordInfo(word);
        if (pinned || count >= s.LearnThreshold) return true;
        int ap = word.LastIndexOfAny(['\'', '’']);
        if (ap <= 0) return false;
        var (stem, end) = (word[..ap], word[(ap + 1)..].ToLowerInvariant());
        return (end is "" or "s" or "re" or "ll" or "ve" or "m" or "d" or "t" && IsKnown(stem))
               || (end == "t" && stem.EndsWith('n') && IsKnown(stem[..^1]));
    }

    private static readonly string[] Endings = ["s", "es", "ies", "ed", "ied", "ing", "er", "est", "ly"];
    private static readonly string[] Verbal = ["ed", "ing", "er", "est"];
    /// <summary>One syllable that ends consonant, vowel, consonant: its last letter doubles (stop, stopped).</summary>
    private static readonly Regex Cvc = new("^[^aeiou]*[aeiou][^aeiouwxy]$", RegexOptions.CultureInvariant);

    /// <summary>
    /// A list word with -s, -es, -ies, -ed, -d, -ied, -ing, -er, -est or -ly, with the doubled
    /// consonant (stopped) and the dropped e (making); not where the rule wants the other form (stoped, makeing, flys),
    /// nor where the list spells the ending the other way and holds no other ending of this stem.
    /// </summary>
    private bool IsInflected(string w)
    {
        foreach (var end in Endings)
        {
            if (w.Length < end.Length + 2 || !w.EndsWith(end, StringComparison.Ordinal)) continue;
            var stem = w[..^end.Length];
            if (end != "ing" && stem[^1] == 'y' && !"aeiou".Contains(stem[^2])) continue;   // flies, not flys
            if (end is "ies" or "ied" ? words.ContainsKey(stem + "y")
                : end is "s" or "es" or "ly" ? words.ContainsKey(stem) && !(end == "s" && stem.EndsWith('s'))
                  && !(end == "ly" && stem.EndsWith('e') && words.ContainsKey(stem[..^1] + end))   // truly, not truely
                : (words.ContainsKey(stem + "e")
                   || (words.ContainsKey(stem) && !Cvc.IsMatch(stem) && (!stem.EndsWith('e') || stem.EndsWith("ee")))
                   || (stem[^1] == stem[^2] && Cvc.IsMatch(stem[..^1]) && words.ContainsKey(stem[..^1])))
                  // occurred and coming, not occured and comming; coped stands beside copped, as the list holds coping.
                  && (!words.ContainsKey(stem[^1] == stem[^2] ? stem[..^1] + end : stem + stem[^1] + end)
                      || Verbal.Any(e => e != end && words.ContainsKey(stem + e))))
                return true;
        }
        return false;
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
                score[sorted[i]] = (words[sorted[i]].Form, words[sorted[i]].Count);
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
        var found = Near(low, 1);
        if (found.Count == 0 && maxEdits > 1 && low.Length > 3)
            found = Near(low, 2);
        return [.. found.Take(max)];
    }

    /// <summary>The list words (never a blocked one) at most <paramref name="k"/> edits from <paramref name="w"/>, the most frequent first.</summary>
    private List<string> Near(string w, int k)
    {
        // An edit changes the count of at most one letter each way: words whose letters differ more are never near.
        var have = new int[128];
        foreach (var ch in w) have[ch & 127]++;
        var near = new List<string>();
        for (int n = w.Length - k; n <= w.Length + k; n++)
            foreach (var c in byLength[n])
            {
                int extra = 0;
                foreach (var ch in c) if (--have[ch & 127] < 0) extra++;
                foreach (var ch in c) have[ch & 127]++;
                if (Math.Max(extra, w.Length - c.Length + extra) <= k && Within(w, c, k) && !store.IsBlocked(c)) near.Add(c);
            }
        return [.. near.OrderByDescending(c => words[c].Count).ThenBy(c => c, StringComparer.Ordinal).Select(c => words[c].Form)];
    }

    /// <summary>
    /// Whether <paramref name="a"/> and <paramref name="b"/> are at most <paramref name="k"/>
    /// edits apart: a letter left out, added or changed, or two side by side swapped.
    /// </summary>
    private static bool Within(string a, string b, int k)
    {
        Span<int> before = stackalloc int[b.Length + 1], prev = stackalloc int[b.Length + 1], cur = stackalloc int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) prev[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            int least = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int d = Math.Min(Math.Min(prev[j], cur[j - 1]) + 1, prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1]) d = Math.Min(d, before[j - 2] + 1);
                cur[j] = d;
                least = Math.Min(least, d);
            }
            if (least > k) return false;
            var done = before;
            before = prev;
            prev = cur;
            cur = done;
        }
        return prev[b.Length] <= k;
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
