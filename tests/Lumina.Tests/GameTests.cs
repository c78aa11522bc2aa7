using Lumina.App.Game;

namespace Lumina.Tests;

/// <summary>The typing game as its page drives it: keys with the page clock's seconds, ticks, then recording.</summary>
public class GameTests
{
    [Fact]
    public void AWordsRunWithOneMistakeAndABackspaceGivesItsAccuracySpeedAndCounts()
    {
        var cfg = new GameConfig(GameMode.Words, 2, false, false);
        var s = new TypingSession(cfg, ["the", "cat"], n => throw new InvalidOperationException());
        // A backspace before any key does not start the run.
        s.Backspace(false);
        Assert.False(s.Started);
        foreach (var c in "thx") s.Type(c, 1);
        s.Backspace(false);
        foreach (var c in "e ca") s.Type(c, 2);
        Assert.False(s.Finished);
        s.Type('t', 7);
        Assert.True(s.Finished);
        // Keys typed are t h x e space c a t: 8 in all, 1 wrong, so accuracy is 7/8 = 87.5. Time
        // runs from the first key at 1 to 7, which is 6 s. Raw is 8/5 words in 0.1 min = 16; the 7
        // correct characters give 14.
        var r = s.Result(7);
        Assert.Equal(87.5, r.Accuracy);
        Assert.Equal((14.0, 16.0, 6.0), (Math.Round(r.Wpm, 6), Math.Round(r.Raw, 6), r.Seconds));
        Assert.Equal((6, 0, 0, 0), (r.Correct, r.Incorrect, r.Extra, r.Missed));
        Assert.Equal(s.Words.Count, s.Current);
    }

    [Fact]
    public void ATimeRunEndsOnTheClockAndAsksForMoreWords()
    {
        var cfg = new GameConfig(GameMode.Time, 15, false, false);
        var rng = new Random(1);
        var s = new TypingSession(cfg, WordSource.Generate(cfg, rng, null), n => WordSource.Generate(cfg, rng, null, n));
        // A leading space does not start the clock, so the full 15 s remain.
        s.Type(' ', 5);
        Assert.Equal(15, s.Clock(100));
        for (int i = 0; i < 100; i++)
        {
            foreach (var c in s.Words[s.Current]) s.Type(c, 10 + i * 0.14);
            s.Type(' ', 10 + i * 0.14);
        }
        // The session asks the callback for more words as the typist nears the end of the list.
        Assert.True(s.Words.Count > 120);
        s.Tick(24.9);
        Assert.False(s.Finished);
        // Typing started at 10, so the 15 s run ends between 24.9 and 25.1. Samples are taken once
        // per second.
        s.Tick(25.1);
        Assert.True(s.Finished);
        Assert.Equal(0, s.Clock(30));
        var r = s.Result(30);
        Assert.Equal((15.0, 15), (r.Seconds, r.Samples.Count));
        Assert.Equal(100, r.Accuracy);
    }

    [Fact]
    public void RecordingKeepsABestOnlyAtSeventyFivePercentAndCountsTheStreak()
    {
        var stats = TypingStats.Load(Path.Combine(Temp.Dir(), "typing.json"));
        var cfg = new GameConfig(GameMode.Words, 25, true, false);
        var day = new DateTime(2026, 3, 5, 10, 0, 0);
        // 70% accuracy is below 75, so the run is no best, yet the day still counts toward the
        // streak.
        Assert.False(stats.Record(cfg, new GameResult { Wpm = 90, Accuracy = 70, Seconds = 20 }, day.AddDays(-1)));
        Assert.True(stats.Record(cfg, new GameResult { Wpm = 60, Accuracy = 80, Seconds = 20 }, day));
        // An equal speed is not a new best.
        Assert.False(stats.Record(cfg, new GameResult { Wpm = 60, Accuracy = 99, Seconds = 20 }, day));
        Assert.Equal(60, stats.BestFor(cfg));
        Assert.Equal(2, stats.Streak(day.AddDays(1)));
    }

    [Fact]
    public void WordSourceGivesTheAmountOfEachMode_AndMyWordsFallsBack()
    {
        var rng = new Random(7);
        Assert.Equal(120, WordSource.Generate(new(GameMode.Time, 30, false, false), rng, null).Count);
        Assert.Equal(25, WordSource.Generate(new(GameMode.Words, 25, true, true), rng, null).Count);
        var sentences = WordSource.Generate(new(GameMode.Sentences, 3, false, false), rng, null);
        Assert.Equal(3, sentences.Count(w => w[^1] is '.' or '!' or '?'));
        var mine = WordSource.Generate(new(GameMode.MyWords, 10, false, false), rng, ["zebra", "quokka"]);
        Assert.Equal(10, mine.Count);
        Assert.All(mine, w => Assert.Contains(w, new[] { "zebra", "quokka" }));
        // With an empty personal list, MyWords still gives the full amount.
        Assert.Equal(10, WordSource.Generate(new(GameMode.MyWords, 10, false, false), rng, []).Count);
        Assert.Equal(new GameConfig(GameMode.Words, 25, true, false), new GameConfig(GameMode.Words, 25, true, false));
        Assert.Equal("words-25-p", new GameConfig(GameMode.Words, 25, true, false).Key);
    }
}
