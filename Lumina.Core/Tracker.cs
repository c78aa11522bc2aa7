namespace Lumina.Core;

/// <summary>What the suggestion pill shows. Mode: "prefix", "next", "phrase", "line" or "fix".</summary>
public sealed record View(string Mode, IReadOnlyList<string> Items, int Sel, string Prefix, Fix? Fix);

/// <summary>A grammar fix offered in the pill; Start is absolute (Trimmed + index in Line).</summary>
public sealed record Fix(int Start, string Original, string Replacement, string Color, int Seq);

/// <summary>An edit at the caret: erase Backspaces characters, then type Text and Trailing.</summary>
public sealed record SpanEdit(int Backspaces, string Text, string Trailing);

/// <summary>
/// The model of the line being typed. The keyboard engine feeds it keys; it answers with the
/// edit to carry out (the key is then swallowed) and queues the events it raises.
/// </summary>
public sealed class Tracker(Settings s, Store store, Lexicon lex)
{
    private const int MaxLine = 2000;
    private static readonly char[] Ends = ['.', '!', '?'];

    public string Line { get; private set; } = "";
    public int Trimmed { get; private set; }
    public int Seq { get; private set; }
    public int SentStart { get; private set; }
    public View? View { get; private set; }

    /// <summary>The word in progress: the word characters at the end of the line.</summary>
    public string Word
    {
        get
        {
            int i = Line.Length;
            while (i > 0 && IsWordChar(Line[i - 1])) i--;
            return Line[i..];
        }
    }

    private readonly List<(string Kind, Dictionary<string, object?> Data)> events = [];
    /// <summary>The last fix, while nothing has been typed after it (absolute start).</summary>
    private (int Start, string Typed, string Corrected, string Boundary)? lastFix;
    /// <summary>The last finished word, and the one the user erased after finishing it.</summary>
    private (int Start, string Text)? lastWord, erased;

    public static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c is '\'' or '’';

    /// <summary>Hands over the events raised since the last call.</summary>
    public List<(string Kind, Dictionary<string, object?> Data)> TakeEvents()
    {
        var list = events.ToList();
        events.Clear();
        return list;
    }

    private void Raise(string kind, Dictionary<string, object?> data) => events.Add((kind, data));

    private void SetLine(string line)
    {
        if (line.Length > MaxLine)
        {
            int cut = line.Length - MaxLine / 2;
            Trimmed += cut;
            SentStart = Math.Max(0, SentStart - cut);
            line = line[cut..];
        }
        Line = line;
        SentStart = Math.Min(SentStart, Line.Length);
        Seq++;
    }

    // ----- keys -----

    /// <summary>A typed character. A non-null edit replaces the key.</summary>
    public SpanEdit? Type(char c)
    {
        lastFix = null;
        if (IsWordChar(c))
        {
            // Right after . ! or ? the word goes on (google.com, e.g.): no sentence ended there.
            if (SentStart == Line.Length && Line.Length > 0 && Ends.Contains(Line[^1])) SentStart = Math.Max(0, sentBefore - Trimmed);
            SetLine(Line + c);
            ShowCompletions();
            return null;
        }
        var word = Word;
        int start = Trimmed + Line.Length - word.Length;
        // One letter typed right after a full stop (e.g., U.S.): the full stop after it is the abbreviation's.
        bool abbreviation = c == '.' && word.Length == 1 && start - Trimmed > 0 && Line[start - Trimmed - 1] == '.';
        var (final, fixedWord) = word.Length > 0 ? FinishWord(word, start) : (word, false);
        var boundary = c.ToString();
        SetLine(Line[..^word.Length] + final + boundary);
        // A grammar fix offered at a sentence end stays offered over the spaces typed after it.
        if (c != ' ' || View?.Mode != "fix") View = null;
        if (c is '\n' || (Ends.Contains(c) && !abbreviation))
        {
            if (c != '\n')
                Raise("sentence_end", new() { ["text"] = Line[SentStart..], ["offset"] = Trimmed + SentStart, ["seq"] = Seq });
            sentBefore = Trimmed + SentStart;
            SentStart = Line.Length;
            sentenceSeen = true;
            recent.Clear();
        }
        else if (c == ' ' && word.Length > 0) ShowNext(final);
        if (final == word) return null;
        lastFix = fixedWord ? (start, word, final, boundary) : null;
        return new SpanEdit(word.Length, final, boundary);
    }

    private bool sentenceSeen;
    /// <summary>Where the sentence began before the last end mark (absolute).</summary>
    private int sentBefore;
    private readonly List<string> recent = [];

