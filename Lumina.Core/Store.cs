using System.Text.Json.Nodes;

namespace Lumina.Core;

/// <summary>A correction or shortcut: typed text (lower case) and what it becomes.</summary>
public sealed class Rule
{
    public string Original { get; set; } = "";
    public string Corrected { get; set; } = "";
    /// <summary>"user", "learned", "pending"/"observing" (watched, not applied yet) or "keep" (left as typed).</summary>
    public string Source { get; set; } = "user";
    public bool Enabled { get; set; } = true;
    public int Applied { get; set; }
    public int Kept { get; set; }
    public int Rejected { get; set; }
}

public sealed class WordEntry(long count, DateTime lastUsed, bool pinned)
{
    public long Count { get; set; } = count;
    public DateTime LastUsed { get; set; } = lastUsed;
    public bool Pinned { get; set; } = pinned;
}

/// <summary>
/// The user's memory (words, word pairs and triples, rules, blocked words, grammar mutes and
/// counters), kept in memory.json in the user folder. Every member takes <see cref="Sync"/>;
/// callers that enumerate the live collections take it themselves. Changes are written behind,
/// every 30 s and on Close.
/// </summary>
public sealed class Store
{
    public Lock Sync { get; } = new();
    public Dictionary<string, Rule> Rules { get; } = [];
    public Dictionary<string, WordEntry> Words { get; } = [];
    public HashSet<string> Blocked { get; } = [];
    public HashSet<(string Rule, string Offending)> GIgnores { get; } = [];
    /// <summary>Context ("w1" or "w1 w2", lower case) → next word → count.</summary>
    private readonly Dictionary<string, Dictionary<string, int>> ngrams = [];
    private readonly Dictionary<string, long> stats = [];

    private const int MaxContexts = 20000;
    private readonly string path;
    private readonly Timer flush;
    private bool dirty, closed;

    public Store(string? file = null)
    {
        path = file ?? Path.Combine(Paths.UserDir(), "memory.json");
        try
        {
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is { } root)
            {
                Merge(root);
                if (root["stats"] is JsonObject st)
                    foreach (var (k, v) in st) stats[k] = v!.GetValue<long>();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
                                      or InvalidOperationException or FormatException or KeyNotFoundException) { }
        dirty = false;
        flush = new Timer(_ => Flush(), null, 30_000, 30_000);
    }

    private void Touch() => dirty = true;

    // ----- rules -----

    public void SetRule(string typed, string corrected, string source, bool enabled)
    {
        lock (Sync)
        {
            // An existing rule keeps its counters, so toggling flips only the enabled flag.
            if (!Rules.TryGetValue(typed, out var r)) Rules[typed] = r = new Rule { Original = typed };
            r.Corrected = corrected;
            r.Source = source;
            r.Enabled = enabled;
            Touch();
        }
    }

    public Rule? GetRule(string typed)
    {
        lock (Sync) return Rules.GetValueOrDefault(typed);
    }

    public void DeleteRule(string typed)
    {
        lock (Sync) if (Rules.Remove(typed)) Touch();
    }

    /// <summary>A user or learned rule was carried out.</summary>
    public void RuleApplied(string typed)
    {
        lock (Sync) if (Rules.TryGetValue(typed, out var r)) { r.Applied++; Touch(); }
    }

    /// <summary>
    /// The user undid a change of <paramref name="typed"/>. A user or learned rule stays and
    /// counts the undo (true). Any other change is watched, and after
    /// <paramref name="threshold"/> undos becomes a "keep" rule.
    /// </summary>
    public bool RuleUndone(string typed, string corrected, int threshold)
    {
        lock (Sync)
        {
            Touch();
            if (Rules.TryGetValue(typed, out var r) && r.Source is "user" or "learned")
            {
                r.Rejected++;
                return true;
            }
            if (r == null || r.Source != "observing") Rules[typed] = r = new Rule { Original = typed, Corrected = corrected, Source = "observing", Enabled = false };
            r.Rejected++;
            if (r.Rejected >= threshold) r.Source = "keep";
            return false;
        }
    }

