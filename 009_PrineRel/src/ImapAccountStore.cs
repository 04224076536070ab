/*
 * Loads and saves one IMAP account setting as a small JSON file. Get falls back to Default (empty
 * address and server, port 993) when the file is absent, invalid JSON or null. Save trims and
 * checks the input, writes a temporary file, moves it over the old one and returns the cleaned
 * value.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PrineRel;

public sealed record ImapAccount(string Address, string Server, int Port);
public sealed record ImapTestResult(bool Ok, int? MessageCount, string Message);
public sealed class ImapAccountStore
{
    public static readonly ImapAccount Default = new("", "", 993);
    private string path;
    public ImapAccountStore(string path) { this.path = path; }

    public ImapAccount Get()
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<ImapAccount>(File.ReadAllText(path)) ?? Default
                : Default;
        }
        catch (JsonException)
        {
            return Default;
        }
    }

    public ImapAccount Save(ImapAccount value)
    {
        string address = (value.Address ?? "").Trim();
        string server = (value.Server ?? "").Trim();
        // Requires exactly one @, no whitespace or quotes, and a dot after the @ with text on both
        // sides of it.
        if (!Regex.IsMatch(address, @"^[^@\s""]+@[^@\s""]+\.[^@\s""]+$"))
            throw new InvalidDataException("メールアドレスの形が正しくありません。");
        // ImapServerPolicy decides which server and port are accepted; it receives the trimmed
        // server name.
        if (!ImapServerPolicy.IsAllowed(server, value.Port))
            throw new InvalidDataException("受信サーバー名またはポートが正しくありません。管理者が会社のメール設定をご確認ください。");
        var clean = new ImapAccount(address, server, value.Port);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(clean));
        File.Move(temp, path, true);
        return clean;
    }
}
