using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Lumina.Core;

namespace Lumina.App;

/// <summary>
/// The Lumina account: a per-user, DPAPI-protected session token, sign-in by
/// password or by an emailed link, the plan as the server reports it, and a
/// one-week grace before an account is required.
/// </summary>
public sealed class Account {
    /// <summary>
    /// Every endpoint below is built by appending a relative path to this, so it has to keep its
    /// trailing slash.
    /// </summary>
    const string Origin = "https://service.example/";

    // short timeout: these calls happen on button presses, and the user is
    // waiting — better to say "couldn't reach Lumina" than to hang for a
    // minute on a flaky connection
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Holds the account email and the grace deadline, and both are saved through its Save.
    /// </summary>
    private readonly Settings gw;
    private string? token;

    public Account(Settings settings) {
        gw = settings;
        // The token is read once here. After that the field is the live copy, and the file only
        // follows it through Save.
        token = Load();
    }

    static string TokenPath => Path.Combine(Paths.UserDir(), "session.bin");
    public string? Token => token;
    public bool SignedIn => !string.IsNullOrEmpty(token);
    public string Email => gw.AccountEmail;
    public PlanInfo? Plan { get; private set; }
    public event Action? Changed;

    /// Why the last SignInAsync failed: true if nothing got through at all
    /// (the server couldn't be reached, or replied garbage), false if
    /// the server got the request but said no. Read it after a null return.
    public bool LastFailureWasNetwork { get; private set; }

