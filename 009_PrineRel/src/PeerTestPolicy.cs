/*
 * Keeps a JSON list of the peer addresses each employee may send test mail to, with two side
 * files: one names employees whose test has ended, and one archives removed registrations. Every
 * public store method takes an in-process lock and then an exclusive lock file, so threads and
 * other processes do not interleave reads and writes. Each file is written to a temporary path and
 * then passed to LocalFileGate.Replace. Register clears an ended mark, End sets it, and AllowsAll
 * refuses every send once it is set. PeerTestRecipients separately splits a preview's Cc and Bcc
 * and drops the sender's own copies.
 */
using System.Net.Mail;
using System.Text.Json;

using LandeRia.Storage;

namespace PrineRel;

public sealed class PeerTestRegistrationStore
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    readonly string path;
    /// <summary>
    /// Only guards threads in this process; LockFile extends the exclusion to other processes using
    /// the same path.
    /// </summary>
    readonly object gate = new();

    public PeerTestRegistrationStore(string path)
    {
        this.path = path;
        // Creates the parent folder up front, so later writes of temp and side files next to path
        // find their directory.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    }

    public PeerTestRegistration Register(string employeeId, string selfEmail, string peerEmail)
    {
        var self = Address(selfEmail);
        var peer = Address(peerEmail);
        // Both addresses are normalized before this check, so a peer that differs from self only
        // in case or display name is rejected.
        if (string.IsNullOrWhiteSpace(employeeId) || string.Equals(self, peer, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("本人と相手の社員メールアドレスを確認してください。");
        lock (gate)
        {
            using var _ = LockFile();
            var all = Load();
            // Dropping any earlier row for this employee and peer keeps one row per pair and
            // refreshes its timestamp.
            all.RemoveAll(x => x.EmployeeId == employeeId && x.PeerEmail == peer);
            var row = new PeerTestRegistration(employeeId, self, peer, DateTimeOffset.UtcNow.ToString("O"));
            all.Add(row);
            Save(all);
            // Re-registering reopens an ended test, and Resume relies on the locks already held
            // here.
            Resume(employeeId);
            return row;
        }
    }

    /// <summary>手動登録を外した事実は、退避場所へ追記する。</summary>
    string RemovedPath => path + ".外した.json";

    public bool Remove(string employeeId, string selfEmail, string peerEmail)
    {
        var self = Address(selfEmail);
        var peer = Address(peerEmail);
        lock (gate)
        {
            using var _ = LockFile();
            var all = Load();
            var gone = all.Where(x => x.EmployeeId == employeeId
                                         && x.SelfEmail == self && x.PeerEmail == peer).ToList();
            if (gone.Count == 0)
                return false;
            // Removed rows are appended to the archive before the main list shrinks, so a failure
            // between the two writes leaves a row in both files rather than in neither.
            var removed = File.Exists(RemovedPath)
                ? JsonSerializer.Deserialize<List<PeerTestRegistration>>(File.ReadAllText(RemovedPath), Json) ?? []
                : [];
            removed.AddRange(gone);
            var removeTemp = RemovedPath + ".tmp";
            File.WriteAllText(removeTemp, JsonSerializer.Serialize(removed, Json), new System.Text.UTF8Encoding(false));
            LocalFileGate.Replace(removeTemp, RemovedPath);
            all.RemoveAll(gone.Contains);
            Save(all);
            return true;
        }
    }

    /// <summary>画面操作の記録が壊れて一覧を読めない状態でも、社員テストを終えられるように別の記録へ残す。</summary>
    string EndedPath => path + ".ended.json";

    public bool IsEnded(string employeeId)
    {
        lock (gate)
        {
            using var _ = LockFile();
            return LoadEnded().Contains(employeeId);
        }
    }

    public void End(string employeeId)
    {
        if (string.IsNullOrWhiteSpace(employeeId))
            throw new InvalidDataException("本人を確認できません。");
        lock (gate)
        {
            using var _ = LockFile();
            var ended = LoadEnded();
            // HashSet.Add returns false for an employee who has already ended, which skips a
            // redundant write.
            if (ended.Add(employeeId))
                SaveEnded(ended);
        }
    }

    /// <summary>もう一度登録する人の終了記録を消す。</summary>
    void Resume(string employeeId)
    {
        // Takes no lock of its own, so callers must already hold gate and the lock file.
        var ended = LoadEnded();
        if (ended.Remove(employeeId))
            SaveEnded(ended);
    }

    /// <summary>
    /// A missing file means no one has ended, and ordinal comparison makes employee IDs
    /// case-sensitive.
    /// </summary>
    HashSet<string> LoadEnded()
        => File.Exists(EndedPath)
            ? new HashSet<string>(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(EndedPath), Json) ?? [],
                StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);

    void SaveEnded(HashSet<string> ended)
    {
        var temp = EndedPath + ".tmp";
        // Sorting ordinally keeps the saved order independent of hash-set order.
        File.WriteAllText(
            temp,
            JsonSerializer.Serialize(ended.OrderBy(x => x, StringComparer.Ordinal).ToList(), Json),
            new System.Text.UTF8Encoding(false));
        LocalFileGate.Replace(temp, EndedPath);
    }

    public IReadOnlyList<PeerTestStatus> ForEmployee(string employeeId, string selfEmail)
    {
        var self = Address(selfEmail);
        lock (gate)
        {
            using var _ = LockFile();
            // Each matching row becomes a status whose flag is true, and peers without a row do
            // not appear.
            return Load().Where(x => x.EmployeeId == employeeId && x.SelfEmail == self)
                .Select(x => new PeerTestStatus(x.PeerEmail, true)).ToArray();
        }
    }

    public bool AllowsAll(
        string employeeId,
        string selfEmail,
        IEnumerable<string> recipients,
        Func<string, bool> isActiveEmployee)
    {
        var self = Address(selfEmail);
        // ParseAddresses is lazy, so ToArray makes a malformed recipient throw here, before any
        // lock is taken. Distinct collapses an address repeated across fields.
        var peers = recipients.SelectMany(ParseAddresses).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // An empty recipient set has nothing to approve, so sending is refused.
        if (peers.Length == 0)
            return false;
        lock (gate)
        {
            using var _ = LockFile();
            // 終了したテストの宛先は通さない。
            if (LoadEnded().Contains(employeeId))
                return false;
            var all = Load();
            // Every recipient must pass isActiveEmployee and match a row for this employee and
            // sender, so a single failure blocks the whole send.
            return peers.All(peer => isActiveEmployee(peer) && all.Any(x =>
                x.EmployeeId == employeeId && x.SelfEmail == self && x.PeerEmail == peer));
        }
    }

    static IEnumerable<string> ParseAddresses(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) yield break;
        var parsed = new MailAddressCollection();
        // Semicolons become commas, so both separator styles parse as one list.
        try { parsed.Add(raw.Replace(';', ',')); }
        catch (FormatException) { throw new InvalidDataException("宛先の形式を確認できません。送信を止めました。"); }
        foreach (MailAddress mailAddress in parsed) yield return Address(mailAddress.Address);
    }

    static string Address(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            throw new InvalidDataException("社員メールアドレスを入力してください。");
        try
        {
            var one = new MailAddress(raw);
            // Reduces the display-name form to the bare address, then lower-cases it so stored and
            // compared values agree.
            return one.Address.Trim().ToLowerInvariant();
        }
        catch (FormatException)
        {
            throw new InvalidDataException("社員メールアドレスの形式を確認できません。");
        }
    }

    FileStream LockFile()
    {
        // Makes up to 20 attempts 50 ms apart, about 950 ms of waiting in all. The exception
        // filter lets the last attempt's IOException escape instead of sleeping again. Disposing
        // the returned stream releases the lock.
        for (var i = 0; i < 20; i++)
        {
            try { return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (i < 19) { System.Threading.Thread.Sleep(50); }
        }
        throw new IOException("社員テストの登録を今は更新できません。");
    }

    List<PeerTestRegistration> Load()
    {
        // A missing file counts as an empty registry, so the first Register starts from nothing.
        if (!File.Exists(path))
            return [];
        return JsonSerializer.Deserialize<List<PeerTestRegistration>>(File.ReadAllText(path), Json) ?? [];
    }

    void Save(List<PeerTestRegistration> all)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(all, Json), new System.Text.UTF8Encoding(false));
        LocalFileGate.Replace(temp, path);
    }
}

