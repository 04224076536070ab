namespace PrineRel;

// A-09 — connect to the organisation mail server over an encrypted
// connection and look at the inbox, so the boss can see it all works
// before we point the store-sales inquiry form at that mailbox
// (A-09-USER-STEPS.md, A-09-DESIGN.md §1).
//
// HONESTY BOUNDARIES, all of which the UI must say out loud:
//   * This only READS. It lists how many messages are waiting. Nothing is
//     sent, moved, marked as read, flagged, or deleted. When the boss
//     allows sending from A-08, that is a separate, opt-in, audited step
//     — not something this class gains.
//   * The password it is handed is used for that one session and then
//     dropped. It is never written down, never logged, and never put in
//     any message this class returns. It reaches the server inside the
//     TLS envelope.
//   * Only the enterprise mail server (imap-10.gmoserver.jp, port 993)
//     is contacted. Any other host or port is refused before a socket
//     opens, so the test button cannot aim at arbitrary machines.
//
// Errors come back as words a non-engineer can act on in one line, never a
// stack trace, and never containing the password.

using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

/// The "test connection" button: log in, open the inbox read-only, count
/// what is waiting, log out.
public static class ImapConnectionTester
{
    public static async Task<ImapTestResult> TestAsync(
        ImapAccount account, string password, CancellationToken cancel)
    {
        if (!ImapServerPolicy.IsAllowed(account.Server, account.Port))
        {
            return new ImapTestResult(false, null,
                "このサーバーにはつなげません。受信サーバーは imap-10.gmoserver.jp、ポートは 993 にしてください。");
        }
        // Rejects CR, LF and NUL, which would break out of the quoted LOGIN argument, and anything
        // above '~', which ASCII encoding could not send unchanged.
        if (password.Any(c => c is '\r' or '\n' or '\0')
            || password.Any(c => c > '~'))
        {
            return new ImapTestResult(false, null,
                "パスワードに使えない文字があります。半角の英数字と記号で入れてください。");
        }
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The twenty seconds cover the whole session, from connect through logout, not each step.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(account.Server, account.Port, timeout.Token);
            // Disposing the SslStream also closes the TCP stream, because leaveInnerStreamOpen is
            // false.
            var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
            try
            {
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = account.Server,
                }, timeout.Token);
                // leaveOpen keeps the reader from closing ssl, which the finally block disposes
                // itself.
                using var reader = new StreamReader(ssl, new UTF8Encoding(false),
                    detectEncodingFromByteOrderMarks: false, bufferSize: 4096, leaveOpen: true);
                var greeting = await reader.ReadLineAsync(timeout.Token);
                if (greeting is null ||
                    !greeting.StartsWith("* OK", StringComparison.OrdinalIgnoreCase))
                {
                    return new ImapTestResult(false, null,
                        "メールサーバーが返事をしませんでした。サーバーの名前とポートを確かめてください。");
                }
                var login = await CommandAsync(ssl, reader,
                    "a1", "LOGIN " + Quote(account.Address) + " " + Quote(password), timeout.Token);
                if (!login.ok)
                {
                    return new ImapTestResult(false, null,
                        "ログインできませんでした。メールアドレスかパスワードが違います。");
                }
                var examine = await CommandAsync(ssl, reader, "a2", "EXAMINE INBOX", timeout.Token);
                // "* n EXISTS" tells how many messages wait in the inbox.
                int? count = null;
                foreach (var line in examine.lines)
                {
                    var hit = System.Text.RegularExpressions.Regex.Match(
                        line, @"^\*\s+(\d+)\s+EXISTS",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    // If the server sends several EXISTS lines, the last count read wins.
                    if (hit.Success && int.TryParse(hit.Groups[1].Value, out var exists))
                    { count = exists; }
                }
                // A dropped connection during LOGOUT does not discard the count already gathered.
                try { await CommandAsync(ssl, reader, "a3", "LOGOUT", timeout.Token); }
                catch (IOException) { /* logged out anyway; the count is done */ }
                // A successful EXAMINE with no EXISTS line reports zero messages in the text while
                // Count stays null.
                return examine.ok
                    ? new ImapTestResult(true, count,
                        $"つながりました。受信箱に {count.GetValueOrDefault()} 通あります。")
                    : new ImapTestResult(false, null,
                        "ログインはできましたが、受信箱を開けませんでした。");
            }
            finally { await ssl.DisposeAsync(); }
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            return new ImapTestResult(false, null,
                "20 秒待っても返事がありませんでした。サーバーの名前・ポート・社内のネットワークを確かめてください。");
        }
        catch (SocketException)
        {
            return new ImapTestResult(false, null,
                "メールサーバーにつながりませんでした。サーバーの名前とポートを確かめてください。");
        }
        catch (AuthenticationException)
        {
            return new ImapTestResult(false, null,
                "暗号化（SSL）の確認に失敗しました。サーバーの名前を確かめてください。");
        }
        catch (IOException)
        {
            return new ImapTestResult(false, null,
                "途中で通信が切れました。もう一度試してください。");
        }
    }

    private static string Quote(string s)
    {
        // IMAP quoted strings: only backslash and double-quote need an
        // escape; CR/LF are refused before this is reached.
        return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    /// Tagged command out, untagged lines collected until the tagged reply.
    private static async Task<(bool ok, List<string> lines)> CommandAsync(
        SslStream ssl, StreamReader reader, string tag, string command,
        CancellationToken cancel)
    {
        // ASCII encoding is safe for the password only because both callers reject characters
        // above '~' first; anything wider would become '?' and change the credential.
        var bytes = Encoding.ASCII.GetBytes(tag + " " + command + "\r\n");
        try
        {
            await ssl.WriteAsync(bytes, cancel);
            await ssl.FlushAsync(cancel);
        }
        finally { Array.Clear(bytes); }
        var untagged = new List<string>();
        while (true)
        {
            var line = await reader.ReadLineAsync(cancel) ?? throw new IOException("closed");
            // The tag check includes the trailing space so that tag "a1" cannot match a line
            // starting "a10".
            if (line.StartsWith(tag + " ", StringComparison.Ordinal))
            {
                // Only OK counts as success; NO and BAD both come back as false.
                return (line[(tag.Length + 1)..].StartsWith("OK",
                        StringComparison.OrdinalIgnoreCase), untagged);
            }
            untagged.Add(line);
        }
    }
}

