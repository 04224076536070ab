using System.IO.Compression;
using System.Text;
using DrabeRia;

namespace Suite.Tests.P003_DrabeRia;

public class SetupInstallTests
{
    private static MemoryStream Zip(params (string Name, string Text)[] files)
    {
        var ms = new MemoryStream();
        using (var za = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in files)
                using (var w = new StreamWriter(za.CreateEntry(name).Open(), Encoding.UTF8))
                    w.Write(text);
        ms.Position = 0;
        return ms;
    }

    [Fact]
    public void InstallsIntoAnEmptyRoot_ThenAnUpdateWithoutAVersionRollsBack()
    {
        var root = Directory.CreateTempSubdirectory("setup-").FullName;
        try
        {
            var now = new DateTime(2026, 12, 1, 9, 0, 0);
            var first = SetupCore.Install(Zip((SetupCore.BrokerExe, "v1"), (SetupCore.VersionFile, "1.0.0")), root, now, _ => false);
            Assert.Equal(SetupCore.Outcome.Installed, first.Outcome);
            Assert.Equal("1.0.0", first.Version);
            Assert.Equal("v1", File.ReadAllText(Path.Combine(root, SetupCore.BrokerExe)));

            // The payload lacks the version file: the update is rolled back to the kept copy.
            File.Delete(Path.Combine(root, SetupCore.VersionFile));
            var bad = SetupCore.Install(Zip((SetupCore.BrokerExe, "v2")), root, now.AddMinutes(1), _ => false);
            Assert.Equal(SetupCore.Outcome.RolledBack, bad.Outcome);
            Assert.Equal("v1", File.ReadAllText(Path.Combine(root, SetupCore.BrokerExe)));

            Assert.Equal(SetupCore.Outcome.EmptyPayload, SetupCore.Install(Zip(("other.txt", "x")), root, now, _ => false).Outcome);
        }
        finally { Directory.Delete(root, true); }
    }
}
