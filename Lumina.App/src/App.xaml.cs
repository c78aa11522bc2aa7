using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using WinForms = System.Windows.Forms;
using WRect = System.Windows.Rect;
using WColor = System.Windows.Media.Color;
using MColors = System.Windows.Media.Colors;
using Color = System.Drawing.Color;
using Lumina.App.Engine;
using Lumina.App.Ui;
using Lumina.Core;
using System.Windows;

namespace Lumina.App;

public partial class App : System.Windows.Application {
    const string PipeName = "Lumina.SingleInstance.Pipe";
    const string MutexName = "LuminaAppMutex";

    Mutex? mutex;
    WinForms.NotifyIcon? tray;
    WinForms.ToolStripMenuItem? statusItem, pauseItem;
    readonly Dictionary<string, WinForms.ToolStripMenuItem> toggles = new();

    public Controller Ctrl { get; private set; } = null!;
    public SettingsWindow? Window { get; private set; }

    protected override void OnStartup(StartupEventArgs e) {
        base.OnStartup(e);
        // Only the mutex handle is kept. Whether another copy is running is decided by the pipe
        // check on the next line.
        mutex = new Mutex(false, MutexName, out _);
        // If another copy answers on the pipe, it has just been told to show its window, so this
        // copy exits.
        if (PokeRunningCopy()) { Shutdown(); return; }
        bool hidden = e.Args.Contains("--hidden");

        Ctrl = new Controller();
        // Follows whatever the system startup entry says, so the setting can't drift from it.
        Ctrl.S.StartWithWindows = Controller.StartupEnabled();
        BuildTray();
        Ctrl.Changed += SyncTray;
        // The lock is set before Start, so the engine never runs unsigned past an ended grace, not
        // even briefly.
        Ctrl.Engine.Locked = !Ctrl.Account.MayRun;
        // Changed can fire from HTTP continuations on other threads, so the handler is moved onto
        // the UI thread.
        Ctrl.Account.Changed += () => Dispatcher.BeginInvoke(OnAccountChanged);
        Ctrl.Start();
        // Not awaited. A token revoked on the server shows up later as a sign-out through Changed.
        _ = Ctrl.Account.RefreshAsync();
        ListenForPokes();
        if (!Ctrl.Account.MayRun) { ShowSignIn(); return; }
        // The first window opens on a normal launch, or always until onboarding has been done
        // once, even with --hidden.
        if (!hidden && !Ctrl.S.StartHidden || !Ctrl.S.Onboarded) ShowFirstWindow();
    }

    /// Opens the window and marks onboarding done.
    void ShowFirstWindow() {
        ShowWindow();
        Ctrl.S.Onboarded = true;
        Ctrl.S.Save();
    }

    // ---------------- sign-in gate ----------------
    SignInWindow? signIn;
    public void ShowSignIn() {
        if (signIn == null) {
            signIn = new SignInWindow(Ctrl.Account, Ctrl.S.Accent);
            // Subscribed only once, because the sign-in window is created once and then reused.
            signIn.Allowed += () => {
                Ctrl.Engine.Locked=false; SyncTray();
                if (!Ctrl.S.Onboarded) ShowFirstWindow();
                else Ctrl.ShowToast("Signed in", Ctrl.Account.Email, Theme.Icons["check"], "#32D74B", 2000);
            };
        }
        // Shown without taking focus, so the user's typing in another app isn't interrupted.
        if (!signIn.IsVisible) { signIn.ShowActivated = false; signIn.Show(); } else signIn.Activate();
    }

    void OnAccountChanged() {
        // signed out, or the one-week grace ran out
        if (Ctrl.Account.MayRun || Ctrl.Engine.Locked) return;
        Ctrl.Engine.Locked=true; Ctrl.Popup.Dismiss(); Window?.Hide(); SyncTray(); ShowSignIn();
        Ctrl.ShowToast("Signed out of Lumina", "sign in again to keep typing smarter", Theme.Icons["person"], "#FFB340", 4000);
        // also as a system notification, which reaches the user right away
        tray?.ShowBalloonTip(4000, "Lumina", "You've been signed out. Click the Lumina icon to sign in again.", WinForms.ToolTipIcon.Info);
    }

    protected override void OnExit(ExitEventArgs e) {
        if (tray != null) { tray.Visible = false; tray.Dispose(); }
        Ctrl?.Shutdown();
        base.OnExit(e);
    }

    // ---------------- single instance ----------------
    static bool PokeRunningCopy() {
        try {
            using var c = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Any listener that answers within 300 ms counts as a running copy. The connect alone
            // wakes it up.
            c.Connect(300); return true;
        } catch (Exception ex) when (ex is TimeoutException or IOException) { return false; }
    }
    void ListenForPokes() {
        new Thread(() => {
            while (true) {
                try {
                    // A single-instance server is recreated for each poke. The 500 ms pause stops
                    // a tight loop when the pipe can't be created.
                    using var s = new NamedPipeServerStream(PipeName, PipeDirection.In, 1);
                    s.WaitForConnection(); Dispatcher.BeginInvoke(() => ShowWindow());
                } catch (IOException) { Thread.Sleep(500); }
            }
        }) { IsBackground = true, Name = "lumina-pipe" }.Start();
    }

