using Lumina.Core;

namespace Lumina.Tests;

/// <summary>The checker built as the Controller builds it.</summary>
public class GrammarTests
{
    private static (GrammarChecker Checker, Settings S, Store Store, Lexicon Lex) Make()
    {
        var (s, store, lex) = Temp.Core();
        return (new GrammarChecker(new LexiconForGrammar(lex), new StoreForGrammar(store), new SettingsForGrammar(s)), s, store, lex);
    }

    [Theory]
    [InlineData("Their going home.", "Their", "They're", "grammar")]
    [InlineData("She dont like it.", "dont", "doesn't", "grammar")]
    [InlineData("I could of known.", "of", "have", "grammar")]
    [InlineData("We recieved it.", "recieved", "received", "spelling")]
    [InlineData("How are you.", ".", "?", "punctuation")]
    [InlineData("Hi , there.", " ", "", "punctuation")]
    [InlineData("Really!! Yes.", "!!", "!", "punctuation")]
    [InlineData("We met in order to talk.", "in order to", "to", "clarity")]
    public void EachCategoryFindsItsExampleAndGivesTheFix(string text, string original, string replacement, string category)
    {
        // With checkTrailing false, the text's edges are not checked, so only the example's issue
        // remains.
        var issue = Assert.Single(Make().Checker.Check(text, checkTrailing: false));
        Assert.Equal((original, replacement, category), (issue.Original, issue.Replacement, issue.Category));
        Assert.Equal(original, text[issue.Start..issue.End]);
        Assert.True(GrammarInfo.Info.ContainsKey(issue.Rule));
    }

    [Fact]
    public void ASecondTypedSentenceThatAsksGetsItsQuestionMark()
    {
        var (checker, s, store, lex) = Make();
        var t = new Tracker(s, store, lex);
        foreach (var c in "Hi there. how are you doing today.") t.Type(c);
        var end = t.TakeEvents().Last(e => e.Kind == "sentence_end").Data;
        // A positive offset means another sentence came before, so the edges are checked.
        Assert.Contains(checker.Check((string)end["text"]!, (int)end["offset"]! > 0), i => i.Rule == "question_mark");
    }

    [Fact]
    public void IssuesComeInTextOrder_AndAnAppliedFixIsNotReportedAgain()
    {
        var (checker, _, _, _) = Make();
        var text = "Their going home. she dont know.";
        var issues = checker.Check(text, false);
        // The issues are sorted by start, so "she" (a capitalization issue) sits between the two
        // grammar issues.
        Assert.Equal(["Their", "she", "dont"], issues.Select(i => i.Original));
        // Abbreviations neither count as sentence ends nor take a capital.
        Assert.Empty(checker.Check("Bring a snack, e.g. an apple. The U.S. team won.", true));
        var first = issues[0];
        text = text[..first.Start] + first.Replacement + text[first.End..];
        Assert.DoesNotContain(checker.Check(text, false), i => i.Rule == first.Rule);
    }

    [Fact]
    public void PinnedWordsMutedRulesAndSwitchedOffCategoriesAreLeftOut()
    {
        var (checker, s, store, _) = Make();
        // One learning is below the threshold, so the word is still flagged; pinning clears it.
        store.LearnWord("zorblat");
        Assert.Single(checker.Check("We use Zorblat daily.", false));
        store.PinWord("zorblat");
        Assert.Empty(checker.Check("We use Zorblat daily.", false));

        store.IgnoreGrammar("confusable");
        Assert.Empty(checker.Check("Their going home.", false));
        s.GrammarCategories = new() { ["clarity"] = false };
        Assert.Empty(checker.Check("We met in order to talk.", false));
    }

    [Fact]
    public void NoSpellingBeforeTheLexiconIsReady_AndTheEdgesOnlyWhenAsked()
    {
        var s = new Settings();
        var store = new Store(Path.Combine(Temp.Dir(), "memory.json"));
        var checker = new GrammarChecker(new LexiconForGrammar(new Lexicon(store, s)), new StoreForGrammar(store), new SettingsForGrammar(s));
        Assert.Empty(checker.Check("We recieved it.", false));

        var ready = Make().Checker;
        Assert.Empty(ready.Check("  fine.", false));
        // Edge issues come in text order: the leading spaces at 0 come before "fine" at 2.
        Assert.Equal(["spacing", "capitalization"], ready.Check("  fine.", true).Select(i => i.Rule));
    }
}