    // ---------------- access (whether Lumina will actually run) ----------------
    /// Signing in is the only way to get a token, so there's no offline sign-in —
    /// but there is a one-week grace, so you can install and try it before it
    /// asks for an account.
    public bool MayRun => SignedIn || (GraceEnds is { } g && g > DateTime.UtcNow);
    /// When the one-week grace runs out, if it has been started.
    public DateTime? GraceEnds => DateTime.TryParse(gw.OfflineGraceUntil, null, System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t : (DateTime?)null;
    /// <summary>
    /// True as soon as a deadline has been stored, even after it has passed. Only an empty string
    /// means the grace was never started.
    /// </summary>
    public bool GraceUsed => gw.OfflineGraceUntil.Length > 0;

    /// Starts the grace the first time it's asked for, and from then on means
    /// "you're still within it".
    public bool StartGrace() {
        // The grace can't be restarted. Once the deadline is stored, asking again only reports
        // whether it is still in the future.
        if (gw.OfflineGraceUntil.Length > 0) return MayRun; // already started (or already ended)
        // Stored as a round-trip UTC string so that GraceEnds parses it back to the same instant.
        // For example, starting on the 1st at 09:00 UTC gives a deadline of the 8th at 09:00 UTC.
        gw.OfflineGraceUntil = DateTime.UtcNow.AddDays(7).ToString("o");
        gw.Save();
        Changed?.Invoke();
        return true;
    }

    // ---------------- token persistence (DPAPI, per-user) ----------------
    static string? Load() {
        try {
            return File.Exists(TokenPath)
                ? Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(TokenPath), null, System.Security.Cryptography.DataProtectionScope.CurrentUser))
                : null;
        } catch (Exception ex) when (ex is IOException or System.Security.Cryptography.CryptographicException) { return null; } // unreadable → treat as signed out
    }

    /// <summary>
    /// Passing null deletes the file and signs out. Changed fires in every case, including when the
    /// disk write failed and the token only lives in memory.
    /// </summary>
    void Save(string? value) {
        token = value;
        try {
            if (value == null) File.Delete(TokenPath);
            else File.WriteAllBytes(TokenPath, System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        } catch (IOException) { /* in-memory session only until we can write */ }
        Changed?.Invoke();
    }

    /// create=true → create the account with these credentials; otherwise sign
    /// in to the one that exists. Returns null on success, else the reason.
    /// Sets LastFailureWasNetwork so the caller can offer the grace instead
    /// of just "couldn't reach Lumina".
    /// marketingOptIn only matters when creating the account.
    public async Task<string?> SignInAsync(string email, string password, bool create, bool marketingOptIn = false) {
        // Cleared first, so a failure that comes after an earlier network error is not misreported
        // as a network failure.
        LastFailureWasNetwork = false;
        try {
            using var resp = await Http.PostAsJsonAsync(Origin + (create ? "api/signup" : "api/login"),
                create ? (object)new { email, password, marketingOptIn, marketingOptInAt = marketingOptIn ? DateTimeOffset.UtcNow.ToString("o") : "" }
                       : new { email, password });
            var j = await resp.Content.ReadFromJsonAsync<JsonObject>() ?? new JsonObject();
            // A success status without a non-empty token still counts as a failure and falls
            // through to the error text.
            if (resp.IsSuccessStatusCode && j["token"]?.GetValue<string>() is { Length: > 0 } t) {
                // The email is normalised before it is stored. The server gets it exactly as
                // typed.
                gw.AccountEmail = email.Trim().ToLowerInvariant();
                gw.Save();
                Save(t);
                // The plan is fetched before returning, so callers see Plan filled in, unless that
                // fetch fails offline.
                await RefreshAsync();
                return null;
            }
            // An error message from the server takes priority over the generic text.
            return j["error"]?.GetValue<string>() ?? (create ? "Could not create the account." : "Could not sign in.");
        } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) {
            LastFailureWasNetwork = true;
            // Both branches give the same text. A reply that can't be parsed as JSON also lands
            // here, as a network failure.
            return create ? "Couldn't reach Lumina." : "Couldn't reach Lumina.";
        }
    }

    // ---------------- email link (passwordless sign-in) ----------------
    /// Asks the server to email a sign-in link. Returns the pending request
    /// (its id, the secret used to poll it, and the code), or null and the
    /// reason it couldn't be sent.
    public async Task<(LinkRequest? Req, string? Error)> RequestEmailLinkAsync(string name, string email, bool marketingOptIn) {
        LastFailureWasNetwork = false;
        try {
            using var resp = await Http.PostAsJsonAsync(Origin + "api/auth/email-link", new { name, email, marketingOptIn, marketingOptInAt = marketingOptIn ? DateTimeOffset.UtcNow.ToString("o") : "" });
            var j = await resp.Content.ReadFromJsonAsync<JsonObject>() ?? new JsonObject();
            // The request is only usable when all three fields are present and non-empty. Anything
            // less is treated as a refusal.
            if (resp.IsSuccessStatusCode && j["id"]?.GetValue<string>() is { Length: > 0 } id && j["pollSecret"]?.GetValue<string>() is { Length: > 0 } secret && j["code"]?.GetValue<string>() is { Length: > 0 } code)
                return (new LinkRequest(id, secret, code), null);
            return (null, j["error"]?.GetValue<string>() ?? "Couldn't send sign-in link.");
        } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) {
            LastFailureWasNetwork = true;
            return (null, "Couldn't send sign-in link.");
        }
    }

    /// One poll: returns the server's status — "pending" (keep polling),
    /// "approved" (token saved, done), or whatever else it reports.
    /// Network failures come back as "pending" rather than an error: a blip
    /// here shouldn't end the wait, because the link in the email is still good.
    public async Task<string> PollEmailLinkAsync(LinkRequest r) {
        try {
            using var req = new HttpRequestMessage(HttpMethod.Get, Origin + "api/auth/email-link/" + Uri.EscapeDataString(r.Id));
            req.Headers.Add("X-Poll-Secret", r.PollSecret);
            using var resp = await Http.SendAsync(req);
            var j = await resp.Content.ReadFromJsonAsync<JsonObject>() ?? new JsonObject();
            // With no status in the reply, a success code means keep waiting and a failure code
            // ends the wait as "expired".
            var status = j["status"]?.GetValue<string>() ?? (resp.IsSuccessStatusCode ? "pending" : "expired");
            // If the reply says "approved" but has no token, the status is still returned and
            // nothing is saved.
            if (status == "approved" && j["token"]?.GetValue<string>() is { Length: > 0 } t) { Save(t); await RefreshAsync(); }
            return status;
        } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { return "pending"; }
    }

    /// Pull the account's plan from the server — it's the only place that knows
    /// whether there's a subscription. A stale/revoked token looks the same as
    /// any other sign-out.
    public async Task RefreshAsync() {
        if (!SignedIn) return;
        try {
            using var req = new HttpRequestMessage(HttpMethod.Get, Origin + "api/me");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req);
            // A 401 clears the local session. Through Changed, that locks the app again unless the
            // grace still applies.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized) { SignOut(); return; }
            var j = await resp.Content.ReadFromJsonAsync<JsonObject>() ?? new JsonObject();
            Plan = new PlanInfo(
                j["plan"]?.GetValue<string>() ?? "free",
                j["pro"]?.GetValue<bool>() ?? false,
                j["trial_ends"]?.GetValue<string>() is { } te ? DateTime.Parse(te) : null,
                j["ai_left_today"]?.GetValue<int>() ?? 0,
                j["ai_daily_limit"]?.GetValue<int>() ?? 0);
            Changed?.Invoke();
        } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { /* offline → keep what we had */ }
    }

    /// Forget the token here and tell the server to stop trusting it. Network
    /// errors are swallowed: the local state is already cleared either way.
    public void SignOut() {
        // The token is captured first, because Save(null) clears the field that the logout call
        // needs.
        var old = token;
        Plan = null;
        Save(null);
        // Fire-and-forget: local sign-out is never held up by the network, and the call is skipped
        // when there was no session.
        if (old != null) _ = Task.Run(async () => {
            try {
                using var req = new HttpRequestMessage(HttpMethod.Post, Origin + "api/auth/logout");
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", old);
                using var _ = await Http.SendAsync(req);
            } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { /* already signed out locally */ }
        });
    }

    public sealed record LinkRequest(string Id, string PollSecret, string Code);
}