    // ---------------- tray ----------------
    void BuildTray() {
        var menu = new WinForms.ContextMenuStrip { ShowImageMargin = false, ShowCheckMargin = true };
        statusItem = new WinForms.ToolStripMenuItem("Lumina is on") { Enabled = false };
        menu.Items.Add(statusItem);
        menu.Items.Add(new WinForms.ToolStripSeparator());
        pauseItem = new WinForms.ToolStripMenuItem("Pause", null, (_, _) => Ctrl.OnHotkey("pause"));
        menu.Items.Add(pauseItem);
        foreach (var (key, label) in new[] { ("suggestions", "Word suggestions"), ("autocorrect", "Autocorrect"), ("grammar", "Grammar checking") }) {
            var item = new WinForms.ToolStripMenuItem(label) { CheckOnClick = true };
            item.Click += (_, _) => Toggle(key, item.Checked);
            toggles[key] = item; menu.Items.Add(item);
        }
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add("Typing practice…", null, (_, _) => ShowWindow("game"));
        menu.Items.Add("Don't run in the current app", null, (_, _) => ExcludeCurrent());
        menu.Items.Add("Settings…", null, (_, _) => ShowWindow());
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add("Quit Lumina", null, (_, _) => Shutdown());
        // The menu state is refreshed on every opening, because settings can also change from the
        // settings window.
        menu.Opening += (_, _) => SyncTray();

        tray = new WinForms.NotifyIcon {
            Text = "Lumina",
            ContextMenuStrip = menu,
            Visible = true,
            Icon = AppIcon.Make(Ctrl.S.Accent)
        };
        tray.MouseClick += (_, e) => { if (e.Button == WinForms.MouseButtons.Left) ShowWindow(); };
    }

    void SyncTray() {
        if (tray == null) return;
        var s = Ctrl.S; bool paused = Ctrl.Engine.Paused;
        statusItem!.Text = Ctrl.Engine.Locked ? "Sign in to use Lumina"
            : paused ? "Lumina is paused"
            : s.Enabled ? "Lumina is on" : "Lumina is off";
        pauseItem!.Text = paused ? "Resume" : "Pause";
        toggles["suggestions"].Checked = s.Suggestions;
        toggles["autocorrect"].Checked = s.Autocorrect;
        toggles["grammar"].Checked = s.Grammar;
        // The icon looks dimmed when paused or turned off, but a locked state isn't shown on the
        // icon.
        tray.Icon = AppIcon.Make(s.Accent, paused || !s.Enabled);
    }

    void Toggle(string key, bool on) {
        var s = Ctrl.S;
        switch (key) { case "suggestions": s.Suggestions = on; break; case "autocorrect": s.Autocorrect = on; break; case "grammar": s.Grammar = on; break; }
        s.Save(); Ctrl.ApplySettings();
    }

    void ExcludeCurrent() {
        var c = Ctrl.Ctxt.Cur;
        // Skips an empty exe name, Lumina itself, and names already listed, compared without case.
        if (c.Exe.Length > 0 && c.Pid != Ctrl.Ctxt.OwnPid && !Ctrl.S.ExcludedApps.Any(a => a.Equals(c.Exe, StringComparison.OrdinalIgnoreCase))) {
            Ctrl.S.ExcludedApps.Add(c.Exe); Ctrl.S.Save();
            tray?.ShowBalloonTip(2500, "Lumina", $"Won't run in {c.Exe} any more.", WinForms.ToolTipIcon.Info);
        }
    }

    public void ShowWindow() => ShowWindow(null);
    public void ShowWindow(string? page) {
        // While locked, every attempt to open a window leads to sign-in instead, including pokes
        // from a second copy.
        if (Ctrl!.Engine.Locked) { ShowSignIn(); return; }
        Window ??= new SettingsWindow(Ctrl);
        Window.Show();
        // Activate alone doesn't restore a minimized window.
        if (Window.WindowState == WindowState.Minimized) Window.WindowState = WindowState.Normal;
        Window.Activate();
        if (page != null) Window.ShowPage(page);
    }
}

/// One captured piece of text: what was read (`Text`), the offset it started
/// at in the field (`Offset`), what was flagged (`Issues`), how it was
/// captured (`Mode`), and the clipboard to restore afterwards (`ClipBackup`,
/// null when there is none).
public sealed class Session {
    public Session(string text, int offset, List<Issue> issues, string mode = "typed", string? clipBackup = null) {
        Text = text;
        Offset = offset;
        Issues = issues;
        Mode = mode;
        ClipBackup = clipBackup;
    }

    public string Text { get; set; }
    public int Offset { get; }
    public List<Issue> Issues { get; set; }
    public string Mode { get; }
    public string? ClipBackup { get; }
}
