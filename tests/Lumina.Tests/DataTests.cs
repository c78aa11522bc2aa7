using System.Text.Json.Nodes;
using Lumina.Core;

namespace Lumina.Tests;

public class DataTests
{
    [Fact]
    public void SettingsSurviveSaveAndLoad_DamagedFileGivesDefaults()
    {
        var file = Path.Combine(Temp.Dir(), "settings.json");
        var s = Settings.Load(file);
        s.AcceptKey = "enter";
        s.Languages = ["hi"];
        s.GrammarCategories = new() { ["clarity"] = false };
        s.Save();
        var back = Settings.Load(file);
        Assert.Equal("enter", back.AcceptKey);
        Assert.Equal(["hi"], back.Languages);
        Assert.False(back.GrammarCategories["clarity"]);

        File.WriteAllText(file, "{ not json");
        // A file that isn't JSON loads as defaults, where AcceptKey is "tab".
        Assert.Equal("tab", Settings.Load(file).AcceptKey);
    }

    private static void Fill(Store st)
    {
        st.SetRule("omw", "On my way", "user", true);
        st.PinWord("NASA");
        st.LearnWord("hello");
        st.Block("darn");
        st.IgnoreGrammar("wordy");
        st.LearnNgram(["thanks", "for"]);
        st.Inc("words", 5);
    }

    private static void AssertFilled(Store st, bool stats = true)
    {
        Assert.Equal("On my way", st.GetRule("omw")!.Corrected);
        Assert.True(st.Words["NASA"].Pinned);
        Assert.Equal(1, st.Words["hello"].Count);
        Assert.Contains("darn", st.Blocked);
        Assert.Contains(("wordy", ""), st.GIgnores);
        Assert.Equal(1, st.NgramRows());
        Assert.Equal(stats ? 5 : 0, st.Stat("words"));
    }

    [Fact]
    public void MemorySurvivesCloseAndReopen_AndAnExportImportsIntoAnEmptyStore()
    {
        var file = Path.Combine(Temp.Dir(), "memory.json");
        var st = new Store(file);
        Fill(st);
        st.Close();
        AssertFilled(new Store(file));

        // This is a fresh directory, so the store starts empty.
        var empty = new Store(Path.Combine(Temp.Dir(), "memory.json"));
        empty.ImportJson(JsonNode.Parse(st.ExportJson().ToJsonString())!);
        // An export carries no counters, so Stat("words") is 0 after import.
        AssertFilled(empty, stats: false);
        // Only a JSON object can be imported.
        Assert.Throws<InvalidOperationException>(() => empty.ImportJson(new JsonArray()));
    }

    [Fact]
    public void SetRuleKeepsCountersAndWipeAllClearsMemoryButKeepsMutesAndCounters()
    {
        var st = new Store(Path.Combine(Temp.Dir(), "memory.json"));
        Fill(st);
        st.RuleApplied("omw");
        // Setting an existing rule again keeps its Applied count.
        st.SetRule("omw", "On my way", "user", false);
        Assert.Equal(1, st.GetRule("omw")!.Applied);

        // Wiping "all" keeps grammar mutes and stats counters.
        st.Wipe("all");
        Assert.Empty(st.Rules);
        Assert.Empty(st.Words);
        Assert.Empty(st.Blocked);
        Assert.Equal(0, st.NgramRows());
        Assert.Contains(("wordy", ""), st.GIgnores);
        Assert.Equal(5, st.Stat("words"));
    }

    [Fact]
    public void CompletionsAreRankedFromTheListAndTheUsersWords_NeverBlocked()
    {
        var (_, store, lex) = Temp.Core();
        Assert.Equal(["that", "thank", "thanks"], lex.Complete("tha", 3));
        // A blocked word drops out, and a word learned 20 times ranks first.
        store.Block("that");
        for (int i = 0; i < 20; i++) store.LearnWord("thalassa");
        Assert.Equal(["thalassa", "thank", "thanks"], lex.Complete("tha", 3));
    }

    [Fact]
    public void KnownWordsComeFromTheListPinsAndLearnedWords()
    {
        var (s, store, lex) = Temp.Core();
        Assert.True(lex.IsKnown("the"));
        Assert.False(lex.IsKnown("zorblat"));
        store.PinWord("zorblat");
        Assert.True(lex.IsKnown("zorblat"));
        // A word becomes known only after LearnThreshold learnings; pinning makes it known at
        // once.
        for (int i = 0; i < s.LearnThreshold; i++) store.LearnWord("quuxish");
        Assert.True(lex.IsKnown("quuxish"));
        Assert.Equal("the", lex.Correct("teh"));
        // "nahi" counts as romanized only once Hindi is on and the languages are refreshed. After
        // that it is not corrected.
        Assert.False(lex.IsRomanized("nahi"));
        s.Languages = ["hi"];
        lex.RefreshLanguages();
        Assert.Null(lex.Correct("nahi"));
    }

    [Fact]
    public void InflectionsContractionsAndPossessivesOfKnownWordsAreKnown_MisformedOnesAreCorrected()
    {
        var (_, store, lex) = Temp.Core();
        store.PinWord("zorblat");
        foreach (var w in (string[])["laptops", "zoomed", "curried", "jotting", "grimmest", "hyping", "coped", "don’t", "students'", "zorblat's"])
            Assert.True(lex.IsKnown(w), w);
        Assert.Equal(["stopped", "making", "occurred", "coming", "truly"], new[] { "stoped", "makeing", "occured", "comming", "truely" }.Select(lex.Correct));
        // "wass" and "flys" are not taken as inflections of known words.
        Assert.False(lex.IsKnown("wass") || lex.IsKnown("flys"));
    }

    [Fact]
    public void PyIsLowerFollowsPython()
    {
        // Python's str.islower: at least one cased letter and none uppercase, so "123" and "" are
        // false.
        Assert.True(Py.IsLower("e-mail"));
        Assert.False(Py.IsLower("ASA"));
        Assert.False(Py.IsLower("123"));
        Assert.False(Py.IsLower(""));
    }
}
