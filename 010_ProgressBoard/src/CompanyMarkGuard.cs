/*
 * Checks that a company folder belongs to the logged-in organization by reading a mark file in the
 * folder's root. Check returns null when opening may go ahead; otherwise it returns the message to
 * show, UnreadableText for an unreadable or blank mark and OtherCompanyText for a different
 * organization.
 */
using AltaRo;
using System.IO;

namespace ProgressBoard
{
    public static class CompanyMarkGuard
    {
        public const string FileName = "IXVOFEN_会社の印.txt";
        private const string Key = "会社番号=";
        public const string UnreadableText = "この会社のフォルダーが、どの会社の物か確かめられませんでした。プロジェクト管理を開いていません。会社の管理者にご相談ください。";

        public static string? Check(string? root, string? loggedInOrg)
        {
            // Without a folder or an organization, or when the mark file or its directory does not
            // exist, there is nothing to compare and no message is returned.
            if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(loggedInOrg))
                return null;
            string text;
            try
            {
                text = File.ReadAllText(Path.Combine(root.Trim(), FileName));
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
            catch (IOException)
            {
                return UnreadableText;
            }
            catch (UnauthorizedAccessException)
            {
                return UnreadableText;
            }
            // Takes the first line that starts with the key after trimming, which also drops a
            // trailing '\r'; later key lines are ignored, and the comparison with the organization
            // ignores case.
            string? marked = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(Key, StringComparison.Ordinal))
                ?.Substring(Key.Length).Trim();
            if (string.IsNullOrWhiteSpace(marked)) return UnreadableText;
            return string.Equals(marked, loggedInOrg.Trim(), StringComparison.OrdinalIgnoreCase) ? null : OtherCompanyText(marked);
        }

        public static string OtherCompanyText(string markedOrg) =>
            "この会社のフォルダーは、別の会社（会社番号の末尾 " + Tail(markedOrg) + "）の物です。この会社のアカウントでは、"
            + "プロジェクト管理を開けません。会社の管理者にご相談ください。";

        private static string Tail(string org)
        {
            string t = org.Trim();
            // Example: "12345678" is shown as "5678"; values of four characters or fewer are shown
            // whole.
            return t.Length > 4 ? t[^4..] : t;
        }
    }
}
