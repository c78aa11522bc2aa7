/*
 * Chooses the setup mode from command-line flags at startup. --quiet installs or uninstalls with
 * no UI and exits. Otherwise a setup file with no embedded app is rejected unless it is
 * uninstalling or run with a --preview flag, and then the setup window opens.
 */
using System;
using System.Linq;
using System.Windows;

namespace Lumina.Setup;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var uninstallFlag = e.Args.Contains("--uninstall");
        if (e.Args.Contains("--quiet"))
        {
            var silent = new Progress<(double, string)>(_ => { });
            if (uninstallFlag) Installer.Uninstall(removeData: false, silent);
            else Installer.Install(new InstallOptions(true, false, Array.Empty<string>(), false), silent);
            Shutdown();
            return;
        }

        if (!uninstallFlag && !Installer.HasPayload && !e.Args.Any(a => a.StartsWith("--preview")))
        {
            MessageBox.Show("This setup file is incomplete. Download Lumina again from lumina.example.",
                "Lumina Setup");
            Shutdown();
            return;
        }

        var window = new SetupWindow(uninstallFlag);
        window.Closed += (_, _) => Shutdown();
        window.Show();
    }
}
