using System.Text.RegularExpressions;

namespace Lumina.Core;

/// <summary>One finding: <c>text[Start..End] == Original</c>; an empty Replacement deletes it.</summary>
public sealed class Issue
{
    public int Start { get; init; }
    public int End { get; init; }
    public string Original { get; init; } = "";
    public string Replacement { get; init; } = "";
    public string Rule { get; init; } = "";
    public string Category { get; init; } = "";
    public string Title { get; init; } = "";
    public string Message { get; init; } = "";
    public string CtxBefore { get; init; } = "";
    public string CtxAfter { get; init; } = "";
    public (string Bad, string Good) Example { get; init; } = ("", "");
    public List<string> Alternatives { get; init; } = [];
}

public static class GrammarInfo
{
    /// <summary>Category key → name and colour, in display order.</summary>
    public static readonly IReadOnlyDictionary<string, (string Name, string Color)> Categories =
        new Dictionary<string, (string, string)>
        {
            ["grammar"] = ("Grammar", "#FF6B7A"),
            ["spelling"] = ("Spelling", "#FF453A"),
            ["punctuation"] = ("Punctuation", "#FFB340"),
            ["clarity"] = ("Clarity", "#64D2FF"),
        };

    /// <summary>Rule → category, name, and why it matters.</summary>
    public static readonly IReadOnlyDictionary<string, (string Category, string Name, string Why)> Info =
        new Dictionary<string, (string, string, string)>
        {
            // Check and Make index this table by rule, so each rule used by a pattern or by
            // spelling needs an entry here.
            ["confusable"] = ("grammar", "Confused words", "These words sound alike but mean different things."),
            ["agreement"] = ("grammar", "Subject–verb agreement", "He, she and it take “doesn't”, not “don't”."),
            ["contraction"] = ("grammar", "Missing apostrophe", "A contraction needs its apostrophe."),
            ["verb_form"] = ("grammar", "Verb form", "After could, should, would and must comes “have”, not “of”."),
            ["a_an"] = ("grammar", "A or an", "Use “an” before a vowel sound."),
            ["capitalization"] = ("grammar", "Capitalization", "Sentences and the word “I” start with a capital letter."),
            ["spelling"] = ("spelling", "Spelling", "This word isn't in the dictionary or your personal memory."),
            ["spacing"] = ("punctuation", "Spacing", "One space between words, none before a comma or full stop."),
            ["repeated_marks"] = ("punctuation", "Repeated marks", "One mark is enough."),
            ["question_mark"] = ("punctuation", "Missing question mark", "A question ends with a question mark."),
            ["wordy"] = ("clarity", "Wordy phrase", "A shorter phrase says the same thing."),
        };
}

/// <summary>What the checker needs from the lexicon.</summary>
public sealed class LexiconForGrammar(Lexicon lex)
{
    public bool Ready => lex.Ready.IsSet;

    /// <summary>A known word: the lexicon holds the one rule for inflections, contractions and possessives.</summary>
    public bool IsWord(string word) => lex.IsKnown(word);

    public bool IsRomanized(string word) => lex.IsRomanized(word);
    public List<string> Suggest(string word, int max) => lex.Suggest(word, max);
}

/// <summary>What the checker needs from the user's memory, read live.</summary>
public sealed class StoreForGrammar(Store store)
{
    public bool IsMuted(string rule, string original)
    {
        // A ("rule", "") entry mutes the whole rule; a (rule, original) entry mutes only that
        // text.
        lock (store.Sync) return store.GIgnores.Contains((rule, "")) || store.GIgnores.Contains((rule, original));
    }

    /// <summary>A word the user pinned or kept as typed (learned words are known to the lexicon).</summary>
    public bool IsPersonal(string word) =>
        store.WordInfo(word).Pinned || store.GetRule(word.ToLowerInvariant())?.Source == "keep";
}

public sealed class SettingsForGrammar(Settings s)
{
    /// <summary>
    /// A category missing from the settings counts as on.
    /// </summary>
    public bool CategoryOn(string category) => s.GrammarCategories.GetValueOrDefault(category, true);
}

/// <summary>
/// Checks English text by rule: grammar, spelling, punctuation and clarity. Deterministic and
/// quick, as it runs on the UI thread after each sentence and each fix.
/// </summary>
public sealed class GrammarChecker(LexiconForGrammar lex, StoreForGrammar store, SettingsForGrammar settings)
{
    /// <summary>A rule as a pattern. Edge patterns look at the text's start and end, checked only with checkTrailing.</summary>
    private sealed record Pattern(string Rule, Regex Re, Func<Match, string> Fix, string Title, string Message, (string, string) Example, bool Edge = false);

