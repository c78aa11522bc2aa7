using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lumina.App.Ui;

/// <summary>
/// The sign-in gate: an emailed sign-in link, password sign-in or a new account, or the
/// one-week grace. Raises Allowed once the account may run. Created once and shown again, so
/// closing only hides it.
/// </summary>
public sealed class SignInWindow : Window
{
    private readonly Account account;
    private readonly TextBox name = new(), email = new();
    private readonly PasswordBox password = new();
    private readonly CheckBox news = new() { Content = "Send me product news", Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0), FontSize = 13 };
    private readonly Button sendLink = new() { Content = "Email me a sign-in link", Tag = "primary" };
    private readonly Button signIn = new() { Content = "Sign in" }, create = new() { Content = "Create account" };
    private readonly Button grace = new() { Content = "Try Lumina for a week first", Tag = "flat", HorizontalAlignment = HorizontalAlignment.Left };
    private CancellationTokenSource? polling;

    public event Action? Allowed;

    public SignInWindow(Account account, string accent)
    {
        this.account = account;
        Title = "Sign in to Lumina";
        Width = 440; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Theme.Brush(Theme.Base);
        Icon = AppIcon.Render(64, Theme.Rgb(accent));

        var body = new StackPanel { Margin = new Thickness(28, 24, 28, 24) };
        body.Children.Add(new TextBlock { Text = "Welcome to Lumina", Style = (Style)Application.Current.Resources["H1"], FontSize = 24 });
        body.Children.Add(new TextBlock
        {
            Text = "Enter your email and we'll send you a sign-in link — no password. New accounts start a free trial of Pro.",
            Style = (Style)Application.Current.Resources["Dim"], FontSize = 13, Margin = new Thickness(0, 6, 0, 14),
        });
        body.Children.Add(Field("Name", name));
        body.Children.Add(Field("Email", email));
        // The email field is prefilled from the account.
        email.Text = account.Email;
        body.Children.Add(news);
        sendLink.Margin = new Thickness(0, 14, 0, 0);
        body.Children.Add(sendLink);

        body.Children.Add(new TextBlock { Text = "OR USE A PASSWORD", Style = (Style)Application.Current.Resources["Section"] });
        body.Children.Add(Field("Password", password));
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        signIn.Margin = new Thickness(0, 0, 8, 0);
        buttons.Children.Add(signIn);
        buttons.Children.Add(create);
        body.Children.Add(buttons);
        body.Children.Add(status);
        grace.Margin = new Thickness(0, 14, 0, 0);
        body.Children.Add(grace);
        Content = body;

        sendLink.Click += async (_, _) => await SendLink();
        signIn.Click += async (_, _) => await PasswordSignIn(create: false);
        create.Click += async (_, _) => await PasswordSignIn(create: true);
        grace.Click += (_, _) =>
        {
            // ShowGrace runs in both branches, so the button disappears once the week can no
            // longer start.
            if (account.StartGrace()) Allow();
            else Say("Your free week is over. Sign in to keep using Lumina.", Theme.Warn);
            ShowGrace();
        };
        // Hiding stops link polling, and showing again re-checks whether the grace button belongs.
        IsVisibleChanged += (_, _) => { if (!IsVisible) polling?.Cancel(); else ShowGrace(); };
    }

    private static StackPanel Field(string label, Control box)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        panel.Children.Add(new TextBlock { Text = label, FontSize = 12.5, Margin = new Thickness(0, 0, 0, 4) });
        panel.Children.Add(box);
        return panel;
    }

    private void Say(string text, Color color)
    {
        status.Text = text;
        status.Foreground = Theme.Brush(color);
    }

    /// <summary>The grace can be started once; after it has run out only signing in is left.</summary>
    private bool GraceLeft => !account.GraceUsed || account.MayRun;

    private void ShowGrace() => grace.Visibility = GraceLeft ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The grace button stays enabled while a request runs.
    /// </summary>
    private void Busy(bool on) => sendLink.IsEnabled = signIn.IsEnabled = create.IsEnabled = !on;

    private async Task SendLink()
    {
        if (email.Text.Trim().Length == 0) { Say("Enter your email first.", Theme.Warn); return; }
        Busy(true);
        Say("Sending…", Theme.TextDim);
        var (req, error) = await account.RequestEmailLinkAsync(name.Text.Trim(), email.Text.Trim(), news.IsChecked == true);
        Busy(false);
        if (req == null)
        {
            Fail(error);
            return;
        }
        Say($"Check your email and open the link. It shows the code {req.Code}.", Theme.Text);
        // A new link replaces any loop still polling for an earlier one.
        polling?.Cancel();
        var cts = polling = new CancellationTokenSource();
        try
        {
            while (true)
            {
                // The link is polled every 3 seconds until its state leaves "pending". Cancelling
                // during the delay ends the loop through TaskCanceledException.
                await Task.Delay(TimeSpan.FromSeconds(3), cts.Token);
                var state = await account.PollEmailLinkAsync(req);
                // A hide or a newer link may cancel while this poll is in flight, and then its
                // answer must not touch the window.
                if (cts.IsCancellationRequested) return;
                if (state == "pending") continue;
                if (state == "approved" && account.MayRun) Allow();
                else Say($"The sign-in link is {state}. Send it again to try once more.", Theme.Warn);
                return;
            }
        }
        catch (TaskCanceledException) { }
    }

    private async Task PasswordSignIn(bool create)
    {
        if (email.Text.Trim().Length == 0 || password.Password.Length == 0) { Say("Enter your email and password.", Theme.Warn); return; }
        Busy(true);
        Say(create ? "Creating your account…" : "Signing in…", Theme.TextDim);
        var error = await account.SignInAsync(email.Text.Trim(), password.Password, create, news.IsChecked == true);
        Busy(false);
        // A sign-in without an error still needs MayRun before the app may run.
        if (error == null && account.MayRun) { Allow(); return; }
        Fail(error);
    }

    /// <summary>Shows why a sign-in failed; when the service was out of reach, points at the grace week while it is left.</summary>
    private void Fail(string? error) =>
        Say(error + (account.LastFailureWasNetwork && GraceLeft ? " You can try Lumina for a week while offline." : ""), Theme.Bad);

    private void Allow()
    {
        status.Text = "";
        // The window is reused, so the password is cleared before it can show again.
        password.Clear();
        // The window is hidden before Allowed, so a listener that opens another window finds this
        // one gone.
        Hide();
        Allowed?.Invoke();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing is cancelled and turned into Hide, so the same instance can be shown again.
        e.Cancel = true;
        Hide();
    }
}
