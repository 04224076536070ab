using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using AltaRo;
using BriveNix.Core;
using LandeRia.Storage;

namespace LandeRia.Wpf;

/// <summary>
/// Starts an app with the signed-in session. The child gets only a request id and this process's
/// id on its command line; the session travels in a one-time hand-off signed with this PC's
/// hand-off key (008 OneTimeHandoffAuthority), bound to parent, child, app, binary and Windows user,
/// and kept in the local hand-off folder until HandoffLoginResolver redeems it.
/// </summary>
public static class AuthenticatedAppLauncher
{
    public const string RequestArgument = "--brilevio-handoff";
    public const string ParentArgument = "--brilevio-parent-pid";

    /// <summary>How long a child has to redeem its hand-off.</summary>
    public static readonly TimeSpan HandoffLifetime = TimeSpan.FromMinutes(2);

    public static Process Launch(AppLaunchTarget target, IssuedAuthSession session, CentralSessionContext? central,
        IReadOnlyList<string>? arguments, string? localFolder = null)
    {
        if (!string.Equals(target.AppId, session.AppId, StringComparison.Ordinal))
            throw new InvalidOperationException("The session was issued for another app.");
        if (!File.Exists(target.ExecutablePath)) throw new FileNotFoundException(target.ExecutablePath);
        var request = new BrilevioHandoffArgs { RequestId = Guid.NewGuid().ToString("N"), ParentPid = Environment.ProcessId };
        var start = new ProcessStartInfo(target.ExecutablePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(target.ExecutablePath)!,
        };
        foreach (var argument in arguments ?? []) start.ArgumentList.Add(argument);
        foreach (var argument in HandoffLoginResolver.ToArguments(request)) start.ArgumentList.Add(argument);
        var child = Process.Start(start) ?? throw new InvalidOperationException("The app did not start.");
        try
        {
            IssueHandoff(request, child.Id, target.ExecutablePath, session, central, localFolder);
        }
        catch
        {
            try { child.Kill(); } catch (InvalidOperationException) { }
            throw;
        }
        return child;
    }

    /// <summary>Writes the signed hand-off that the child process redeems with HandoffLoginResolver.</summary>
    public static void IssueHandoff(BrilevioHandoffArgs request, int childPid, string executablePath,
        IssuedAuthSession session, CentralSessionContext? central, string? localFolder = null)
    {
        var folder = HandoffLoginResolver.HandoffFolder(localFolder);
        foreach (var spent in Directory.EnumerateFiles(folder, "*.spent"))
            if (File.GetLastWriteTimeUtc(spent) < DateTime.UtcNow.AddDays(-1)) File.Delete(spent);
        var authority = new OneTimeHandoffAuthority(HandoffLoginResolver.HandoffKey(folder));
        var envelope = authority.Issue(new HandoffRequest(Guid.ParseExact(request.RequestId, "N"), request.ParentPid, childPid,
            session.AppId, Path.GetFullPath(executablePath), BinaryHash(executablePath), HandoffLoginResolver.CurrentUserSid(),
            central?.SessionGeneration ?? 0, DateTimeOffset.UtcNow + HandoffLifetime));
        var file = new HandoffFile(envelope.Payload, envelope.Signature, session.Handle, central?.ToJson());
        var path = HandoffLoginResolver.HandoffPath(folder, request.RequestId);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(file));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>SHA-256 of the file, as 64 upper-case hex characters.</summary>
    public static string BinaryHash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}

internal sealed record HandoffFile(string Payload, string Signature, string SessionHandle, string? Central);