    /// <summary>
    /// Learns a finished word and gives what it becomes (a rule, an autocorrection, a capital),
    /// and whether a rule or an autocorrection changed it.
    /// </summary>
    private (string Final, bool Fixed) FinishWord(string word, int start)
    {
        var low = word.ToLowerInvariant();
        // Capitals only where the tracker saw the sentence begin: after a reset the text before
        // the caret is unknown.
        bool first = sentenceSeen && (start - Trimmed <= SentStart || Line[SentStart..(start - Trimmed)].Trim().Length == 0);
        string final = word;
        var rule = store.GetRule(low);
        if (rule is { Enabled: true, Source: "user" or "learned" })
        {
            final = char.IsUpper(word[0]) && rule.Corrected.Length > 0 ? char.ToUpperInvariant(rule.Corrected[0]) + rule.Corrected[1..] : rule.Corrected;
            store.RuleApplied(low);
        }
        else if (s.Autocorrect && rule?.Source != "keep" && lex.Ready.IsSet && lex.Correct(word) is { } fix)
            final = fix;
        bool fixedWord = final != word;
        if (fixedWord)
        {
            store.Inc("fixes");
            Raise("fix", new() { ["original"] = word, ["corrected"] = final });
        }
        if (s.FixStandaloneI && final is "i" or "i'm" or "i'll" or "i've" or "i'd")
            final = "I" + final[1..];
        if (s.AutoCapitalize && first && final.Length > 0 && char.IsLower(final[0]))
            final = char.ToUpperInvariant(final[0]) + final[1..];

        if (erased is { } e && e.Start == start && s.LearnCorrections && !e.Text.Equals(final, StringComparison.OrdinalIgnoreCase)
            && !lex.IsKnown(e.Text) && lex.IsKnown(final) && store.ObserveCorrection(e.Text.ToLowerInvariant(), final))
            Raise("learned_rule", new() { ["original"] = e.Text.ToLowerInvariant(), ["corrected"] = final });
        erased = null;
        lastWord = (start, final);
        foreach (var w in final.Split(' ', StringSplitOptions.RemoveEmptyEntries)) Learn(w);
        return (final, fixedWord);
    }

    /// <summary>Counts the word and, when Learn is on, remembers it and its pair and triple (never numbers).</summary>
    private void Learn(string word)
    {
        store.Inc("words");
        if (!s.Learn || !word.Any(char.IsLetter) || word.Any(char.IsDigit))
        {
            recent.Clear();
            return;
        }
        store.LearnWord(word == word.ToLowerInvariant() || Py.IsLower(word[1..]) ? word.ToLowerInvariant() : word);
        recent.Add(word.ToLowerInvariant());
        if (recent.Count > 3) recent.RemoveAt(0);
        if (recent.Count >= 2) store.LearnNgram(recent[^2..]);
        if (recent.Count >= 3) store.LearnNgram(recent[^3..]);
    }

    /// <summary>
    /// Backspace (Ctrl: the spaces and the word before the caret, as editors do; the line is
    /// forgotten where the editor's choice is not known). Right after a fix it undoes the fix instead.
    /// </summary>
    public SpanEdit? Backspace(bool ctrl = false)
    {
        if (lastFix is { } f && s.BackspaceUndo && Trimmed + Line.Length == f.Start + f.Corrected.Length + f.Boundary.Length)
        {
            lastFix = null;
            SetLine(Line[..(f.Start - Trimmed)] + f.Typed + f.Boundary);
            View = null;
            bool kept = store.RuleUndone(f.Typed.ToLowerInvariant(), f.Corrected, s.RejectThreshold);
            store.Inc("undos");
            Raise("undo", new() { ["original"] = f.Typed, ["kept_rule"] = kept });
            return new SpanEdit(f.Corrected.Length + f.Boundary.Length, f.Typed, f.Boundary);
        }
        lastFix = null;
        if (Line.Length == 0) return null;
        int keep = Line.Length - 1;
        if (ctrl)
        {
            var rest = Line.TrimEnd(' ');
            for (keep = rest.Length; keep > 0 && IsWordChar(rest[keep - 1]); keep--) { }
            if (keep == rest.Length && keep > 0)
            {
                Reset();
                return null;
            }
        }
        SetLine(Line[..keep]);
        if (lastWord is { } w && Trimmed + Line.Length <= w.Start)
        {
            erased = w;
            lastWord = null;
        }
        if (Word.Length > 0) ShowCompletions();
        else View = null;
        return null;
    }

    // ----- the pill -----

    private void ShowCompletions()
    {
        var word = Word;
        View = null;
        if (!s.Suggestions || word.Length < s.MinChars || !lex.Ready.IsSet || !word.Any(char.IsLetter)) return;
        var items = lex.Complete(word, s.MaxCandidates)
            .Select(w => char.IsUpper(word[0]) ? char.ToUpperInvariant(w[0]) + w[1..] : w).ToList();
        if (items.Count > 0) View = new View("prefix", items, 0, word, null);
    }

