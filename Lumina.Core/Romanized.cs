namespace Lumina.Core;

/// <summary>Languages typed in English letters, each with its common words, most common first.</summary>
public static class Romanized
{
    /// <summary>
    /// Each code here must also be a key in Lexicons.
    /// </summary>
    public static readonly (string Code, string Name)[] LangNames =
    [
        ("hi", "Hindi (Hinglish)"),
        ("mr", "Marathi"),
        ("bn", "Bengali"),
        ("pa", "Punjabi"),
        ("gu", "Gujarati"),
        ("ta", "Tamil"),
        ("te", "Telugu"),
    ];

    /// <summary>
    /// Words are separated by exactly one space. Each string piece ends with a space before the
    /// next piece starts, so the joined text never runs two words together. A double space would
    /// add an empty word.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> Lexicons =
        new Dictionary<string, IReadOnlyList<string>>
        {
            ["hi"] = Split("hai nahi kya accha haan mein main aur bhi toh ho raha rahi kar karo kuch bahut abhi " +
                           "kaise kyun yaar tum aap hum mera meri tera tumhara apna kal aaj phir sab thik theek " +
                           "bas matlab kab kahan kaun wala wali chalo dekho bolo samajh pata achha nahin hoga " +
                           "gaya gayi liye baat log ghar khana paani dost pyaar"),
            ["mr"] = Split("aahe nahi kay mala tula tumhi aamhi ho kasa kashi kuthe ata kal aaj khup chan " +
                           "bara mhanje pan ani kiti jevan ghar mitra bagh chal sang"),
            ["bn"] = Split("ami tumi apni ki kemon acho achi na hobe kothay ekhon kal aaj bhalo khub " +
                           "amar tomar kintu ebong jodi tahole bolo dekho jabo khabar bari bondhu"),
            ["pa"] = Split("haan nahi ki tusi assi mainu tenu kithe hun kal aaj vadiya bahut changa " +
                           "kiven karo ghar yaar paaji veere kuj dasso chalo"),
            ["gu"] = Split("che nathi shu kem majama hu tame ame maru taru kya have kaale aaje saru " +
                           "bahu ane pan ghare mitra chalo jo kaho"),
            ["ta"] = Split("enna illa aama seri romba nalla naan nee neenga ennoda unga enga inga anga " +
                           "ippo naalaiku inniku vaa po saapadu veedu nanba paaru sollu"),
            ["te"] = Split("emi ledu avunu sare chala bagundi nenu nuvvu meeru naa mee ekkada ikkada " +
                           "ippudu repu ivala ra po annam illu snehitudu chudu cheppu"),
        };

    /// <summary>
    /// Only single spaces split words; there is no trimming and no removal of empty entries.
    /// </summary>
    private static IReadOnlyList<string> Split(string words) => words.Split(' ');
}
