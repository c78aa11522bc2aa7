/*
 * Shows and edits what the store has learned: correction and shortcut rules, counted vocabulary,
 * blocked words and a phrase count, each on its own tab. Refresh copies the store's rules, words
 * and blocked set under the store's lock, then filters them by the search box and fills the three
 * tables. Every edit button calls a store method and then Refresh. The page also redraws on the
 * controller's Changed event while visible. Import and export move the whole memory as JSON
 * through file dialogs, and Forget wipes it after a confirmation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lumina.App.Ui;
using Page = Lumina.App.Ui.Page;
using Lumina.Core;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lumina.App.Pages;

public sealed class MemoryPage : Page
{
    private readonly Store store;
    private readonly TextBox search = new();

    /// <summary>
    /// Each header is paired by position with a number in the second array.
    /// </summary>
    private readonly SimpleTable rules = new(["TYPED", "BECOMES", "SOURCE", "APPLIED", "UNDONE"],
        [0, 0, 110, 70, 70]);
    private readonly SimpleTable words = new(["WORD", "TIMES USED", "PINNED"], [0, 110, 70]);
    private readonly SimpleTable blocked = new(["NEVER SUGGESTED"], [0]);

    private readonly TextBlock phraseLbl = new()
    { FontSize = 13.5, TextWrapping = TextWrapping.Wrap,
      Foreground = Theme.Brush(Theme.TextDim), Margin = new(0, 12, 0, 12) };
    private readonly ContentControl tabHost = new();

    public MemoryPage(Controller ctrl) : base(ctrl, "Memory",
        "Everything Lumina has learned about how you write. You're in control: edit, add or forget anything.")
    {
        store = ctrl.Store;

        var bar = new DockPanel { Margin = new(0, 6, 0, 10) };
        var forget = new Button { Content = "Forget everything", Tag = "danger", Margin = new(8, 0, 0, 0) };
        forget.Click += (_, _) => Forget();
        var import = new Button { Content = "Import", Margin = new(8, 0, 0, 0) };
        import.Click += (_, _) => Import();
        var export = new Button { Content = "Export", Margin = new(8, 0, 0, 0) };
        export.Click += (_, _) => Export();
        // Each button docks right in turn, so the first one added sits furthest right: left to
        // right the bar reads search, Export, Import, Forget everything, with the undocked search
        // box filling the remaining space.
        foreach (var b in new[] { forget, import, export })
        {
            DockPanel.SetDock(b, Dock.Right);
            bar.Children.Add(b);
        }
        search.TextChanged += (_, _) => Refresh();
        bar.Children.Add(Placeholder.Wrap(search, "Search memory…"));
        Body.Children.Add(bar);

        var tabStrip = new TabStrip(["Corrections & shortcuts", "Vocabulary", "Blocked words", "Phrases"]);
        Body.Children.Add(tabStrip);

        // Panes are built once and reused, and the tab strip's index selects by position, so this
        // order must match the tab labels.
        UIElement[] panes =
        [
            Pane(rules, "Add shortcut / correction",
                ["typed (e.g. omw)", "becomes (e.g. On my way)"],
                a => AddRule(a[0], a[1]), DelRules, ("Enable / disable", ToggleRule)),
            Pane(words, "Add word", ["word to remember"], a => AddWord(a[0]),
                DelWords, ("Never suggest", BlockWords)),
            Pane(blocked, "Block a word", ["word"], a => AddBlock(a[0]), Unblock, null, "Allow again"),
            PhrasesPane()
        ];
        tabStrip.SelectedChanged += i => tabHost.Content = panes[i];
        tabHost.Content = panes[0];
        tabHost.Margin = new(0, 12, 0, 0);
        Body.Children.Add(tabHost);

        // Refreshes only while the page is visible, so store changes made while it is hidden do
        // not rebuild its tables.
        ctrl.Changed += () => { if (IsVisible) Refresh(); };
    }

    /// <summary>
    /// Builds a table with one entry row beneath it: one text box per placeholder, then add,
    /// optional extra and delete buttons docked right, so delete ends up rightmost.
    /// </summary>
    private UIElement Pane(SimpleTable table, string addLabel, string[] placeholders,
        Action<string[]> add, Action del, (string, Action)? extra, string delText = "Delete selected")
    {
        var pane = new StackPanel();
        pane.Children.Add(table);

        var row = new DockPanel { Margin = new(0, 10, 0, 0) };
        var edits = placeholders.Select(_ => new TextBox()).ToArray();

        var remove = new Button { Content = delText, Margin = new(8, 0, 0, 0) };
        remove.Click += (_, _) => del();
        DockPanel.SetDock(remove, Dock.Right);
        row.Children.Add(remove);
        // Deconstructs the nullable pair; when it is null, as for the blocked pane, no second
        // button is created.
        if (extra is var (label, action))
        {
            var other = new Button { Content = label, Margin = new(8, 0, 0, 0) };
            other.Click += (_, _) => action();
            DockPanel.SetDock(other, Dock.Right);
            row.Children.Add(other);
        }

        var addBtn = new Button { Content = addLabel, Tag = "primary", Margin = new(8, 0, 0, 0) };
        addBtn.Click += (_, _) =>
        {
            // The add callback receives trimmed texts in placeholder order. The boxes are cleared
            // afterwards even if the callback rejected the input.
            add(edits.Select(e => e.Text.Trim()).ToArray());
            foreach (var e in edits) e.Clear();
        };
        DockPanel.SetDock(addBtn, Dock.Right);
        row.Children.Add(addBtn);

        var fields = new Grid();
        for (var i = 0; i < edits.Length; i++)
        {
            // Default columns share the width equally, so two placeholders get half the row each.
            fields.ColumnDefinitions.Add(new ColumnDefinition());
            var g = Placeholder.Wrap(edits[i], placeholders[i]);
            g.Margin = new(i > 0 ? 8 : 0, 0, 0, 0);
            Grid.SetColumn(g, i);
            fields.Children.Add(g);
        }
        row.Children.Add(fields);
        pane.Children.Add(row);
        return pane;
    }

    private UIElement PhrasesPane()
    {
        var full = new StackPanel();
        full.Children.Add(phraseLbl);
        var clear = new Button { Content = "Clear learned phrases", HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        clear.Click += (_, _) => { store.ClearNgrams(); Refresh(); };
        full.Children.Add(clear);
        return full;
    }

    /// <summary>
    /// Case-insensitive substring test; a blank query matches everything, and " OMW " matches "omw
    /// On my way".
    /// </summary>
    private bool Match(string text)
    {
        var q = search.Text.Trim().ToLowerInvariant();
        return q.Length == 0 || text.ToLowerInvariant().Contains(q);
    }

    public override void Refresh()
    {
        List<Rule> ruleSnap;
        List<(string Word, WordEntry Entry)> wordSnap;
        List<string> blockedSnap;
        // Copies are taken under the lock so the sorting and filtering below run without holding
        // it. Word entries are rebuilt as new WordEntry values rather than shared.
        using (store.Sync.EnterScope())
        {
            ruleSnap = [.. store.Rules.Values];
            wordSnap = [.. store.Words.Select(kv => (kv.Key, new WordEntry(kv.Value.Count, kv.Value.LastUsed, kv.Value.Pinned)))];
            blockedSnap = [.. store.Blocked];
        }
        // Sources missing from this map are shown under their raw name; "pending" and "observing"
        // both read as "Watching".
        var label = new Dictionary<string, string>
        {
            ["user"] = "You", ["learned"] = "Learned", ["pending"] = "Watching", ["observing"] = "Watching"
        };

        // Non-"keep" rules sort user rules first, because false orders before true, then
        // alphabetically by typed text. The key is r.Original, which the delete and toggle actions
        // get back through SelectedKeys. The applied column shows Applied for user and learned
        // rules and Kept for every other source.
        IEnumerable<(string, (string, bool, bool)[])> KeptRows() =>
            from r in ruleSnap
            where r.Source != "keep" && Match(r.Original + " " + r.Corrected)
            orderby r.Source != "user", r.Original
            select (r.Original, new[]
            {
                (r.Original, false, false),
                (r.Enabled ? r.Corrected : r.Corrected + "  (off)", false, !r.Enabled),
                (label.GetValueOrDefault(r.Source, r.Source), false, true),
                ((r.Source is "user" or "learned" ? r.Applied : r.Kept).ToString(), true, true),
                (r.Rejected.ToString(), true, true)
            });

        // "keep" rules, which record undone corrections, follow all other rules and are matched on
        // the typed text alone.
        rules.SetRows(KeptRows().Concat(
            from r in ruleSnap
            where r.Source == "keep" && Match(r.Original)
            orderby r.Original
            select (r.Original, new[]
            {
                (r.Original, false, false),
                ("kept as typed", false, false),
                ("You undid it", false, true),
                ("", true, false),
                (r.Rejected.ToString(), true, true)
            })));

        // Pinned words come first, then higher counts, capped at 3000 rows. Counts use N0
        // grouping, so 12345 shows as "12,345" under an English culture.
        words.SetRows(wordSnap.Where(w => Match(w.Word))
            .OrderByDescending(w => w.Entry.Pinned).ThenByDescending(w => w.Entry.Count).Take(3000)
            .Select(w => (w.Word, new[] { (w.Word, false, false), (w.Entry.Count.ToString("N0"), true, true), (w.Entry.Pinned ? "★" : "", true, false) })));

        blocked.SetRows(blockedSnap.Where(Match).Order()
            .Select(b => (b, new[] { (b, false, false) })));

        // The phrase count is read after the lock is released.
        phraseLbl.Text = $"Lumina has learned {store.NgramRows():N0} word pairs and triples from your typing. They power next-word " +
                         "prediction and phrase suggestions. Only short word sequences are stored, never whole sentences or numbers.";
    }

    // -- operations ---------------------------------------------------------

    private void AddRule(string typed, string becomes)
    {
        // Blank or identical pairs are ignored. The typed key is lowercased while the replacement
        // keeps its casing, so "OMW" → "On my way" is stored under "omw".
        if (typed.Length > 0 && becomes.Length > 0 && typed != becomes)
        {
            store.SetRule(typed.ToLowerInvariant(), becomes, "user", true);
            Refresh();
        }
    }

    private void DelRules()
    {
        foreach (var k in rules.SelectedKeys) store.DeleteRule(k);
        Refresh();
    }

    private void ToggleRule()
    {
        foreach (var k in rules.SelectedKeys)
        {
            // Keeps the replacement and source and flips only Enabled; keys no longer in the store
            // are skipped.
            if (store.GetRule(k) is { } r) store.SetRule(k, r.Corrected, r.Source, !r.Enabled);
        }
        Refresh();
    }

    private void AddWord(string word)
    {
        if (word.Length > 0)
        {
            store.PinWord(word);
            Refresh();
        }
    }

    private void DelWords()
    {
        foreach (var k in words.SelectedKeys) store.DeleteWord(k);
        Refresh();
    }

    private void BlockWords()
    {
        foreach (var k in words.SelectedKeys)
        {
            // The block list gets the lowercased word, but the vocabulary entry is deleted under
            // its original key.
            store.Block(k.ToLowerInvariant());
            store.DeleteWord(k);
        }
        Refresh();
    }

    private void AddBlock(string word)
    {
        if (word.Length > 0)
        {
            store.Block(word.ToLowerInvariant());
            Refresh();
        }
    }

    private void Unblock()
    {
        foreach (var k in blocked.SelectedKeys) store.Unblock(k);
        Refresh();
    }

    private void Export()
    {
        var dlg = new SaveFileDialog { FileName = "lumina-memory.json", Filter = "JSON (*.json)|*.json" };
        if (dlg.ShowDialog() == true)
        {
            File.WriteAllText(dlg.FileName, store.ExportJson().ToJsonString(
                new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    private void Import()
    {
        var dlg = new OpenFileDialog { Filter = "JSON (*.json)|*.json" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // A null parse result is turned into a JsonException so it takes the same warning path
            // as malformed input. Exceptions outside the filtered list propagate.
            store.ImportJson(JsonNode.Parse(File.ReadAllText(dlg.FileName)) ?? throw new JsonException());
        }
        catch (Exception e) when (e is IOException or JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
        {
            MessageBox.Show(Window.GetWindow(this),
                "That file isn't a valid Lumina memory export.", "Import failed",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Runs even after a failed import, so the tables show whatever the store now holds.
        Refresh();
    }

    private void Forget()
    {
        // The dialog defaults to No, so nothing is wiped unless Yes is chosen explicitly.
        if (MessageBox.Show(Window.GetWindow(this),
                "This permanently deletes learned words, phrases, corrections, shortcuts and blocked words.",
                "Forget everything?", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) == MessageBoxResult.Yes)
        {
            store.Wipe("all");
            Refresh();
            // Raising the controller's change event also re-runs this page's own Changed handler,
            // which refreshes again while the page is visible.
            Ctrl.NotifyChanged();
        }
    }
}