    /// <summary>
    /// IgnoreCase is shared by most patterns; the capitalization patterns leave it out because
    /// there the case is the thing being checked.
    /// </summary>
    private const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    private static readonly Dictionary<string, string> Contractions = new()
    {
        ["dont"] = "don't", ["doesnt"] = "doesn't", ["didnt"] = "didn't", ["cant"] = "can't", ["wont"] = "won't",
        ["isnt"] = "isn't", ["arent"] = "aren't", ["wasnt"] = "wasn't", ["werent"] = "weren't", ["havent"] = "haven't",
        ["hasnt"] = "hasn't", ["couldnt"] = "couldn't", ["wouldnt"] = "wouldn't", ["shouldnt"] = "shouldn't",
        ["im"] = "I'm", ["ive"] = "I've", ["youre"] = "you're", ["theyre"] = "they're", ["thats"] = "that's",
    };
    private static readonly Dictionary<string, string> Wordy = new()
    {
        ["in order to"] = "to", ["due to the fact that"] = "because", ["at this point in time"] = "now",
        ["in spite of the fact that"] = "although", ["for the purpose of"] = "for", ["is able to"] = "can",
        ["are able to"] = "can", ["each and every"] = "every", ["in the event that"] = "if",
        ["at the present time"] = "now", ["in the near future"] = "soon", ["a large number of"] = "many",
    };

    /// <summary>
    /// Two patterns can report the same span, as agreement and contraction both match "dont" after
    /// "she". The stable sort in Check then keeps the one listed first, so their order here decides
    /// which fix wins.
    /// </summary>
    private static readonly Pattern[] Patterns =
    [
        new("confusable", new(@"\b(?:their|there)(?=\s+(?:going|coming|not|always|never|gonna|\w+ing)\b)", Opt),
            _ => "they're", "Did you mean “they're”?", "“They're” is short for “they are”.", ("Their going home.", "They're going home.")),
        new("confusable", new(@"\byour(?=\s+(?:welcome|right|wrong|going|not|so|very|always)\b)", Opt),
            _ => "you're", "Did you mean “you're”?", "“You're” is short for “you are”.", ("Your welcome.", "You're welcome.")),
        new("confusable", new(@"\bits(?=\s+(?:a|an|the|not|been|going|time|ok|okay|fine)\b)", Opt),
            _ => "it's", "Did you mean “it's”?", "“It's” is short for “it is”; “its” means belonging to it.", ("Its a good day.", "It's a good day.")),
        new("agreement", new(@"(?<=\b(?:he|she|it|this|that)\s+)(?:dont|don't|don’t)\b", Opt),
            _ => "doesn't", "Use “doesn't”", "With he, she or it, the verb takes -s: “doesn't”.", ("She dont like it.", "She doesn't like it.")),
        new("verb_form", new(@"(?<=\b(?:could|should|would|must|might)\s+)of\b", Opt),
            _ => "have", "Use “have”", "“Could of” is how “could've” sounds, not how it is written.", ("I could of known.", "I could have known.")),
        new("a_an", new(@"\ba(?=\s+(?!one\b|once\b|eu)[aeio]\w)", Opt),
            _ => "an", "Use “an”", "“An” comes before a word that starts with a vowel sound.", ("a apple", "an apple")),
        new("contraction", new(@"\b(?:dont|doesnt|didnt|cant|wont|isnt|arent|wasnt|werent|havent|hasnt|couldnt|wouldnt|shouldnt|im|ive|youre|theyre|thats)\b", Opt),
            m => Contractions[m.Value.ToLowerInvariant()], "Add the apostrophe", "This contraction is missing its apostrophe.", ("I dont know.", "I don't know.")),
        new("capitalization", new(@"(?<![\w'’])i(?![\w'’-])", RegexOptions.CultureInvariant),
            _ => "I", "Capitalize “I”", "The word “I” is always written with a capital.", ("i think so.", "I think so.")),
        new("capitalization", new(@"(?<=[.!?]\s+)(?<!\.\w\.\s+)[a-z]\w*", RegexOptions.CultureInvariant),
            m => char.ToUpperInvariant(m.Value[0]) + m.Value[1..], "Start with a capital", "A sentence starts with a capital letter.", ("the end.", "The end.")),
        new("spacing", new(@"(?<=\S) {2,}(?=\S)", Opt),
            _ => " ", "Extra space", "There is more than one space here.", ("two  spaces", "two spaces")),
        new("spacing", new(@"(?<=\w) +(?=[,.;:!?](?:\s|$))", Opt),
            _ => "", "Space before punctuation", "No space goes before a comma, full stop or other mark.", ("Hi , there", "Hi, there")),
        new("repeated_marks", new(@"([!?,;:])\1+|\.{4,}|(?<!\.)\.\.(?!\.)", Opt),
            m => m.Value[..1] is "." && m.Value.Length >= 4 ? "..." : m.Value[..1], "Repeated mark", "The mark is typed more than once.", ("Really!!", "Really!")),
        new("question_mark", new(@"(?<=(?:^\s*|[.!?]\s+)(?:what|why|how|when|where|who|which|is|are|do|does|did|can|could|would|will|should)\b[^.!?]*)\.(?=\s*$|\s+[A-Z])", Opt),
            _ => "?", "Missing question mark", "This sentence asks a question.", ("How are you.", "How are you?")),
        new("wordy", new(@"\b(?:" + string.Join('|', Wordy.Keys) + @")\b", Opt),
            m => Match(m.Value, Wordy[m.Value.ToLowerInvariant()]), "Say it shorter", "A shorter phrase says the same thing.", ("in order to win", "to win")),
        new("spacing", new(@"^ {2,}| {2,}$", Opt),
            _ => " ", "Extra space", "There is more than one space here.", ("", ""), Edge: true),
        new("capitalization", new(@"(?<=^\s*)[a-z]\w*", RegexOptions.CultureInvariant),
            m => char.ToUpperInvariant(m.Value[0]) + m.Value[1..], "Start with a capital", "A sentence starts with a capital letter.", ("the end.", "The end."), Edge: true),
    ];

