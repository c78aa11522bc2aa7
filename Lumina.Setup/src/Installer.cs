/*
 * Installs, launches and removes a per-user Windows app from a zip embedded in the setup
 * executable. Install stops running copies, clears the install folder, extracts the zip, copies
 * the setup executable in as the uninstaller, then writes shortcuts and current-user registry
 * entries. Uninstall undoes those steps in roughly reverse order. It ends by starting a detached
 * command process that deletes the running executable and the install folder once this process has
 * exited. Progress is reported as a fraction from 0 to 1 with a status line, at fixed points
 * between steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace Lumina.Setup;

/// <summary>
/// When PassBrowsers is empty, Install skips browser extension registration entirely; LaunchAfter
/// is not read by Install itself.
/// </summary>
public sealed record InstallOptions(bool StartWithWindows, bool DesktopShortcut,
    IReadOnlyCollection<string> PassBrowsers, bool LaunchAfter);

public static class Installer
{
    public const string AppName = "Lumina";
    public const string Publisher = "Lumina";
    public const string ExeName = "Lumina.exe";
    public const string Site = "https://lumina.example";

    private const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Lumina";

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "Lumina");

    public static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lumina");

    private static string StartMenuLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Lumina.lnk");

    private static string DesktopLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Lumina.lnk");

    private static string UninstallerPath => Path.Combine(InstallDir, "Uninstall Lumina.exe");

    public static string Version =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "2.0.0";

    /// <summary>
    /// Checks resource metadata only, without opening the stream that Install later reads.
    /// </summary>
    public static bool HasPayload =>
        Assembly.GetExecutingAssembly().GetManifestResourceInfo("payload.zip") != null;

    /// <summary>
    /// Counts as installed whenever the main executable exists, even if other files or registry
    /// entries are gone.
    /// </summary>
    public static bool IsInstalled => File.Exists(Path.Combine(InstallDir, ExeName));

    /// <summary>
    /// Installs (or repairs) Lumina. <paramref name="progress"/> reports (fraction 0..1, text).
    /// </summary>
    public static void Install(InstallOptions o, IProgress<(double, string)> progress)
    {
        // Running copies are stopped first so their files are not locked when the folder is
        // cleared and overwritten.
        progress.Report((0.02, "Closing Lumina if it's running…"));
        StopRunningCopies();

        progress.Report((0.05, "Removing the previous version…"));
        // Only the folder's contents are removed; the folder itself stays for extraction.
        if (Directory.Exists(InstallDir))
            foreach (var f in Directory.EnumerateFileSystemEntries(InstallDir))
                try
                {
                    if (Directory.Exists(f)) Directory.Delete(f, true);
                    else File.Delete(f);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A file may be held briefly after shutdown; the copy below overwrites.
                }

        progress.Report((0.06, "Unpacking Lumina…"));
        Directory.CreateDirectory(InstallDir);
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")
            ?? throw new InvalidOperationException("This setup file is incomplete (no app inside)."))
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
        {
            // Progress spans 0.06 to 0.84: with 100 entries, after 40 it reports 0.06 + 0.78 * 40
            // / 100 = 0.372. It reports every 20 entries and on the last one. An empty archive
            // never enters the loop, so there is no division by zero.
            var total = zip.Entries.Count;
            var done = 0;
            foreach (var entry in zip.Entries)
            {
                // GetFullPath resolves ".." segments, so the prefix check compares the real
                // target; entries outside the folder are skipped silently.
                var dest = Path.GetFullPath(Path.Combine(InstallDir, entry.FullName));
                if (!dest.StartsWith(InstallDir, StringComparison.OrdinalIgnoreCase)) continue; // zip-slip
                // Zip directory entries have names ending in '/' and carry no data to extract.
                if (entry.FullName.EndsWith('/')) Directory.CreateDirectory(dest);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    entry.ExtractToFile(dest, overwrite: true);
                }
                if (++done % 20 == 0 || done == total)
                    progress.Report((0.06 + 0.78 * done / total, $"Copying files… {done} of {total}"));
            }
        }

        progress.Report((0.86, "Creating shortcuts…"));
        var launcher = Path.Combine(InstallDir, ExeName);
        // The running setup executable becomes the uninstaller; the registry strings below start
        // it with --uninstall.
        File.Copy(Environment.ProcessPath!, UninstallerPath, overwrite: true);
        CreateShortcut(StartMenuLink, launcher, "Lumina — write faster, fix less");
        if (o.DesktopShortcut) CreateShortcut(DesktopLink, launcher, "Lumina");
        else TryDelete(DesktopLink);

        progress.Report((0.92, "Registering with Windows…"));
        // CreateSubKey opens the key if it already exists, so a repair replaces or removes the
        // autostart value instead of failing.
        using (var run = Registry.CurrentUser.CreateSubKey(RunKey)!)
        {
            if (o.StartWithWindows) run.SetValue(AppName, $"\"{launcher}\" --hidden");
            else run.DeleteValue(AppName, throwOnMissingValue: false);
        }
        // These are the values Windows reads to list the app under installed programs; the --quiet
        // variant lets uninstall run without the window.
        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey)!)
        {
            key.SetValue("DisplayName", AppName);
            key.SetValue("DisplayVersion", Version);
            key.SetValue("Publisher", Publisher);
            key.SetValue("DisplayIcon", launcher);
            key.SetValue("InstallLocation", InstallDir);
            key.SetValue("URLInfoAbout", Site);
            key.SetValue("UninstallString", $"\"{UninstallerPath}\" --uninstall");
            key.SetValue("QuietUninstallString", $"\"{UninstallerPath}\" --uninstall --quiet");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is in kilobytes and is taken after extraction and the uninstaller
            // copy: 52,428,800 bytes gives 51,200.
            key.SetValue("EstimatedSize", (int)(DirSize(InstallDir) / 1024), RegistryValueKind.DWord);
        }

        if (o.PassBrowsers.Count > 0)
        {
            progress.Report((0.96, "Adding the Lumina Pass browser extension…"));
            BrowserExtension.Register(o.PassBrowsers);
        }

        progress.Report((1.0, "Done"));
    }

    /// <summary>
    /// Does nothing if the executable is missing; the process handle is disposed at once, without
    /// waiting for the app.
    /// </summary>
    public static void Launch()
    {
        var launcher = Path.Combine(InstallDir, ExeName);
        if (File.Exists(launcher))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(launcher)
            {
                UseShellExecute = true,
                WorkingDirectory = InstallDir
            })?.Dispose();
    }

    /// <summary>
    /// Processes stop first so files can be deleted; the self-delete step runs last because it
    /// removes this executable.
    /// </summary>
    public static void Uninstall(bool removeData, IProgress<(double, string)> progress)
    {
        progress.Report((0.10, "Closing Lumina…"));
        StopRunningCopies();

        progress.Report((0.30, "Removing shortcuts and settings…"));
        TryDelete(StartMenuLink);
        TryDelete(DesktopLink);
        using (var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true))
            run?.DeleteValue(AppName, throwOnMissingValue: false);
        BrowserExtension.Unregister();
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);

        progress.Report((0.6, "Removing files…"));
        // The running executable is locked, so it is skipped here and left for ScheduleSelfDelete.
        // Empty subfolders remain until that step removes the folder.
        foreach (var f in Directory.Exists(InstallDir)
                     ? Directory.GetFiles(InstallDir, "*", SearchOption.AllDirectories)
                     : Array.Empty<string>())
            if (!f.Equals(Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
                TryDelete(f);

        if (removeData && Directory.Exists(DataDir))
        {
            progress.Report((0.85, "Deleting your Lumina memory and settings…"));
            // Only IOException is swallowed, so a permission failure on the data folder propagates
            // to the caller.
            try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { }
        }

        ScheduleSelfDelete();
        progress.Report((1.0, "Lumina has been removed"));
    }

    /// <summary>Stops Lumina processes running from this install folder.</summary>
    private static void StopRunningCopies()
    {
        // Matching on the module path means a same-named process outside the install folder is
        // left running.
        foreach (var p in System.Diagnostics.Process.GetProcessesByName("Lumina"))
            using (p)
            try
            {
                var path = p.MainModule?.FileName ?? "";
                if (path.StartsWith(InstallDir, StringComparison.OrdinalIgnoreCase))
                {
                    p.Kill();
                    // Waits at most 3 seconds; after that the folder cleanup continues even if the
                    // process is still exiting.
                    p.WaitForExit(3000);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or
                                     System.ComponentModel.Win32Exception)
            {
                // Raced with exit, or no rights to inspect — skip.
            }
    }

    /// <summary>Creates a .lnk shortcut via the WScript.Shell COM object.</summary>
    private static void CreateShortcut(string link, string target, string description)
    {
        var type = Type.GetTypeFromProgID("WScript.Shell");
        // If the scripting COM class isn't registered, no shortcut is created and no error is
        // raised.
        if (type == null) return;
        dynamic shell = Activator.CreateInstance(type)!;
        dynamic sc = shell.CreateShortcut(link);
        sc.TargetPath = target;
        sc.WorkingDirectory = Path.GetDirectoryName(target);
        // ",0" selects the first icon embedded in the target executable.
        sc.IconLocation = target + ",0";
        sc.Description = description;
        sc.Save();
    }

    /// <summary>
    /// Sums file lengths in every subfolder; it throws if the folder doesn't exist.
    /// </summary>
    private static long DirSize(string dir) =>
        Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);

    private static void TryDelete(string path)
    {
        // A missing file is a no-op, and locked or protected files are left in place without an
        // error.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The uninstaller can't delete itself or remove the folder it's running from,
    /// so a tiny detached process finishes the cleanup after we exit.
    /// </summary>
    private static void ScheduleSelfDelete()
    {
        // The two-second timeout gives this process time to exit and release its executable before
        // del and rmdir run.
        var script = $"/c timeout /t 2 /nobreak >nul & " +
                     $"del /f /q \"{Environment.ProcessPath}\" & rmdir /s /q \"{InstallDir}\"";
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", script)
        {
            CreateNoWindow = true,
            UseShellExecute = false
        })?.Dispose();
    }
}