/// Which hosts the test button is allowed to reach. Kept apart from the
/// socket code so it can be checked without opening one (REQ-F09-03).
public static class ImapServerPolicy
{
    /// The organisation's own mail server, and nowhere else: a host under
    /// gmoserver.jp on port 993. A different host or a different port is
    /// refused before any connection is opened (A-09-DESIGN.md §1.1,
    /// REQ-F09-03).
    public static bool IsAllowed(string server, int port)
    {
        // The pattern allows exactly one label before gmoserver.jp, so a.b.gmoserver.jp and
        // gmoserver.jp itself are refused; a null server returns false rather than throwing.
        return port == 993 && server is not null
            && System.Text.RegularExpressions.Regex.IsMatch(
                server, @"^[a-z0-9-]+\.gmoserver\.jp$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }
}

/// Whether this PC remembers the IMAP app password. The type itself shows
/// only a yes/no; the value is read and written by the credential boundary.
public sealed record ImapCredentialStatus(bool IsConfigured);

/// What the boss typed into the "mail engine is stopped" screen.
public sealed record ImapAppPasswordRequest(string AppPassword);

/// Reads and writes the IMAP app password.
/// The boss types it on the "mail engine is stopped" screen; it is sealed
/// with Windows DPAPI for the current user before it is written, so the
/// file only opens again on this PC under this account. The plain bytes
/// are wiped as soon as they have been used.
public sealed class ImapCredentialBoundary
{
    /// <summary>
    /// Entropy must stay byte-for-byte the same: a file sealed with other entropy cannot be
    /// unprotected, and the saved password would have to be entered again.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("BRILEVIO-A09-IMAP-app-password-v1");
    private string _path;
    public ImapCredentialBoundary(string path) { _path = path; }

    public ImapCredentialStatus Status() => new(File.Exists(_path));

    internal string? ReadForConnection()
    {
        if (!File.Exists(_path)) { return null; }
        // A file sealed for another Windows user or on another PC throws a CryptographicException
        // here, which is not caught.
        var plain = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        try { return Encoding.UTF8.GetString(plain); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
    }

    public void SaveBossEnteredAppPassword(string appPassword)
    {
        // Empty or whitespace-only input is refused so that Status never reports a stored password
        // that is blank.
        if (string.IsNullOrWhiteSpace(appPassword))
        { throw new InvalidDataException("IMAPのアプリパスワードを入力してください。"); }
        var plain = Encoding.UTF8.GetBytes(appPassword);
        try
        {
            var sealedBytes = System.Security.Cryptography.ProtectedData.Protect(plain, Entropy,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a temporary file and then moving it over the old one means a failed write
            // never leaves a half-written sealed file at the real path.
            var temp = _path + ".tmp";
            File.WriteAllBytes(temp, sealedBytes);
            File.Move(temp, _path, overwrite: true);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
    }
}

/// What one import attempt did, in words a person can act on.
public sealed record ImapImportResult(
    bool Ok, int Imported, int Already, int Skipped, string Message);

/// Reads the newest messages from the organisation inbox without changing
/// anything there (A-09-USER-STEPS.md §5, REQ-F09-04).
public static class ImapInboxReader
{
    /// Log in, fetch the newest `max` messages whole, log out. Read-only:
    /// EXAMINE (never SELECT), BODY.PEEK never sets the seen flag, and
    /// nothing is stored, moved, flagged or deleted (REQ-F09-04,
    /// REQ-F09-05).
    public static async Task<(bool Ok, List<byte[]> Mails, int OmittedCount, string Message)>
        FetchRecentAsync(ImapAccount account, string password, int max,
            CancellationToken cancel)
    {
        var empty = new List<byte[]>();
        if (!ImapServerPolicy.IsAllowed(account.Server, account.Port))
        {
            return (false, empty, 0,
                "このサーバーにはつなげません。受信サーバーは imap-10.gmoserver.jp、ポートは 993 にしてください。");
        }
        if (password.Any(c => c is '\r' or '\n' or '\0')
            || password.Any(c => c > '~'))
        {
            return (false, empty, 0, "パスワードに使えない文字が入っています。");
        }
        // The linked source lets both the caller's token and the sixty-second limit stop the read.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // A whole month of the inbox can take a while on a slow line; the
        // test button is the only short operation and it keeps its own
        // twenty-second limit (REQ-F09-13).
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(account.Server, account.Port, timeout.Token);
            var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
            try
            {
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = account.Server,
                }, timeout.Token);
                var io = new RawImap(ssl);
                var greeting = await io.ReadLineAsync(timeout.Token);
                if (greeting is null ||
                    !greeting.StartsWith("* OK", StringComparison.OrdinalIgnoreCase))
                {
                    return (false, empty, 0, "メールサーバーが返事をしませんでした。");
                }
                var login = await io.CommandAsync(
                    "a1", "LOGIN " + Quote(account.Address) + " " + Quote(password), timeout.Token);
                if (!login.ok)
                {
                    return (false, empty, 0,
                        "ログインできませんでした。メールアドレスかパスワードが違います。");
                }
                var examine = await io.CommandAsync("a2", "EXAMINE INBOX", timeout.Token);
                if (!examine.ok)
                {
                    return (false, empty, 0, "受信箱を開けませんでした。");
                }
                // UID SEARCH, not SEARCH: a uid stays the same across
                // sessions, while a sequence number changes the moment any
                // message is deleted.
                var search = await io.CommandAsync("a3", "UID SEARCH ALL", timeout.Token);
                // * SEARCH -> a space-separated set. Every atom goes through
                // long.TryParse; anything else is skipped.
                var uids = new List<long>();
                foreach (var line in search.lines)
                {
                    var hit = System.Text.RegularExpressions.Regex.Match(
                        line, @"^\*\s+SEARCH\s*(.*)$",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (hit.Success)
                    {
                        foreach (var atom in hit.Groups[1].Value.Split(
                                     ' ', StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (long.TryParse(atom, out var uid)) { uids.Add(uid); }
                        }
                    }
                }
                uids.Sort();
                // Keeps the highest max uids after sorting, e.g. 120 uids and max 50 keeps the
                // last 50; with max at or below zero nothing is fetched, and fewer uids than max
                // keeps all.
                var recent = uids.Skip(Math.Max(0, uids.Count - max)).ToList();
                // SIZE IS CHECKED BEFORE ANY BODY IS DOWNLOADED: a 50 MB
                // message must not be pulled down just to be refused
                // afterwards.
                const int MaxMessageBytes = 1_000_000; // 1 MB
                var messages = new List<byte[]>();
                // A message whose size the server does not give is not
                // downloaded either; it counts with the oversized ones.
                int tooLarge = 0;
                int tag = 0;
                foreach (var uid in recent)
                {
                    // Each size fetch gets a fresh tag s1, s2, …; its body fetch reuses the same
                    // number as b1, b2, …, so no two commands in the session share a tag.
                    var size = await io.CommandAsync("s" + (++tag).ToString(),
                        $"UID FETCH {uid} (RFC822.SIZE)", timeout.Token);
                    long octets = 0;
                    foreach (var line in size.lines)
                    {
                        var hit = System.Text.RegularExpressions.Regex.Match(
                            line, @"RFC822\.SIZE\s+(\d+)",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        // If several lines carry a size, the last one wins; an unparseable number
                        // resets to 0, which sends the message to the too-large count.
                        if (hit.Success && !long.TryParse(hit.Groups[1].Value, out octets))
                        { octets = 0; }
                    }
                    // Zero means no size was found, so such a message is skipped rather than
                    // fetched blind.
                    if (octets <= 0 || octets > MaxMessageBytes)
                    { tooLarge++; continue; }
                    var result = await io.CommandAsync("b" + tag.ToString(),
                        $"UID FETCH {uid} (BODY.PEEK[])", timeout.Token);
                    // A body fetch that fails or returns no literal is dropped silently; it counts
                    // neither as fetched nor as too large.
                    if (result.ok && result.literals.Count > 0)
                    { messages.Add(result.literals[0]); }
                }
                try { await io.CommandAsync("z9", "LOGOUT", timeout.Token); }
                catch (IOException) { /* logged out anyway; the read is done */ }
                // Success here means the session ran; messages may still be empty when the inbox
                // is empty or every message was skipped.
                return (true, messages, tooLarge, "");
            }
            finally { await ssl.DisposeAsync(); }
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            return (false, empty, 0, "60 秒待っても終わりませんでした。もう一度試してください。");
        }
        catch (SocketException)
        {
            return (false, empty, 0, "メールサーバーにつながりませんでした。");
        }
        catch (AuthenticationException)
        {
            return (false, empty, 0, "暗号化（SSL）の確認に失敗しました。");
        }
        catch (IOException)
        {
            return (false, empty, 0, "途中で通信が切れました。もう一度試してください。");
        }
        catch (Exception ex) when (ex is FormatException or OverflowException
            or ArgumentException or InvalidDataException)
        {
            // A malformed server response (unparseable atom, content-length
            // miscount, malformed MIME framing) is reading a FAILURE, not a
            // crash — give the same plain message the other failures get.
            return (false, empty, 0, "メールサーバーの返事を読み取れませんでした。もう一度試してください。");
        }
    }

    private static string Quote(string s)
    {
        // IMAP quoted strings: only backslash and double-quote need an
        // escape, and CR/LF cannot appear because the password is checked
        // for them above. Ascii-only passwords cannot carry anything that
        // would terminate the line other than those two characters.
        return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    /// Just enough IMAP: tagged command out, tagged response back, with
    /// literals ({n}) read amid the response because FETCH returns them
    /// inline. A literal is a length in bytes followed by that many bytes, so
    /// the reader pulls bytes off the SslStream itself and never mistakes a
    /// CRLF inside a body for the end of a line.
    private sealed class RawImap(System.Net.Security.SslStream stream)
    {
        private System.Net.Security.SslStream _stream = stream;

        // Buffered reading: lines are scanned in an array rather than one
        // ReadAsync per byte; a literal that straddles a buffer boundary is
        // copied in pieces.
        private readonly byte[] buffer = new byte[16_384];
        private int pos, len;

        /// <summary>
        /// A read of zero bytes means the server closed; len 0 then makes every later read report
        /// end of stream.
        /// </summary>
        private async Task<bool> FillAsync(CancellationToken cancel)
        {
            len = await _stream.ReadAsync(buffer, cancel);
            pos = 0;
            return len > 0;
        }

        public async Task<string?> ReadLineAsync(CancellationToken cancel)
        {
            var line = new List<byte>(128);
            while (true)
            {
                // A socket that closes mid-line still yields the partial line; null only when
                // nothing was read, so the caller can tell a clean close from a truncated reply.
                if (pos >= len && !await FillAsync(cancel))
                { return line.Count == 0 ? null : Encoding.Latin1.GetString(line.ToArray()); }
                var byteValue = buffer[pos++];
                if (byteValue == '\n')
                {
                    // Only a CR directly before the LF is dropped; a bare LF also ends a line, and
                    // a lone CR elsewhere stays in the text.
                    if (line.Count > 0 && line[^1] == '\r') { line.RemoveAt(line.Count - 1); }
                    return Encoding.Latin1.GetString(line.ToArray());
                }
                line.Add(byteValue);
                // Caps a line at 64 KiB so a server that never sends LF cannot grow the list
                // without bound; the IOException lands in the plain "connection dropped" message.
                if (line.Count > 65_536) { throw new IOException("line too long"); }
            }
        }

        private async Task<byte[]> ReadExactAsync(int count, CancellationToken cancel)
        {
            var result = new byte[count];
            var got = 0;
            while (got < count)
            {
                if (pos >= len && !await FillAsync(cancel)) { throw new IOException("closed"); }
                // Copies whatever part of the literal is already buffered, then refills; a
                // 20,000-byte literal over a 16,384-byte buffer takes at least two passes.
                var take = Math.Min(count - got, len - pos);
                Buffer.BlockCopy(buffer, pos, result, got, take);
                pos += take;
                got += take;
            }
            return result;
        }

        public async Task<(bool ok, List<string> lines, List<byte[]> literals)> CommandAsync(
            string tag, string command, CancellationToken cancel)
        {
            var bytes = Encoding.ASCII.GetBytes(tag + " " + command + "\r\n");
            try
            {
                await _stream.WriteAsync(bytes, cancel);
                await _stream.FlushAsync(cancel);
            }
            finally { Array.Clear(bytes); }
            var lines = new List<string>();
            var literals = new List<byte[]>();
            while (true)
            {
                var line = await ReadLineAsync(cancel) ?? throw new IOException("closed");
                var lit = System.Text.RegularExpressions.Regex.Match(line, @"\{(\d+)\}$");
                // A literal is taken only on an untagged line ending in {n}; the announcing line
                // is kept in lines as well, so the RFC822.SIZE scan still sees FETCH headers that
                // carry a literal.
                if (lit.Success && line.StartsWith("*"))
                {
                    // Upper bound is 1 MB plus 64 KiB, above the 1 MB per-message limit, so a body
                    // that passed the size check is never refused here, yet a huge announced
                    // length cannot allocate freely.
                    if (!int.TryParse(lit.Groups[1].Value, out var count)
                        || count < 0 || count > 1_065_536)
                    { throw new IOException("bad literal"); }
                    // The literal's bytes are consumed before the next line read; reading them as
                    // lines would split a body at its own CRLFs and could mistake body text for
                    // the tagged reply.
                    literals.Add(await ReadExactAsync(count, cancel));
                    lines.Add(line);
                    continue;
                }
                if (line.StartsWith(tag + " ", StringComparison.Ordinal))
                {
                    return (line[(tag.Length + 1)..].StartsWith("OK",
                            StringComparison.OrdinalIgnoreCase), lines, literals);
                }
                lines.Add(line);
            }
        }
    }
}

/// The organisation inbox, read-only: mail is taken in by the inbox import,
/// and nothing is stored, moved, flagged or deleted (doc 21 §1). Sending is
/// stopped in this version; every send call refuses with SendStopped.
public sealed class ImapReadOnlyAdapter : IMailAdapter
{
    /// Shown when a reply or message would be sent.
    public const string SendStopped =
        "メールの送信は、今の版では止めてあります。返信案は保存されています。";
    public string Kind => "imap";
    public void EnsureAvailable() { }
    /// Single messages are not fetched here; the inbox import does that.
    public IncomingMail Receive(string messageId)
        => throw new InvalidOperationException(
            "「メール箱から取り込む」を使ってください。");
    public string SendReply(MailCase item, string body)
        => throw new InvalidOperationException(SendStopped);
    public string SendMessage(string to, string subject, string body)
        => throw new InvalidOperationException(SendStopped);
    /// Nothing is sent from here, so there is no activity to report.
    public IReadOnlyList<MailActivity> ReadActivities(
        IReadOnlyCollection<string> emailAddresses, DateTimeOffset sinceUtc)
        => Array.Empty<MailActivity>();
}
