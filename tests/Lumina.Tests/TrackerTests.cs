using Lumina.App.Engine;
using Lumina.Core;

namespace Lumina.Tests;

/// <summary>The tracker as the keyboard engine drives it: one key at a time, '\b' for Backspace.</summary>
public class TrackerTests
{
    private static (Tracker T, Store Store, Settings S) Make(Action<Settings>? set = null)
    {
        var s = new Settings();
        set?.Invoke(s);
        var (_, store, lex) = Temp.Core(s);
        return (new Tracker(s, store, lex), store, s);
    }

    /// <summary>
    /// Steps that return no edit drop out, so the list holds only the edits the engine would apply.
    /// </summary>
    private static List<SpanEdit> Keys(Tracker t, string keys) =>
        [.. keys.Select(c => c == '\b' ? t.Backspace() : t.Type(c)).OfType<SpanEdit>()];

    [Fact]
    public void APrefixOffersRankedCompletions_AcceptingGivesTheEditAndCounters()
    {
        var (t, store, _) = Make();
        Keys(t, "tha");
        Assert.Equal(new View("prefix", t.View!.Items, 0, "tha", null), t.View);
        Assert.Equal(["that", "thank", "thanks"], t.View.Items);
        t.Select(1);
        // Nothing is removed and "nk" plus the space are inserted; saved is 3, the length of "nk
        // ".
        Assert.Equal(new SpanEdit(0, "nk", " "), t.OnAccept());
        Assert.Equal("thank ", t.Line);
        Assert.Equal(1, store.Stat("accepts"));
        Assert.Equal(3, store.Stat("saved"));
    }

    [Fact]
    public void TehIsFixedWithAnEvent_AndOneBackspaceUndoesItAndKeepsTheWord()
    {
        var (t, store, _) = Make();
        var edits = Keys(t, "i think teh ");
        // The first field counts characters removed back from the caret. The third is the tail
        // typed again after the replacement.
        Assert.Equal([new SpanEdit(1, "I", " "), new SpanEdit(3, "the", " ")], edits);
        Assert.Equal("I think the ", t.Line);
        var fix = Assert.Single(t.TakeEvents(), e => e.Kind == "fix");
        Assert.Equal(("teh", "the"), ((string)fix.Data["original"]!, (string)fix.Data["corrected"]!));

        // Four characters, "the ", are taken back and replaced by "teh" and the space.
        Assert.Equal(new SpanEdit(4, "teh", " "), t.Backspace());
        Assert.Equal("I think teh ", t.Line);
        var undo = Assert.Single(t.TakeEvents());
        Assert.Equal(("undo", false), (undo.Kind, (bool)undo.Data["kept_rule"]!));
        Assert.Equal("keep", store.GetRule("teh")!.Source);
        // Once undone, the rule's source is "keep", so typing the word again brings no edit.
        Assert.Empty(Keys(t, "teh "));
        Assert.Equal((1, 1), (store.Stat("fixes"), store.Stat("undos")));

        t.Reset();
        // After Reset, other misspellings are still fixed, but "teh" stays as the user kept it.
        Keys(t, "i recieve teh mesage tommorow ");
        Assert.Equal("I receive teh message tomorrow ", t.Line);
    }

    [Fact]
    public void ContractionsPluralsAndPastTensesComeOutAsTyped_ButTheStandaloneI()
    {
        var (t, _, _) = Make();
        Keys(t, "It's fine, we're done, they're here and i'm sure i'll go. let's, that's, we've, she'd. ");
        Keys(t, "She emailed the students' laptops and texted Anna, it isn't working. ");
        Assert.Equal("It's fine, we're done, they're here and I'm sure I'll go. Let's, that's, we've, she'd. "
                     + "She emailed the students' laptops and texted Anna, it isn't working. ", t.Line);
    }

    [Fact]
    public void AWordRightAfterAFullStopGoesOn_ItNeitherTakesACapitalNorStartsTheSentence()
    {
        var (t, _, _) = Make();
        Keys(t, "\nsee e.g. the site google.com or mail bob@example.com now. ");
        Assert.Equal("\nSee e.g. the site google.com or mail bob@example.com now. ", t.Line);
        // The sentence text leaves out the leading newline and the trailing space.
        Assert.Equal("See e.g. the site google.com or mail bob@example.com now.", t.TakeEvents().Last(e => e.Kind == "sentence_end").Data["text"]);
    }

    [Fact]
    public void CtrlBackspaceTakesTheSpacesAndTheWordBefore_AfterPunctuationTheLineIsForgotten()
    {
        var (t, _, _) = Make();
        Keys(t, "I went to ");
        t.Backspace(ctrl: true);
        Keys(t, "dya ");
        Assert.Equal("I went day ", t.Line);
        Keys(t, "Hello, ");
        // After punctuation, Ctrl+Backspace clears the whole line, not just the word before it.
        t.Backspace(ctrl: true);
        Assert.Equal("", t.Line);
    }

