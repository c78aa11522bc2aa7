namespace Lumina.App.Game;

/// <summary>The words of a test: common English words, whole sentences, or the user's own words.</summary>
public static class WordSource
{
    /// <summary>
    /// Split on single spaces, so every entry is one bare word without punctuation. A word listed
    /// twice, such as "back", is drawn twice as often.
    /// </summary>
    private static readonly string[] Common = (
        "the be to of and a in that have it for not on with he as you do at this but his by from they we say her she " +
        "or an will my one all would there their what so up out if about who get which go me when make can like time no " +
        "just him know take people into year your good some could them see other than then now look only come its over " +
        "think also back after use two how our work first well way even new want because any these give day most us " +
        "is was are been has had were said did made find here thing many tell very through long where much should " +
        "right still own same another big high world school small large next early young old important few public bad " +
        "able group number part place case week company system program question government point home water room mother " +
        "area money story fact month lot study book eye job word business issue side kind head house service friend father " +
        "power hour game line end member law car city community name president team minute idea kid body information " +
        "back parent face others level office door health person art war history party result change morning reason " +
        "research girl guy moment air teacher force education foot boy age policy music light voice table window garden " +
        "river paper letter open close begin keep help show hear play run move live believe hold bring happen write " +
        "provide sit stand lose pay meet include continue set learn lead understand watch follow stop create speak read " +
        "allow add spend grow offer remember love consider appear buy wait serve die send expect build stay fall cut " +
        "reach kill remain suggest raise pass sell require report decide pull simple quick bright quiet warm cold green " +
        "blue short clear certain free full strong sure true whole ready real best better late hard easy").Split(' ');

    /// <summary>
    /// In Sentences mode each sentence is split on spaces, so its commas and its full stop stay
    /// attached to the words.
    /// </summary>
    private static readonly string[] Sentences =
    [
        "The morning train was late again, so we walked to the office along the river.",
        "She kept a small notebook in her coat pocket for ideas that arrived at odd hours.",
        "Every good plan starts with a clear question and a little patience.",
        "The garden looked different after the rain, greener and somehow louder.",
        "He fixed the old radio with a paper clip and a great deal of stubbornness.",
        "We painted the kitchen yellow because the room never got enough sun.",
        "Nobody noticed the cat sleeping on the warm printer until it started to purr.",
        "A short walk after lunch makes the whole afternoon feel lighter.",
        "The library closes early on Fridays, so plan your visit before five.",
        "They argued about the map for an hour and then asked a stranger for directions.",
        "Good writing is mostly rewriting, one careful sentence at a time.",
        "The bakery on the corner sells out of bread before most people wake up.",
        "My grandfather could fix anything with wood, glue and a quiet song.",
        "The team celebrated the small win as if it were the final.",
        "Please send the report by Monday so we have time to review it together.",
        "The wind carried the smell of the sea all the way into town.",
        "Learning to type quickly is less about speed and more about rhythm.",
        "She laughed so hard at the joke that she forgot to finish her tea.",
        "The bridge was built a century ago and still carries the morning traffic.",
        "If you keep asking simple questions, the hard answers tend to appear.",
        "The children built a castle of boxes that filled the entire hallway.",
        "Our neighbour waters his tomatoes every evening at exactly seven.",
        "The meeting ended early because everyone already agreed on the plan.",
        "A clear desk does not always mean a clear mind, but it helps.",
        "The old clock in the hall has been five minutes fast for years.",
        "We watched the storm roll in from the porch with blankets and cocoa.",
        "He practised the piano every night until the neighbours knew the tune by heart.",
        "The museum opened a new room for maps drawn by hand.",
        "Most problems look smaller after a good night of sleep.",
        "The coffee was strong, the chairs were soft, and nobody wanted to leave.",
        "She wrote the first chapter on the train and the last one in the park.",
        "The dog waited by the door every afternoon for the school bus.",
        "A good teacher makes a difficult idea feel like something you already knew.",
        "The market was busy with people buying fruit, flowers and fresh fish.",
        "They moved to the city for work and stayed for the music.",
        "Turn off the lights when you leave, and do not forget the window.",
        "The mountain path was steep, but the view from the top was worth it.",
        "Every spring the birds return to the same tree behind our house.",
        "He answered every letter by hand, even the ones that asked for nothing.",
        "The soup needed more salt, but nobody said a word to the cook.",
    ];

    /// <summary>
    /// Only full stop, question and exclamation mark start a pseudo-sentence below. The other three
    /// marks never cause a capital.
    /// </summary>
    private static readonly string[] Marks = [".", ",", "?", "!", ";", ":"];

    /// <summary>
    /// The words of a test: <paramref name="count"/> words (Time: 120 unless given; Words and My
    /// words: the amount), or the amount of sentences. My words draws from <paramref name="mine"/>
    /// and falls back to common words when the user has none. Never empty.
    /// </summary>
    public static List<string> Generate(GameConfig cfg, Random rng, List<string>? mine, int? count = null)
    {
        // Sentences mode returns before the numbers and punctuation pass, because the sentences
        // carry their own capitals and marks. Here the count is a number of sentences, not words.
        if (cfg.Mode == GameMode.Sentences)
            return [.. Enumerable.Range(0, count ?? cfg.Amount)
                .SelectMany(_ => Sentences[rng.Next(Sentences.Length)].Split(' '))];
        // At least one word is drawn, so the pass below always has a last word to close with a
        // full stop.
        int n = Math.Max(1, count ?? (cfg.Mode == GameMode.Time ? 120 : cfg.Amount));
        // A missing or empty list of the user's words falls back to a copy of the common words.
        var pool = cfg.Mode == GameMode.MyWords && mine is { Count: > 0 } ? mine : [.. Common];
        var words = new List<string>(n);
        // Without the distinct-word check below, a pool that holds only one word, however often,
        // could never fill the list.
        while (words.Count < n)
        {
            var w = pool[rng.Next(pool.Count)];
            // The same word twice in a row is drawn again, where the pool has a choice.
            if (words.Count > 0 && w == words[^1] && pool.Distinct().Skip(1).Any()) continue;
            words.Add(w);
        }
        for (int i = 0; i < words.Count; i++)
        {
            // About 12% of words become a number from 1 to 9999, since the upper bound of Next is
            // exclusive. A number can still take a mark below, and capitalising it leaves it
            // unchanged.
            if (cfg.Numbers && rng.NextDouble() < 0.12) words[i] = rng.Next(1, 10000).ToString();
            if (cfg.Punctuation)
            {
                // Pseudo-sentences: a capital after a full stop, question or exclamation mark.
                if (i == 0 || words[i - 1][^1] is '.' or '?' or '!')
                    words[i] = char.ToUpperInvariant(words[i][0]) + words[i][1..];
                // About 18% of words get a random mark, and the last word always ends in a full
                // stop. Marks are added in index order, so the capital check on the next word
                // already sees this word's mark.
                if (rng.NextDouble() < 0.18 || i == words.Count - 1)
                    words[i] += i == words.Count - 1 ? "." : Marks[rng.Next(Marks.Length)];
            }
        }
        return words;
    }
}