    /// <summary>
    /// The user replaced <paramref name="typed"/> by <paramref name="corrected"/> by hand. The
    /// second time the same fix is seen it becomes a learned rule (true).
    /// </summary>
    public bool ObserveCorrection(string typed, string corrected)
    {
        lock (Sync)
        {
            Touch();
            if (Rules.TryGetValue(typed, out var r) && r.Source is "user" or "learned" or "keep") return false;
            if (r == null || r.Source != "pending" || r.Corrected != corrected)
                Rules[typed] = r = new Rule { Original = typed, Corrected = corrected, Source = "pending", Enabled = false };
            r.Kept++;
            if (r.Kept < 2) return false;
            r.Source = "learned";
            r.Enabled = true;
            return true;
        }
    }

    // ----- words -----

    public void PinWord(string word)
    {
        lock (Sync)
        {
            if (Words.TryGetValue(word, out var e)) e.Pinned = true;
            else Words[word] = new WordEntry(0, DateTime.UtcNow, true);
            Blocked.Remove(word.ToLowerInvariant());
            Touch();
        }
    }

    public void DeleteWord(string word)
    {
        lock (Sync) if (Words.Remove(word)) Touch();
    }

    public void LearnWord(string word)
    {
        lock (Sync)
        {
            if (Words.TryGetValue(word, out var e)) { e.Count++; e.LastUsed = DateTime.UtcNow; }
            else Words[word] = new WordEntry(1, DateTime.UtcNow, false);
            Touch();
        }
    }

    /// <summary>The user's count for a word in any case, and whether it is pinned.</summary>
    public (long Count, bool Pinned) WordInfo(string word)
    {
        lock (Sync)
        {
            if (Words.TryGetValue(word, out var e)) return (e.Count, e.Pinned);
            foreach (var (k, v) in Words)
                if (k.Equals(word, StringComparison.OrdinalIgnoreCase)) return (v.Count, v.Pinned);
            return (0, false);
        }
    }

    public void Block(string word)
    {
        lock (Sync) if (Blocked.Add(word)) Touch();
    }

    public void Unblock(string word)
    {
        lock (Sync) if (Blocked.Remove(word)) Touch();
    }

    public bool IsBlocked(string word)
    {
        lock (Sync) return Blocked.Contains(word.ToLowerInvariant());
    }

    // ----- word pairs and triples -----

    /// <summary>Counts a pair or triple of lower-case words.</summary>
    public void LearnNgram(IReadOnlyList<string> words)
    {
        var ctx = string.Join(' ', words.Take(words.Count - 1));
        lock (Sync)
        {
            if (!ngrams.TryGetValue(ctx, out var next))
            {
                if (ngrams.Count >= MaxContexts) return;
                ngrams[ctx] = next = [];
            }
            next[words[^1]] = next.GetValueOrDefault(words[^1]) + 1;
            Touch();
        }
    }

