/*
 * Immutable records describe shared folders, the files inside them and the outcome of a share
 * operation, with ShareResult factories building success results or failure messages that pair a
 * reason with the next step.
 */
using System;
using System.IO;

namespace ProgressBoard.Application.Share;

/// <summary>作業フォルダー内の共有フォルダー。</summary>
public sealed record ShareFolder(
    string Path, string Name, int? OwnerUserId, string? AdminFolderId, bool IsOwn)
{
    /// <summary>
    /// True whenever an admin folder id is present, regardless of IsOwn.
    /// </summary>
    public bool AdminCreated => AdminFolderId is not null;
}

/// <summary>共有フォルダー内のファイル1件。</summary>
public sealed record ShareFile(
    string Path, string Name, long Size, DateTime Changed, bool IsFolder);

/// <summary>共有操作の結果。失敗時のメッセージは「理由 → 次にどこを押すか」。</summary>
public sealed record ShareResult(bool Ok, string Message, string? Path = null)
{
    /// <summary>
    /// Failures never carry a Path; the message is the reason, a full-width space, an arrow, then
    /// the next step.
    /// </summary>
    public static ShareResult Fail(string reason, string next) => new(false, $"{reason}　→ {next}");
    public static ShareResult Done(string message, string? path = null) => new(true, message, path);
}
