/*
 * Shows the account page, holding two alternative panels (a signed-out sign-in prompt and a
 * signed-in summary) above a fixed list of Pro features. The constructor builds both panels once.
 * Refresh shows exactly one of them, chosen by Ctrl.Account.SignedIn, and fills the email, plan
 * badge and plan line from Account.Plan. Refresh runs after the Refresh button's awaited account
 * reload, after sign-out, and whenever Account.Changed fires. The controls it writes to are fields
 * so that each run updates them in place.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lumina.App.Ui;
using Lumina.Core;

namespace Lumina.App.Pages;

public sealed class AccountPage : Ui.Page
{
    private const string Site = "https://lumina.selmelix.in";
    private readonly StackPanel signedOut = new();
    private readonly StackPanel signedIn = new();
    /// <summary>
    /// The who, badge, badgeText and planLine controls are created once and only have their text
    /// and colors changed by Refresh.
    /// </summary>
    private readonly TextBlock who = new()
    {
        FontFamily = Theme.DisplayFont, FontSize = 19, FontWeight = FontWeights.SemiBold,
    };
    private readonly Border badge = new()
    {
        CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 3, 10, 3),
        Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly TextBlock badgeText = new()
    {
        FontWeight = FontWeights.Bold, FontSize = 12, Foreground = Brushes.White,
    };
    private readonly TextBlock planLine = new()
    {
        FontSize = 13, Foreground = Theme.Brush(Theme.TextDim),
        Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap,
    };

    public AccountPage(Controller ctrl) : base(ctrl, "Account & Pro", "One Lumina account for AI, Memory Sync and Lumina Pass on all your PCs.")
    {

        // ── signed out ──
        var unsignedCard = new StackPanel { Margin = new Thickness(20, 16, 20, 18), MaxWidth = 460, HorizontalAlignment = HorizontalAlignment.Left };
        unsignedCard.Children.Add(new TextBlock
        {
            Text = "You're not signed in", FontFamily = Theme.DisplayFont, FontSize = 19, FontWeight = FontWeights.SemiBold,
        });
        unsignedCard.Children.Add(new TextBlock
        {
            Text = "Enter your email and we'll send you a sign-in link — no password. New accounts start a free trial of Pro.",
            FontSize = 13, Foreground = Theme.Brush(Theme.TextDim), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 14),
        });
        var signIn = new Button { Content = "Sign in with email", Tag = "primary", MinWidth = 160, HorizontalAlignment = HorizontalAlignment.Left };
        signIn.Click += (_, _) => ((App)Application.Current).ShowSignIn();
        unsignedCard.Children.Add(signIn);
        signedOut.Children.Add(new Card().Add(unsignedCard));

        // ── signed in ──
        var signedCard = new StackPanel { Margin = new Thickness(20, 16, 20, 18) };
        var whoRow = new StackPanel { Orientation = Orientation.Horizontal };
        whoRow.Children.Add(who);
        badge.Child = badgeText; // assigned once — reassigning a used Child throws
        whoRow.Children.Add(badge);
        signedCard.Children.Add(whoRow);
        signedCard.Children.Add(planLine);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        var manage = new Button { Content = "Manage on lumina.selmelix.in", Tag = "primary", Margin = new Thickness(0, 0, 8, 0) };
        manage.Click += (_, _) => Open(Site + "/account");
        var refresh = new Button { Content = "Refresh", Margin = new Thickness(0, 0, 8, 0) };
        // Refresh runs only after RefreshAsync completes, so it reads the reloaded plan. The await
        // resumes on the UI thread captured by the click handler, which is why it can touch
        // controls directly.
        refresh.Click += async (_, _) => { await Ctrl.Account.RefreshAsync(); Refresh(); };
        var signOut = new Button { Content = "Sign out", Tag = "danger" };
        signOut.Click += (_, _) => { Ctrl.Account.SignOut(); Refresh(); };
        buttons.Children.Add(manage);
        buttons.Children.Add(refresh);
        buttons.Children.Add(signOut);
        signedCard.Children.Add(buttons);
        signedIn.Children.Add(new Card().Add(signedCard));

        Body.Children.Add(signedOut);
        Body.Children.Add(signedIn);

        Body.Children.Add(Section("What Pro includes"));
        Body.Children.Add(new Card()
            .Add(Row("Lumina AI", "Fix, improve, shorten, summarize and change tone of any selected text, with a daily allowance.", Status("Included", Theme.Good), "ai", "#BF5AF2"))
            .Add(Row("Memory Sync", "Your learned words, languages, phrases and shortcuts follow you to every PC — end-to-end encrypted.", Status("Early access", Theme.Warn), "cloud", "#64D2FF"))
            .Add(Row("Lumina Pass", "A zero-knowledge password manager with passkeys, plus a browser extension for autofill.", Status("Early access", Theme.Good), "key", "#30D158"))
            .Add(Row("Priority improvements", "New features and engine upgrades reach Pro first.", Status("Included", Theme.Good), "sparkle", "#FF9F0A")));
        // The callback switches to the "pass" page only when this page sits inside a
        // SettingsWindow; in any other host the null-conditional makes it do nothing.
        Body.Children.Add(Links.PassPromo(() =>
            (Window.GetWindow(this) as SettingsWindow)?.ShowPage("pass")));
        Body.Children.Add(Hint("Your typing never leaves this PC unless you use AI on a selection, or turn on Memory Sync (encrypted before it leaves)."));
        Body.Children.Add(Links.LegalFooter());

        // BeginInvoke queues Refresh on this page's dispatcher, so the handler is safe whichever
        // thread raises Changed. The subscription lasts as long as the account object holds it.
        ctrl.Account.Changed += () => Dispatcher.BeginInvoke(Refresh);
    }

    /// <summary>
    /// The pill uses one color twice: at 16% alpha for the background and at full strength for the
    /// text.
    /// </summary>
    private static Border Status(string text, Color c) =>
        new()
        {
            Background = Theme.Brush(c, 0.16), CornerRadius = new CornerRadius(7),
            Padding = new Thickness(9, 3, 9, 3),
            Child = new TextBlock
            {
                Text = text, Foreground = Theme.Brush(c), FontSize = 12, FontWeight = FontWeights.SemiBold,
            },
        };

    /// <summary>
    /// Launch failures are swallowed so a missing browser handler does not break the button.
    /// </summary>
    private static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Win32Exception) { }
    }

    public override void Refresh()
    {
        var acct = Ctrl.Account;
        signedOut.Visibility = acct.SignedIn ? Visibility.Collapsed : Visibility.Visible;
        signedIn.Visibility = acct.SignedIn ? Visibility.Visible : Visibility.Collapsed;
        if (!acct.SignedIn) return;

        // An empty email falls back to the generic label.
        who.Text = acct.Email.Length > 0 ? acct.Email : "Signed in";

        var plan = acct.Plan;
        (Color color, string label) bm;
        // A null plan means the plan has not been loaded yet, so a faint placeholder badge is
        // shown until a later Refresh.
        if (plan == null) { bm = (Theme.TextFaint, "…"); planLine.Text = "Checking your plan…"; }
        else if (plan.TrialEnds is { } trialEnds && trialEnds > DateTime.UtcNow && plan.Plan == "trial")
        {
            // Days round up: 1.2 days left shows 2, and 0.3 shows 1. UtcNow is read again here, so
            // the difference can fall just below zero; Math.Max keeps the count at 0 in that case.
            var days = Math.Max(0, (int)Math.Ceiling((trialEnds - DateTime.UtcNow).TotalDays));
            // Example: 1 gives "TRIAL · 1 DAY LEFT" and 3 gives "TRIAL · 3 DAYS LEFT".
            bm = (Theme.Info, $"TRIAL · {days} DAY{(days == 1 ? "" : "S")} LEFT");
            planLine.Text = $"You're trying Pro. {plan.AiLeftToday} of {plan.AiDailyLimit} AI actions left today.";
        }
        else if (plan.Pro)
        {
            bm = (Theme.Pro, "PRO");
            planLine.Text = $"Thank you for supporting Lumina. {plan.AiLeftToday} of {plan.AiDailyLimit} AI actions left today.";
        }
        else
        {
            bm = (Theme.TextFaint, "FREE");
            planLine.Text = "Suggestions, autocorrect and grammar always work offline. Pro adds Lumina AI, voice typing, Memory Sync and Lumina Pass.";
        }

        badgeText.Text = bm.label;
        // The badge background is the chosen color at 85% alpha, under white text.
        badge.Background = Theme.Brush(bm.color, 0.85);
    }
}