    /// <summary>Words seen after <paramref name="context"/> ("w1" or "w1 w2"), most frequent first.</summary>
    public List<(string Word, int Count)> NextWords(string context)
    {
        lock (Sync)
            return ngrams.TryGetValue(context, out var next)
                ? [.. next.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).Select(kv => (kv.Key, kv.Value))]
                : [];
    }

    public long NgramRows()
    {
        lock (Sync) return ngrams.Values.Sum(n => (long)n.Count);
    }

    public void ClearNgrams()
    {
        lock (Sync) { ngrams.Clear(); Touch(); }
    }

    // ----- grammar mutes -----

    public void IgnoreGrammar(string rule, string offending = "")
    {
        lock (Sync) if (GIgnores.Add((rule, offending))) Touch();
    }

    public void UnignoreGrammar(string rule, string offending)
    {
        lock (Sync) if (GIgnores.Remove((rule, offending))) Touch();
    }

    // ----- counters -----

    public void Inc(string key, long n = 1)
    {
        lock (Sync) { stats[key] = stats.GetValueOrDefault(key) + n; Touch(); }
    }

    public long Stat(string key)
    {
        lock (Sync) return stats.GetValueOrDefault(key);
    }

    // ----- export, import, wipe -----

    public JsonNode ExportJson()
    {
        lock (Sync)
        {
            return new JsonObject
            {
                ["format"] = "lumina-memory",
                ["version"] = 1,
                ["exported"] = DateTime.UtcNow.ToString("o"),
                ["rules"] = new JsonArray([.. Rules.Values.Select(r => new JsonObject
                {
                    ["typed"] = r.Original, ["becomes"] = r.Corrected, ["source"] = r.Source, ["enabled"] = r.Enabled,
                    ["applied"] = r.Applied, ["kept"] = r.Kept, ["rejected"] = r.Rejected,
                })]),
                ["words"] = new JsonArray([.. Words.Select(kv => new JsonObject
                {
                    ["word"] = kv.Key, ["count"] = kv.Value.Count, ["last_used"] = kv.Value.LastUsed.ToString("o"),
                    ["pinned"] = kv.Value.Pinned,
                })]),
                ["blocked"] = new JsonArray([.. Blocked.Select(b => JsonValue.Create(b))]),
                ["ngrams"] = new JsonArray([.. ngrams.SelectMany(c => c.Value.Select(n => new JsonObject
                {
                    ["words"] = new JsonArray([.. $"{c.Key} {n.Key}".Split(' ').Select(w => JsonValue.Create(w))]),
                    ["count"] = n.Value,
                }))]),
                ["grammar_ignores"] = new JsonArray([.. GIgnores.Select(g => new JsonObject
                {
                    ["rule"] = g.Rule, ["offending"] = g.Offending,
                })]),
                ["stats"] = new JsonObject([.. stats.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))]),
            };
        }
    }

    /// <summary>
    /// Merges an export: rules overwrite by typed text, word counts and pair counts take the
    /// larger, pins, blocks and mutes are added. Counters are not imported.
    /// </summary>
    public void ImportJson(JsonNode root)
    {
        lock (Sync) { Merge(root); Touch(); }
        Flush();
    }

    private void Merge(JsonNode root)
    {
        var o = root.AsObject();
        foreach (var r in o["rules"]?.AsArray() ?? [])
        {
            var typed = r!["typed"]!.GetValue<string>();
            Rules[typed] = new Rule
            {
                Original = typed,
                Corrected = r["becomes"]?.GetValue<string>() ?? "",
                Source = r["source"]?.GetValue<string>() ?? "user",
                Enabled = r["enabled"]?.GetValue<bool>() ?? true,
                Applied = r["applied"]?.GetValue<int>() ?? 0,
                Kept = r["kept"]?.GetValue<int>() ?? 0,
                Rejected = r["rejected"]?.GetValue<int>() ?? 0,
            };
        }
        foreach (var w in o["words"]?.AsArray() ?? [])
        {
            var word = w!["word"]!.GetValue<string>();
            var count = w["count"]?.GetValue<long>() ?? 0;
            var pinned = w["pinned"]?.GetValue<bool>() ?? false;
            var used = w["last_used"]?.GetValue<string>() is { } s ? DateTime.Parse(s, null, System.Globalization.DateTimeStyles.RoundtripKind) : DateTime.UtcNow;
            if (Words.TryGetValue(word, out var e))
            {
                e.Count = Math.Max(e.Count, count);
                e.Pinned |= pinned;
            }
            else Words[word] = new WordEntry(count, used, pinned);
        }
        foreach (var b in o["blocked"]?.AsArray() ?? []) Blocked.Add(b!.GetValue<string>());
        foreach (var n in o["ngrams"]?.AsArray() ?? [])
        {
            var words = n!["words"]!.AsArray().Select(x => x!.GetValue<string>()).ToList();
            if (words.Count is < 2 or > 3) throw new FormatException("a word pair or triple");
            var ctx = string.Join(' ', words.Take(words.Count - 1));
            if (!ngrams.TryGetValue(ctx, out var next)) ngrams[ctx] = next = [];
            next[words[^1]] = Math.Max(next.GetValueOrDefault(words[^1]), n["count"]?.GetValue<int>() ?? 1);
        }
        foreach (var g in o["grammar_ignores"]?.AsArray() ?? [])
            GIgnores.Add((g!["rule"]!.GetValue<string>(), g["offending"]?.GetValue<string>() ?? ""));
    }

    /// <summary>"all": words (pinned too), pairs and triples, rules and blocked words.</summary>
    public void Wipe(string scope)
    {
        if (scope != "all") return;
        lock (Sync)
        {
            Words.Clear();
            ngrams.Clear();
            Rules.Clear();
            Blocked.Clear();
            Touch();
        }
        Flush();
    }

    private void Flush()
    {
        lock (Sync)
        {
            if (!dirty) return;
            dirty = false;
            try { Paths.WriteAtomic(path, ExportJson().ToJsonString()); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    public void Close()
    {
        if (closed) return;
        closed = true;
        flush.Dispose();
        Flush();
    }
}