    [Fact]
    public void AFixOfferedAtASentenceEndStaysOverTheSpaces_AndTabTakesItAtItsPlace()
    {
        var (t, store, s) = Make();
        var checker = new GrammarChecker(new LexiconForGrammar(new Lexicon(store, s)), new StoreForGrammar(store), new SettingsForGrammar(s));
        Keys(t, "She dont like it.");
        var end = t.TakeEvents().Single(e => e.Kind == "sentence_end").Data;
        var issue = checker.Check((string)end["text"]!, false)[0];
        // The issue start is relative to the sentence, so the sentence offset is added to give a
        // line position.
        Assert.True(t.SetFixSuggestion((int)end["offset"]! + issue.Start, issue.Original, issue.Replacement, "#FF6B7A", (int)end["seq"]!));
        Keys(t, "  ");
        // 15 is "dont like it." plus the two spaces typed afterwards.
        Assert.Equal(new SpanEdit(15, "doesn't", " like it.  "), t.OnAccept());
        Assert.Equal("She doesn't like it.  ", t.Line);
    }

    [Fact]
    public void NextWordsFollowTheSuggestionsSetting()
    {
        foreach (var on in new[] { true, false })
        {
            var (t, _, _) = Make(s => s.Suggestions = on);
            Keys(t, "thanks for thanks ");
            Assert.Equal(on, t.View?.Mode == "next");
        }
    }

    [Fact]
    public void AShortcutExpands()
    {
        var (t, store, _) = Make();
        store.SetRule("omw", "On my way", "user", true);
        Assert.Equal([new SpanEdit(3, "On my way", " ")], Keys(t, "see you, omw "));
        Assert.Equal(1, store.GetRule("omw")!.Applied);
    }

    [Fact]
    public void TheSameManualCorrectionTwiceBecomesALearnedRule()
    {
        var (t, store, _) = Make(s => s.Autocorrect = false);
        // Autocorrect is off, so four backspaces and the retyped word make a manual correction.
        // One counts as pending, and a second makes it learned.
        Keys(t, "ok teh \b\b\b\bthe ");
        Assert.Equal("pending", store.GetRule("teh")!.Source);
        Assert.DoesNotContain(t.TakeEvents(), e => e.Kind == "learned_rule");
        Keys(t, "teh \b\b\b\bthe ");
        var learned = Assert.Single(t.TakeEvents(), e => e.Kind == "learned_rule");
        Assert.Equal("the", learned.Data["corrected"]);
        Assert.Equal("learned", store.GetRule("teh")!.Source);
        Assert.Equal([new SpanEdit(3, "the", " ")], Keys(t, "teh "));
    }

    [Fact]
    public void ASentenceEndRaisesItsTextOffsetAndSeq_AndSpanEditsRefuseStaleSpans()
    {
        var (t, _, _) = Make();
        Keys(t, "Hi there. Their going home.");
        var ends = t.TakeEvents().Where(e => e.Kind == "sentence_end").ToList();
        Assert.Equal(2, ends.Count);
        Assert.Equal(" Their going home.", ends[1].Data["text"]);
        // Offset 9 is the length of "Hi there.". The second sentence starts at its space.
        Assert.Equal(9, ends[1].Data["offset"]);
        Assert.Equal(t.Seq, ends[1].Data["seq"]);

        Assert.True(t.SetFixSuggestion(10, "Their", "They're", "#FF6B7A", t.Seq));
        Assert.Equal("fix", t.View!.Mode);
        // 17 is the length of "Their going home.".
        Assert.Equal(new SpanEdit(17, "They're", " going home."), t.OnAccept());
        Assert.Equal("Hi there. They're going home.", t.Line);
        var gf = Assert.Single(t.TakeEvents());
        Assert.Equal(("grammar_fix", t.Seq), (gf.Kind, (int)gf.Data["seq"]!));
        // "Their" is no longer at 10, so no edit is built.
        Assert.Null(t.MakeSpanEdit(10, "Their", "They're"));
        // A sequence number older than the current one is refused.
        Assert.False(t.SetFixSuggestion(10, "They're", "Their", "#FF6B7A", t.Seq - 1));
    }

    [Fact]
    public void ParseHotkeyReadsGoodSpecsAndRefusesBadOnes()
    {
        Assert.Equal((KeyboardEngine.Ctrl | KeyboardEngine.Alt, 'G'), KeyboardEngine.ParseHotkey("Control + Alt + g"));
        Assert.Equal(KeyboardEngine.ParseHotkey("alt+ctrl+g"), KeyboardEngine.ParseHotkey("ctrl+alt+g"));
        Assert.Equal((KeyboardEngine.Ctrl, 0x74), KeyboardEngine.ParseHotkey("ctrl+f5"));
        // The second '+' is read as the key, not as a separator.
        Assert.Equal((KeyboardEngine.Alt, 0xBB), KeyboardEngine.ParseHotkey("alt++"));
        // A Vk of 0 means the spec was refused.
        Assert.Equal(0, KeyboardEngine.ParseHotkey("ctrl+alt").Vk);
        Assert.Equal(0, KeyboardEngine.ParseHotkey("ctrl+banana").Vk);
        Assert.Equal(0, KeyboardEngine.ParseHotkey("").Vk);
    }

    [Fact]
    public void WithoutUiAutomationTheFieldIsUnknown_NotSafe()
    {
        var ctx = new ContextTracker(new Settings(), null!);
        Assert.Equal("unknown", ctx.PasswordState());
    }
}
