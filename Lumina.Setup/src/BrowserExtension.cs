using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Lumina.Setup;

/// <summary>The Windows browsers worth showing in the setup scan.</summary>
public sealed record Browser(string Id, string Name, string Exe, string ExtensionsKey, string UpdateUrl);

public static class BrowserExtension
{
    /// <summary>While this id is empty, nothing is side-loaded through the registry; each browser
    /// is opened on the extension's install page instead.</summary>
    public const string ChromiumId = "";

    private const string StoreUpdate = "https://clients2.google.com/service/update2/crx";
    private const string EdgeUpdate = "https://edge.microsoft.com/extensionwebstorebase/v1/crx";

    /// <summary>
    /// A null ExtensionsKey means the browser is never side-loaded and always gets the install
    /// page. Firefox's empty update URL is therefore never written.
    /// </summary>
    private static readonly (string Id, string Name, string Exe, string? ExtensionsKey, string UpdateUrl)[] Known =
    [
        ("chrome",  "Chrome",  "chrome.exe",  @"Software\Google\Chrome\Extensions",                StoreUpdate),
        ("edge",    "Edge",    "msedge.exe",  @"Software\Microsoft\Edge\Extensions",               EdgeUpdate),
        ("brave",   "Brave",   "brave.exe",   @"Software\BraveSoftware\Brave-Browser\Extensions", StoreUpdate),
        ("vivaldi", "Vivaldi", "vivaldi.exe", null,                                                StoreUpdate),
        ("opera",   "Opera",   "opera.exe",   null,                                                StoreUpdate),
        ("firefox", "Firefox", "firefox.exe", null,                                                ""),
    ];

    public static List<Browser> Detect()
    {
        var found = new List<Browser>();
        foreach (var (id, name, exe, key, updateUrl) in Known)
        {
            string? path = AppPath(exe);
            if (path is not null)
                found.Add(new Browser(id, name, path, key, updateUrl));
        }
        return found;
    }

    private static string? AppPath(string exe)
    {
        // The current-user hive is checked before the machine-wide one, so a per-user install
        // wins. Both registry views are read so that 32-bit and 64-bit registrations are found.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var sub = baseKey.OpenSubKey(@$"Software\Microsoft\Windows\CurrentVersion\App Paths\{exe}");
                    // The App Paths default value may be quoted, so it is trimmed before the
                    // existence check. An entry whose file no longer exists is skipped.
                    if (sub?.GetValue(null) is string path && File.Exists(path.Trim('"')))
                        return path.Trim('"');
                }
                catch (UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>The extension package is side-loaded only with an id and its folder in the install folder.</summary>
    public static bool HasPackage(string installDir) =>
        ChromiumId.Length > 0 && Directory.Exists(Path.Combine(installDir, "extension"));

    public static void Register(IReadOnlyCollection<string> browserIds)
    {
        // Ids for browsers that are not installed are ignored. Repeated ids have no extra effect,
        // because the loop runs over the detected browsers.
        foreach (var b in Detect().Where(b => browserIds.Contains(b.Id)))
        {
            if (ChromiumId.Length > 0 && b.ExtensionsKey is { } key)
            {
                // `update_url` is the Chrome-documented way to side-load an extension pointed at the Web Store.
                using var k = Registry.CurrentUser.CreateSubKey(key + @"\");
                k.SetValue("update_url", b.UpdateUrl);
            }
            else
            {
                // Hand the gesture back to the user with a URL.
                try
                {
                    // With UseShellExecute off, the detected browser executable opens the page,
                    // not the system default browser.
                    Process.Start(new ProcessStartInfo(b.Exe, $"https://setup.example/pass/extension?browser={b.Id}")
                        { UseShellExecute = false });
                }
                catch (System.ComponentModel.Win32Exception) { }
            }
        }
    }

    public static void Unregister()
    {
        // This mirrors the condition in Register, which writes registry keys only when the id is
        // set.
        if (ChromiumId.Length is 0) return;      // nothing was written to the registry
        foreach (var (_, _, _, key, _) in Known)
            if (key is not null) Registry.CurrentUser.DeleteSubKeyTree(key + @"\", throwOnMissingSubKey: false);
    }
}
