/*
 * A settings page that builds its whole UI once in the constructor. It ties three toggles and
 * three list editors to privacy settings on S. Each list editor writes its new list back to S and
 * saves on every change. Refresh reads the controller's current window context and rebuilds a
 * status line that says whether Lumina is allowed in the last active window. An app can be
 * excluded by typing its name, by choosing from a dialog of running windowed processes, or with a
 * three-second timer that adds whichever app is in front when it fires.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Lumina.App.Engine;
using Lumina.App.Native;
using Lumina.App.Ui;
using Page = Lumina.App.Ui.Page;

namespace Lumina.App.Pages;

public sealed class PrivacyPage : Page
{
    /// <summary>
    /// Kept as a field so the timer callback in GrabSoon can add to it after construction.
    /// </summary>
    private readonly ListEditor apps;
    /// <summary>
    /// A single instance that Refresh rebuilds from inline runs on each call.
    /// </summary>
    private readonly TextBlock status = new()
    {
        TextWrapping = TextWrapping.Wrap, FontSize = 13,
        Foreground = Theme.Brush(Theme.TextDim)
    };

    public PrivacyPage(Controller ctrl) : base(ctrl, "Apps & Sites",
        "Choose exactly where Lumina is allowed to work. Excluded places are never read, learned from or changed.")
    {
        Body.Children.Add(new Border
        {
            Background = Theme.Brush(Colors.White, 0.06), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 4, 0, 12),
            Child = status
        });

        Body.Children.Add(new Card()
            .Add(ToggleRow("Skip private / incognito windows",
                "Detected from the window title (see keywords below).",
                () => S.IgnorePrivateWindows, v => S.IgnorePrivateWindows = v, "lock", "#FF375F"))
            .Add(ToggleRow("Never touch password fields",
                "Also skips fields whose label looks sensitive (card number, CVV, OTP, PIN, SSN…). Uses Windows UI Automation, in any app.",
                () => S.IgnorePasswordFields, v => S.IgnorePasswordFields = v, "shield", "#30D158"))
            .Add(ToggleRow("Skip search, address and recipient fields",
                "Browser address bars and To / Cc / Find boxes, where suggestions would just be noise.",
                () => S.SkipShortFields, v => S.SkipShortFields = v, "search", "#64D2FF")));

        // ---- excluded apps --------------------------------------------------

        Body.Children.Add(Section("Excluded apps"));
        // PickApp is the picker callback for this editor only; the websites and keywords editors
        // get null instead.
        apps = new ListEditor(S.ExcludedApps, "program name, e.g. notepad.exe", PickApp, 150);
        // The handler receives the whole list and replaces S.ExcludedApps with it before saving,
        // rather than applying a single edit.
        apps.Changed += v => { S.ExcludedApps = v; Save(); };

        var grab = new Button
        {
            Content = "Exclude the app I switch to in 3 seconds",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(14, 0, 14, 14)
        };
        grab.Click += (_, _) => GrabSoon();

        var appsCard = new Card().Add(new StackPanel
        {
            Children = { apps, grab }
        });
        Body.Children.Add(appsCard);

        // ---- excluded websites ----------------------------------------------

        Body.Children.Add(Section("Blocked websites"));
        var sites = new ListEditor(S.ExcludedSites, "domain or word, e.g. mybank.com", null, 120);
        sites.Changed += v => { S.ExcludedSites = v; Save(); };
        Body.Children.Add(new Card().Add(sites));
        Body.Children.Add(Hint("Works in every major browser. Lumina reads the address bar through " +
                               "Windows UI Automation and also matches the page title."));

        // ---- title keywords ----------------------------------------------------

        Body.Children.Add(Section("Window title keywords"));
        var keywords = new ListEditor(S.TitleKeywords, "e.g. Incognito", null, 120);
        keywords.Changed += v => { S.TitleKeywords = v; Save(); };
        Body.Children.Add(new Card().Add(keywords));
    }

    public override void Refresh()
    {
        var cur = Ctrl.Ctxt.Cur;
        // Clearing first stops runs from the previous call piling up; the empty-exe branch below
        // replaces the content through Text instead.
        status.Inlines.Clear();
        // An empty exe name means the context holds no usable window yet, so only a prompt is
        // shown.
        if (cur.Exe.Length == 0)
        {
            status.Text = "Switch to another app and Lumina will show whether it's active there.";
            return;
        }
        status.Inlines.Add(new Run("Last active window: "));
        status.Inlines.Add(new Bold(new Run(cur.Exe)) { Foreground = Theme.Brush(Theme.Text) });
        status.Inlines.Add(new Run(" — Lumina is "));
        if (cur.Allowed)
        {
            status.Inlines.Add(new Bold(new Run("allowed")) { Foreground = Theme.Brush(Theme.Good) });
            status.Inlines.Add(new Run(" here."));
        }
        else
        {
            status.Inlines.Add(new Bold(new Run("off")) { Foreground = Theme.Brush(Theme.Bad) });
            // The reason is shown only in the blocked case, in parentheses after "here".
            status.Inlines.Add(new Run($" here ({cur.Reason})."));
        }
    }

    /// <summary>A small picker listing the apps that currently own visible windows,
    /// so adding an exception is a single click.</summary>
    private string PickApp()
    {
        // Case-insensitive and sorted, so two spellings of one exe collapse into a single entry
        // and the list comes out alphabetical; the first title seen for each exe is the one kept.
        var known = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var proc in Process.GetProcesses())
        {
            // An InvalidOperationException on a process, for example one that exits while it is
            // being read, just skips it; finally disposes every Process either way.
            try
            {
                // Only processes with a titled main window are listed, and Lumina's own process is
                // left out so it cannot exclude itself.
                if (proc.MainWindowHandle != 0 && proc.MainWindowTitle.Length > 0 && proc.Id != Environment.ProcessId)
                {
                    var exe = Win32.ExeName((uint)proc.Id);
                    if (exe.Length > 0 && !known.ContainsKey(exe)) known[exe] = proc.MainWindowTitle;
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException) { }
            finally { proc.Dispose(); }
        }

        ListBox? list = new() { Height = 320 };
        // Titles longer than 48 characters are cut to 48 for display, while Tag keeps the bare exe
        // name that is returned.
        foreach ((var exe, var title) in known)
            list.Items.Add(new ListBoxItem
            {
                Content = $"{exe}   —   {(title.Length > 48 ? title[..48] : title)}",
                Tag = exe
            });

        Window? dlg = new()
        {
            Title = "Pick a running app", Width = 480, Height = 460,
            Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Theme.Brush("#1C1C22"), ResizeMode = ResizeMode.NoResize
        };

        // Stays empty when the dialog is closed without pressing Exclude or with nothing selected,
        // so the caller gets "".
        string chosen = "";
        Button ok = new() { Content = "Exclude", Tag = "primary", Margin = new Thickness(0, 12, 0, 0),
                            HorizontalAlignment = HorizontalAlignment.Right };
        ok.Click += (_, _) => { chosen = (list.SelectedItem as ListBoxItem)?.Tag as string ?? ""; dlg.Close(); };
        // A double-click reuses the button's handler by raising its Click event.
        list.MouseDoubleClick += (_, _) => ok.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        dlg.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                new TextBlock { Text = "Choose the app to exclude:", Margin = new Thickness(0, 0, 0, 10) },
                list,
                ok
            }
        };
        // ShowDialog blocks until the window closes, so chosen is final when it is returned.
        dlg.ShowDialog();
        return chosen;
    }

    private void GrabSoon()
    {
        Ctrl.ShowToast("Switch to the app now…", "3 seconds", Theme.Icons["app"], "#64D2FF", 3000);
        // A one-shot timer: it stops itself on its first tick.
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            // The context is refreshed at tick time, so it reflects the window in front three
            // seconds after the click, not the one in front when the button was pressed.
            var cur = Ctrl.Ctxt.Refresh();
            // Nothing is added when no exe is known or when the front window still belongs to
            // Lumina, for example if the user never switched away.
            if (cur.Exe.Length > 0 && cur.Pid != Ctrl.Ctxt.OwnPid)
            {
                apps.AddItem(cur.Exe);
                Ctrl.ShowToast("Excluded", cur.Exe, Theme.Icons["shield"], "#30D158", 2200);
            }
        };
        t.Start();
    }
}
