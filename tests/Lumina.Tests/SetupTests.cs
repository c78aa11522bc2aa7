using System.IO.Compression;
using Lumina.Setup;

namespace Lumina.Tests;

public class SetupTests
{
    [Fact]
    public void TheBuiltSetupCarriesThePayloadWithTheAppAndItsWordListAtTheRoot()
    {
        Assert.True(Installer.HasPayload);
        // Entries are matched by FullName, so each file has to sit at the archive root rather than
        // inside a folder.
        using var zip = new ZipArchive(typeof(Installer).Assembly.GetManifestResourceStream("payload.zip")!);
        var names = zip.Entries.Select(e => e.FullName).ToList();
        Assert.Contains(Installer.ExeName, names);
        Assert.Contains("english.txt", names);
        Assert.Contains("Lumina.Core.dll", names);
    }
}
