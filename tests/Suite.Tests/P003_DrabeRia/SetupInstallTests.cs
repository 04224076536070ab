/*
 * Drives the setup core with zip payloads in memory. It covers a first install of the embedded
 * payload, updates that roll back when a file cannot be replaced, a refused payload, the
 * update-wait marker, and uninstall. Each test starts from an empty temp home, and Dispose
 * restores the two environment variables as they were before the constructor changed them.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using DrabeRia;

namespace Suite.Tests.P003_DrabeRia;

// The setup's steps as Program.Main and Program.Uninstall join them, with IXVOFEN_SETUP_ROOT and
// IXVOFEN_SETUP_DESKTOP in a temp folder. The registry test keys stay unset, so the stores are null and nothing
// outside that folder is touched; message boxes, the WScript.Shell shortcut and Reopen run on Windows only.
public sealed class SetupInstallTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("setup-").FullName;
    private readonly string? _root = Environment.GetEnvironmentVariable("IXVOFEN_SETUP_ROOT");
    private readonly string? _desktop = Environment.GetEnvironmentVariable("IXVOFEN_SETUP_DESKTOP");
    /// <summary>
    /// A fixed clock makes each install's recorded time repeatable; updates pass a minute later.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 1, 9, 0, 0);

    public SetupInstallTests()
    {
        Environment.SetEnvironmentVariable("IXVOFEN_SETUP_ROOT", Path.Combine(_home, "IXVOFEN"));
        Environment.SetEnvironmentVariable("IXVOFEN_SETUP_DESKTOP", Path.Combine(_home, "Desktop"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("IXVOFEN_SETUP_ROOT", _root);
        Environment.SetEnvironmentVariable("IXVOFEN_SETUP_DESKTOP", _desktop);
        Directory.Delete(_home, true);
    }

    /// <summary>
    /// Evaluated on every use rather than cached in this class.
    /// </summary>
    private static string Root => SetupCore.DefaultRoot;

    private static MemoryStream Zip(params (string Name, string Text)[] files)
    {
        var ms = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed, which is what writes
        // the entries out; the position is then rewound for reading.
        using (var za = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in files)
                using (var w = new StreamWriter(za.CreateEntry(name).Open(), Encoding.UTF8))
                    w.Write(text);
        ms.Position = 0;
        return ms;
    }

    /// <summary>
    /// Every file in a test payload holds just the version text, so reading any installed file
    /// shows which version it came from.
    /// </summary>
    private static MemoryStream Payload(string version) => Zip(
        (SetupCore.BrokerExe, version), (SetupCore.VersionFile, version), ("apps/ProgressBoard/ProgressBoard.dll", version));

    private static string Read(string name) => File.ReadAllText(Path.Combine(Root, name));

    [Fact]
    public void TheBuiltPayloadInstallsIntoAnEmptyRoot()
    {
        using var payload = new MemoryStream();
        // The payload embedded in the setup assembly is copied into memory so it can be inspected
        // and then installed from the beginning.
        typeof(SetupCore).Assembly.GetManifestResourceStream("payload.zip")!.CopyTo(payload);
        using (var zip = new ZipArchive(payload, ZipArchiveMode.Read, leaveOpen: true))
        {
            Assert.NotNull(zip.GetEntry(SetupCore.VersionFile));
            Assert.NotNull(zip.GetEntry(SetupCore.LauncherCmd));
            Assert.NotNull(zip.GetEntry("IXVOFEN.ico"));
            Assert.NotNull(zip.GetEntry("apps/ProgressBoard/ProgressBoard.exe"));
            Assert.NotNull(zip.GetEntry(AltaRo.AppLaunchManifest.FileName));
        }
        payload.Position = 0;

        var result = SetupCore.Install(payload, Root, Now, _ => false);

        Assert.Equal(SetupCore.Outcome.Installed, result.Outcome);
        Assert.False(string.IsNullOrWhiteSpace(result.Version));
        Assert.True(File.Exists(Path.Combine(Root, SetupCore.BrokerExe)));
        // Every app the launcher's manifest names is where the manifest says.
        foreach (var app in AltaRo.AppLaunchManifest.Load(Root).Apps)
            Assert.True(File.Exists(Path.Combine(Root, app.ExecutableRelativePath)), app.AppId);
    }

    [Fact]
    public void AnUpdateKeepsTheOldVersionAndRollsBackWhenAFileCannotBeReplaced()
    {
        Assert.Equal(SetupCore.Outcome.Installed, SetupCore.Install(Payload("v1"), Root, Now, _ => false).Outcome);
        // A folder stands where the new app file must go, so that file cannot be replaced.
        File.Delete(Path.Combine(Root, "apps", "ProgressBoard", "ProgressBoard.dll"));
        // A directory with the file's name makes the copy fail on any OS.
        Directory.CreateDirectory(Path.Combine(Root, "apps", "ProgressBoard", "ProgressBoard.dll"));
        var delay = SetupCore.RetryDelay;
        // A zero retry delay keeps the failing update fast; the static is restored in finally.
        SetupCore.RetryDelay = TimeSpan.Zero;
        try
        {
            var update = SetupCore.Install(Payload("v2"), Root, Now.AddMinutes(1), _ => false);

            // After a rollback the launcher, which could be replaced, reads v1 again, as does the
            // version file. The previous version is also kept in the folder the result names, and
            // the updating marker is gone.
            Assert.Equal(SetupCore.Outcome.RolledBack, update.Outcome);
            Assert.Equal("v1", Read(SetupCore.BrokerExe));
            Assert.Equal("v1", Read(SetupCore.VersionFile));
            Assert.Equal("v1", File.ReadAllText(Path.Combine(update.KeptAt!, SetupCore.BrokerExe)));
            Assert.False(File.Exists(Path.Combine(Root, SetupCore.UpdatingMarker)));
        }
        finally { SetupCore.RetryDelay = delay; }
    }

    [Fact]
    public void AnUpdateRollsBackWhenAFileInUseCannotBeReplacedAndLeavesThatFileAsItWas()
    {
        Assert.Equal(SetupCore.Outcome.Installed, SetupCore.Install(Payload("v1"), Root, Now, _ => false).Outcome);
        // The running board holds its dll open for reading (.NET's lock then refuses writers, as Windows does), and a
        // folder stands where the new copy is written beside it, so the replacement fails as on a locked Windows file.
        var dll = Path.Combine(Root, "apps", "ProgressBoard", "ProgressBoard.dll");
        Directory.CreateDirectory(dll + ".ixvofen-new");
        var delay = SetupCore.RetryDelay;
        SetupCore.RetryDelay = TimeSpan.Zero;
        try
        {
            SetupCore.Result update;
            // The read handle is held only for the install call and released before the assertions
            // read the file.
            using (new FileStream(dll, FileMode.Open, FileAccess.Read, FileShare.Read))
                update = SetupCore.Install(Payload("v2"), Root, Now.AddMinutes(1), _ => false);

            Assert.Equal(SetupCore.Outcome.RolledBack, update.Outcome);
            Assert.Equal("v1", Read(SetupCore.BrokerExe));
            Assert.Equal("v1", Read(SetupCore.VersionFile));
            Assert.Equal("v1", File.ReadAllText(dll));
        }
        finally { SetupCore.RetryDelay = delay; }
    }

    [Fact]
    public void APayloadWithABlankVersionIsRefusedAndNothingStays()
    {
        // A version file holding only a byte-order mark and whitespace counts as blank. The
        // install fails and leaves neither the launcher nor the version file.
        var result = SetupCore.Install(Zip((SetupCore.BrokerExe, "x"), (SetupCore.VersionFile, "\uFEFF \r\n")), Root, Now, _ => false);

        Assert.Equal(SetupCore.Outcome.Failed, result.Outcome);
        Assert.False(File.Exists(Path.Combine(Root, SetupCore.BrokerExe)));
        Assert.False(File.Exists(Path.Combine(Root, SetupCore.VersionFile)));
    }

    [Fact]
    public void TheWaitMarkerIsPutFoundValidForItsLifetimeAndTaken()
    {
        var full = Path.GetFullPath(Root);
        // Passed to ValidWaitMarker as its way of looking up a process's executable by id.
        static string? ExeOf(int pid) { using var p = Process.GetProcessById(pid); return p.MainModule?.FileName; }

        Assert.True(SetupCore.PutWaitMarker(full));
        var text = File.ReadAllText(Path.Combine(full, SetupCore.UpdateWaitMarker));
        Assert.True(SetupCore.ValidWaitMarker(text, DateTime.UtcNow, ExeOf));
        // The same marker is no longer valid a minute past its lifetime.
        Assert.False(SetupCore.ValidWaitMarker(text, DateTime.UtcNow + SetupCore.WaitMarkerLife + TimeSpan.FromMinutes(1), ExeOf));

        SetupCore.TakeWaitMarker(full);
        Assert.False(File.Exists(Path.Combine(full, SetupCore.UpdateWaitMarker)));
    }

    [Fact]
    public void UninstallRemovesWhatInstallPut()
    {
        Assert.Equal(SetupCore.Outcome.Installed, SetupCore.Install(Payload("v1"), Root, Now, _ => false).Outcome);
        var setup = Path.Combine(_home, "ixvofen-setup.exe");
        File.WriteAllText(setup, "setup");
        // The uninstaller copy placed here is what uninstall later keeps in the returned folder.
        Assert.True(WindowsAppsEntry.PlaceUninstaller(setup, Root));
        // On Windows, WScript.Shell writes this shortcut; here a file stands for it.
        var shortcut = Path.Combine(Directory.CreateDirectory(SetupCore.DesktopFolder()).FullName, "IXVOFEN.lnk");
        File.WriteAllText(shortcut, "lnk");

        var (outcome, kept, left) = WindowsAppsEntry.Uninstall(Root, Now, _ => false,
            WindowsAppsEntry.StoreFor(Environment.GetEnvironmentVariable),
            WindowsStartup.StoreFor(Environment.GetEnvironmentVariable), SetupCore.DesktopFolder());

        // Removed with nothing left over: the root is gone, and the desktop shortcut is gone from
        // the desktop. Both the shortcut, under a prefixed name, and the uninstaller are found in
        // the kept folder.
        Assert.Equal(WindowsAppsEntry.UninstallOutcome.Removed, outcome);
        Assert.Empty(left);
        Assert.False(Directory.Exists(Root));
        Assert.False(File.Exists(shortcut));
        Assert.True(File.Exists(Path.Combine(kept!, WindowsAppsEntry.UninstallerFile)));
        Assert.True(File.Exists(Path.Combine(kept!, "デスクトップ_IXVOFEN.lnk")));
    }
}
