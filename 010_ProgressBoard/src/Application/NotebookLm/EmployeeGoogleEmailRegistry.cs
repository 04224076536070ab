/*
 * Loads, edits and saves the Google email list as a JSON file in a shared folder, using a version
 * number for optimistic concurrency. A caller loads the list, remembers Version, applies TrySet
 * and then calls Save with that remembered version. Save refuses if the file's version has moved
 * on. It also holds a mutex named for the file path, so savers using that name do not overlap.
 */
using System.IO;
using System.Text.Json;

namespace ProgressBoard.Application.NotebookLm;

/// <summary>
/// Googleメール台帳の共有ファイル入出力。版を確かめてから保存し、
/// 他の人の更新を上書きしない。
/// </summary>
public sealed class EmployeeGoogleEmailRegistry
{
    public const string FileName = "NotebookLM社員Googleメール_v1.json";
    public const string SchemaName = "nws/pm-notebooklm-employee-email/v1";
    public const string ConflictText = "ほかの人がGoogleメールを更新しました。最新の内容を読み直してから保存してください。";

    public string Schema { get; set; } = SchemaName;
    public long Version { get; set; }
    public List<EmployeeGoogleEmailPolicy.Entry> Entries { get; set; } = [];

    public static string PathOf(string folder) => Path.Combine(folder, FileName);

    public static EmployeeGoogleEmailRegistry Load(string folder)
    {
        var path = PathOf(folder);
        // A missing file yields an empty list at version 0; a file holding JSON null deserializes
        // to null and is rejected below.
        var registry = System.IO.File.Exists(path)
            ? JsonSerializer.Deserialize<EmployeeGoogleEmailRegistry>(System.IO.File.ReadAllText(path))
            : new();
        if (registry is null) throw new InvalidDataException("Googleメール台帳を読み取れません。");
        registry.Validate();
        return registry;
    }

    /// <summary>
    /// 登録の可否を確かめ、認められたときだけ台帳の項目を置き換える。
    /// </summary>
    public bool TrySet(Guid targetUserId, Guid actorUserId, bool actorEnabled, bool actorIsAdmin,
        string? email, out string reason)
    {
        // Entries changes only when the policy approves; on refusal, reason carries the message
        // and the list stays as it was.
        if (!EmployeeGoogleEmailPolicy.TrySet(Entries, targetUserId, actorUserId, actorEnabled,
            actorIsAdmin, email, out var updated, out reason))
        {
            return false;
        }

        Entries = updated.ToList();
        return true;
    }

    public void Save(string folder, long expectedVersion)
    {
        // Compares against this object's own version before taking the lock.
        if (Version != expectedVersion) throw new InvalidOperationException(ConflictText);
        var path = PathOf(folder);
        using var mutex = new System.Threading.Mutex(false, NonDestructiveFile.MutexNameFor(path));
        // Waits at most 5 seconds. On timeout the mutex is not owned, and this throw comes before
        // the try, so the finally does not release it.
        if (!mutex.WaitOne(TimeSpan.FromSeconds(5))) throw new IOException("ほかの人のGoogleメール更新が終わってから再試行してください。");
        try
        {
            // Rereads the file under the lock. If another save has moved it from 3 to 4, a caller
            // expecting 3 gets the conflict message.
            var current = System.IO.File.Exists(path) ? Load(folder).Version : 0;
            if (current != expectedVersion) throw new InvalidOperationException(ConflictText);
            Validate();
            // Version is raised before serializing so the written file carries the new number; the
            // first save of a new list goes from 0 to 1.
            Version++;
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            // The callback rereads the candidate file and throws unless it parses and validates as
            // a list.
            NonDestructiveFile.WriteText(path, json, "NotebookLM社員Googleメール更新前", candidate =>
            {
                (JsonSerializer.Deserialize<EmployeeGoogleEmailRegistry>(System.IO.File.ReadAllText(candidate))
                    ?? throw new InvalidDataException()).Validate();
            });
        }
        catch
        {
            // Any failure restores the in-memory version, so the same save can be retried with the
            // same expected version.
            Version = expectedVersion;
            throw;
        }
        finally { mutex.ReleaseMutex(); }
    }

    public void Validate()
    {
        // Rejects a foreign schema, a negative version, a null list, empty ids and blank emails,
        // and any user or email (ignoring case) that appears twice.
        if (Schema != SchemaName || Version < 0 || Entries is null
            || Entries.Any(x => x.UserId == Guid.Empty || string.IsNullOrWhiteSpace(x.Email))
            || Entries.GroupBy(x => x.UserId).Any(x => x.Count() > 1)
            || Entries.GroupBy(x => x.Email, StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1))
        {
            throw new InvalidDataException("Googleメール台帳の形式が不正です。");
        }
    }
}