    private void ShowNext(string word)
    {
        if (!s.Suggestions) return;
        if (s.PhraseMemory && lex.Phrase(word) is { } phrase) View = new View("phrase", [phrase], 0, "", null);
        else if (s.NextWord && recent.Count > 0 && lex.Next(recent, s.MaxCandidates) is { Count: > 0 } next)
            View = new View("next", next, 0, "", null);
    }

    public void Select(int idx)
    {
        if (View != null && idx >= 0 && idx < View.Items.Count) View = View with { Sel = idx };
    }

    /// <summary>Moves the highlight by <paramref name="delta"/>, wrapping around.</summary>
    public void Move(int delta)
    {
        if (View is { Items.Count: > 0 } v) View = v with { Sel = ((v.Sel + delta) % v.Items.Count + v.Items.Count) % v.Items.Count };
    }

    public void Dismiss() => View = null;

    /// <summary>The edit for the highlighted item; the model already holds its result.</summary>
    public SpanEdit? OnAccept()
    {
        if (View is not { Items.Count: > 0 } v) return null;
        var item = v.Items[Math.Clamp(v.Sel, 0, v.Items.Count - 1)];
        View = null;
        lastFix = null;
        if (v.Mode == "fix" && v.Fix is { } fix)
        {
            var edit = MakeSpanEdit(fix.Start, fix.Original, item);
            if (edit != null)
                Raise("grammar_fix", new() { ["start"] = fix.Start, ["original"] = fix.Original, ["replacement"] = item, ["seq"] = Seq });
            return edit;
        }
        var word = v.Mode == "prefix" ? Word : "";
        var trailing = v.Mode != "line" && s.SpaceAfterAccept ? " " : "";
        int start = Trimmed + Line.Length - word.Length;
        SetLine(Line[..^word.Length] + item + trailing);
        store.Inc("accepts");
        store.Inc("saved", Math.Max(0, item.Length + trailing.Length - word.Length));
        if (trailing.Length > 0 && v.Mode != "line")
        {
            foreach (var w in item.Split(' ', StringSplitOptions.RemoveEmptyEntries)) Learn(w);
            lastWord = (start, item);
            ShowNext(item.Split(' ')[^1]);
        }
        return item.StartsWith(word, StringComparison.Ordinal)
            ? new SpanEdit(0, item[word.Length..], trailing)
            : new SpanEdit(word.Length, item, trailing);
    }

    /// <summary>Offers a grammar fix in the pill; false when the text changed since <paramref name="seq"/>.</summary>
    public bool SetFixSuggestion(int start, string original, string replacement, string color, int seq)
    {
        if (seq != Seq || !Holds(start, original)) return false;
        View = new View("fix", [replacement], 0, "", new Fix(start, original, replacement, color, seq));
        return true;
    }

    /// <summary>Offers a whole line from the AI; only while nothing changed, no word is in progress and no pill shows.</summary>
    public bool SetLineSuggestion(string text, int seq)
    {
        if (seq != Seq || Word.Length > 0 || View != null || text.Trim().Length == 0) return false;
        View = new View("line", [text], 0, "", null);
        return true;
    }

    private bool Holds(int start, string original)
    {
        int i = start - Trimmed;
        return i >= 0 && i + original.Length <= Line.Length && string.CompareOrdinal(Line, i, original, 0, original.Length) == 0;
    }

    /// <summary>
    /// Replaces <paramref name="original"/> at absolute <paramref name="start"/>; null when the
    /// line no longer holds it there. The model takes the change at once.
    /// </summary>
    public SpanEdit? MakeSpanEdit(int start, string original, string replacement)
    {
        if (!Holds(start, original)) return null;
        int i = start - Trimmed;
        var trailing = Line[(i + original.Length)..];
        var edit = new SpanEdit(Line.Length - i, replacement, trailing);
        if (SentStart > i) SentStart = Math.Max(i, SentStart + replacement.Length - original.Length);
        SetLine(Line[..i] + replacement + trailing);
        View = null;
        lastFix = null;
        return edit;
    }

    /// <summary>Text the program typed itself (voice), taken in as if typed.</summary>
    public void Absorb(string text)
    {
        SetLine(Line + text);
        int end = Line.LastIndexOfAny(['.', '!', '?', '\n']);
        if (end >= 0)
        {
            SentStart = Math.Max(SentStart, end + 1);
            sentenceSeen = true;
        }
        View = null;
        lastFix = null;
    }

    public void Reset()
    {
        Trimmed = 0;
        SentStart = 0;
        View = null;
        lastFix = null;
        lastWord = erased = null;
        sentenceSeen = false;
        recent.Clear();
        SetLine("");
    }
}
