/*
 * Holds every user preference as a property with a built-in default, and reads and writes them as
 * one snake_case JSON file. Load reads the file once and stores its path on the returned instance,
 * and Save later writes the whole object back to that path. Save runs under a lock so concurrent
 * saves on one instance don't interleave. Load falls back to defaults on file, permission or JSON
 * errors, and Save quietly drops a failed write.
 */
using System.Text.Json;

namespace Lumina.Core;

/// <summary>Every user setting, kept in settings.json in the user folder.</summary>
public sealed class Settings
{
    // Master switch and features
    public bool Enabled { get; set; } = true;
    public bool Suggestions { get; set; } = true;
    public bool Autocorrect { get; set; } = true;
    public bool Grammar { get; set; } = true;
    public bool NextWord { get; set; } = true;
    public bool PhraseMemory { get; set; } = true;

    // Typing
    public int MinChars { get; set; } = 2;
    public int MaxCandidates { get; set; } = 3;
    public bool SpaceAfterAccept { get; set; } = true;
    /// <summary>
    /// Kept as free text: nothing here checks it, so any string read from the file is kept as is.
    /// </summary>
    public string Aggressiveness { get; set; } = "balanced";
    public bool BackspaceUndo { get; set; } = true;
    public bool AutoCapitalize { get; set; } = true;
    public bool FixStandaloneI { get; set; } = true;
    public List<string> Languages { get; set; } = [];
    public bool MixedSafe { get; set; } = true;
    public bool Learn { get; set; } = true;
    public bool LearnCorrections { get; set; } = true;
    public int LearnThreshold { get; set; } = 3;
    public int RejectThreshold { get; set; } = 1;

    // Keys
    public string AcceptKey { get; set; } = "tab";
    public string NextChoiceKey { get; set; } = "ctrl+down";
    public string PrevChoiceKey { get; set; } = "ctrl+up";
    public string DismissKey { get; set; } = "esc";
    public string PickModifier { get; set; } = "alt";
    public string GrammarHotkey { get; set; } = "ctrl+alt+g";
    public string RewriteHotkey { get; set; } = "ctrl+alt+r";
    public string SummarizeHotkey { get; set; } = "ctrl+alt+s";
    public string PauseHotkey { get; set; } = "ctrl+alt+p";
    public string VoiceKey { get; set; } = "ctrl+space";
    public bool VoiceTyping { get; set; } = true;
    public string VoiceMicrophone { get; set; } = "";

    // Grammar
    public bool GrammarOnSentenceEnd { get; set; } = true;
    public bool GrammarInline { get; set; } = true;
    public bool GrammarBadge { get; set; } = true;
    /// <summary>
    /// The naming policy renames properties, not dictionary keys, so category names are written
    /// exactly as stored.
    /// </summary>
    public Dictionary<string, bool> GrammarCategories { get; set; } = [];

    // Privacy
    public bool IgnorePrivateWindows { get; set; } = true;
    public bool IgnorePasswordFields { get; set; } = true;
    public bool SkipShortFields { get; set; } = true;
    public List<string> ExcludedApps { get; set; } = [];
    public List<string> ExcludedSites { get; set; } = [];
    /// <summary>
    /// A list read from the file replaces these four defaults rather than adding to them.
    /// </summary>
    public List<string> TitleKeywords { get; set; } = ["incognito", "inprivate", "private browsing", "private window"];

    // Look and start
    public string Accent { get; set; } = "#7C8CFF";
    public string PopupPosition { get; set; } = "caret";
    public double PopupScale { get; set; } = 1.0;
    public double PopupOpacity { get; set; } = 0.96;
    public bool Animations { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool StartHidden { get; set; }
    public bool Onboarded { get; set; }

    // AI
    public string AiSource { get; set; } = "lumina";
    public bool LlmEnabled { get; set; }
    public string LlmEndpoint { get; set; } = "";
    public string LlmModel { get; set; } = "";
    public string LlmApiKey { get; set; } = "";
    public bool LlmLineSuggestions { get; set; }

    // Account and game
    public string AccountEmail { get; set; } = "";
    public string OfflineGraceUntil { get; set; } = "";
    public int TypingGameBestWpm { get; set; }

    /// <summary>
    /// Private, so the serializer neither writes nor reads it; only Load and Save set it.
    /// </summary>
    private string path = "";
    private readonly Lock saving = new();

    /// <summary>
    /// Shared by Load and Save so names round-trip, e.g. MinChars is stored as min_chars and
    /// TypingGameBestWpm as typing_game_best_wpm.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>A missing, malformed or unreadable file gives defaults; missing keys keep theirs.</summary>
    public static Settings Load(string? file = null)
    {
        var path = file ?? Path.Combine(Paths.UserDir(), "settings.json");
        Settings s;
        try
        {
            // Properties start at their initializers before the file's values are applied, so a
            // missing key keeps its default; a file holding just null yields a fresh instance.
            s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Json) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            s = new();
        }
        // Set even after a failed read, so the next Save writes to the file that was asked for.
        s.path = path;
        return s;
    }

    public void Save()
    {
        lock (saving)
        {
            try
            {
                // An instance made with new rather than Load has no path yet, so it falls back to
                // the default settings.json.
                if (path.Length == 0) path = Path.Combine(Paths.UserDir(), "settings.json");
                Paths.WriteAtomic(path, JsonSerializer.Serialize(this, Json));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