    /// <summary>
    /// A word starts with a letter and may hold apostrophes. Digits and hyphens split words, so
    /// "e-mail" is checked as "e" and "mail".
    /// </summary>
    private static readonly Regex WordRe = new(@"[\p{L}][\p{L}'’]*", RegexOptions.CultureInvariant);

    /// <summary>
    /// Issues in text order, none overlapping. <paramref name="checkTrailing"/> also checks the
    /// edges of the text, where it is known to begin a sentence (a typed sentence after another):
    /// its first capital and the spacing before and after it. A selection, or a line typed after
    /// the caret moved, may start mid-sentence, so its edges are left alone.
    /// </summary>
    public List<Issue> Check(string text, bool checkTrailing)
    {
        var found = new List<Issue>();
        foreach (var p in Patterns)
        {
            // Every Pattern.Rule must be a key in GrammarInfo.Info, or this lookup throws.
            if ((p.Edge && !checkTrailing) || !settings.CategoryOn(GrammarInfo.Info[p.Rule].Category)) continue;
            foreach (Match m in p.Re.Matches(text))
            {
                // These fixes carry no letters or already set their own case, so the original's
                // capital is not copied onto them.
                var repl = p.Rule is "capitalization" or "repeated_marks" or "spacing" ? p.Fix(m) : Match(m.Value, p.Fix(m));
                // A fix that would leave the text unchanged is not reported.
                if (repl != m.Value) found.Add(Make(text, m.Index, m.Value, repl, p.Rule, p.Title, p.Message, p.Example));
            }
        }
        // Spelling waits for the lexicon; before it is ready, any word would look unknown.
        if (lex.Ready && settings.CategoryOn("spelling"))
            foreach (Match m in WordRe.Matches(text))
            {
                // Trailing apostrophes are dropped, so "students'" is checked as "students" and
                // the issue's span leaves the apostrophe out.
                var w = m.Value.TrimEnd('\'', '’');
                // The following are skipped: single letters, all-capital words (acronyms),
                // romanized words, the user's pinned or kept words, and contractions written
                // without the apostrophe, which the contraction rule reports instead.
                if (w.Length < 2 || w.All(char.IsUpper) || lex.IsWord(w) || lex.IsRomanized(w) || store.IsPersonal(w)
                    || Contractions.ContainsKey(w.ToLowerInvariant()))
                    continue;
                // Up to four suggestions, each given the word's capital. The first becomes the
                // replacement and the rest become alternatives. With none, the replacement equals
                // the word itself.
                var cands = lex.Suggest(w, 4).Select(c => Match(w, c)).ToList();
                found.Add(Make(text, m.Index, w, cands.FirstOrDefault() ?? w, "spelling", "Check the spelling",
                    cands.Count > 0 ? $"“{w}” isn't in the dictionary. Did you mean “{cands[0]}”?" : $"“{w}” isn't in the dictionary.",
                    ("", ""), [.. cands.Skip(1)]));
            }
        // Muted issues are removed before overlaps are resolved, so a muted issue never hides
        // another one.
        var result = new List<Issue>();
        foreach (var i in found.Where(i => !store.IsMuted(i.Rule, i.Original)).OrderBy(i => i.Start).ThenBy(i => i.End))
            if (result.Count == 0 || i.Start >= result[^1].End) result.Add(i);
        return result;
    }

    /// <summary>Gives <paramref name="repl"/> the capital of <paramref name="original"/>'s first letter.</summary>
    private static string Match(string original, string repl) =>
        repl.Length > 0 && original.Length > 0 && char.IsUpper(original[0]) ? char.ToUpperInvariant(repl[0]) + repl[1..] : repl;

    private static Issue Make(string text, int start, string original, string repl, string rule, string title,
                              string message, (string, string) example, List<string>? alternatives = null)
    {
        int end = start + original.Length;
        return new Issue
        {
            Start = start, End = end, Original = original, Replacement = repl, Rule = rule,
            Category = GrammarInfo.Info[rule].Category, Title = title, Message = message,
            CtxBefore = text[Math.Max(0, start - 24)..start].TrimStart(), CtxAfter = text[end..Math.Min(text.Length, end + 24)].TrimEnd(),
            Example = example, Alternatives = alternatives ?? [],
        };
    }
}