public static class PeerTestRecipients
{
    /// <summary>Toは残し、CcとBccからは在籍中の社員本人の宛先だけを外す。</summary>
    public static string[] ExceptSelfCopies(OutboundMailPreview preview, string self, Func<string, bool> active)
    {
        var kept = new List<string>();
        // To is kept whole, unsplit and unfiltered, and only Cc and Bcc are checked.
        if (!string.IsNullOrWhiteSpace(preview.To))
            kept.Add(preview.To);
        kept.AddRange(SplitAddresses(preview.Cc).Concat(SplitAddresses(preview.Bcc))
            .Where(a => !PartnerMailMatch.SameAddress(a, self) || !active(a)));
        return kept.ToArray();
    }

    internal static IEnumerable<string> SplitAddresses(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            yield break;
        var parsed = new MailAddressCollection();
        try
        {
            parsed.Add(raw.Replace(';', ','));
        }
        catch (FormatException)
        {
            throw new InvalidDataException("宛先の形式を確認できません。送信を止めました。");
        }
        // Addresses come back as parsed, without the lower-casing that Address applies in the
        // store.
        foreach (var item in parsed)
            yield return item.Address;
    }
}

public sealed record ProjectMember(string MemberId, string ProjectId, string DisplayName, string EmailAddress, string RegisteredAtUtc);

public sealed record ProjectMailLink(
    string LinkId,
    string ProjectId,
    string MemberId,
    string MessageId,
    string Subject,
    string LinkedAtUtc);
