/*
 * Loads the shared-login employee roster from a JSON file and resolves people between Guid user
 * ids, emails and display names. Load returns an empty roster instead of throwing on I/O, access,
 * JSON or argument errors. Lookups by name see only people not marked stopped, while NameOf
 * searches everyone. PlaceholderId masks the Guid's first four bytes to 30 bits and adds one, so
 * its result always lies between -1 and -1073741824.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ProgressBoard
{
    /// <summary>共通ログインの社員名簿（社員の一覧.json）。</summary>
    public sealed class CompanyPeople
    {
        public const string FileName = "社員の一覧.json";

        public sealed record Person(Guid UserId, string Email, string DisplayName, bool Stopped)
        {
            /// <summary>
            /// Falls back to the trimmed email when the cleaned display name is empty.
            /// </summary>
            public string Name => ProjectManagementUsers.CleanName(DisplayName) is { Length: > 0 } n ? n : Email.Trim();
        }

        public IReadOnlyList<Person> People { get; init; } = Array.Empty<Person>();

        public static string DefaultPath() => Path.Combine(AltaRo.NwsPaths.AuthFolder, FileName);

        /// <summary>読めなければ空。</summary>
        public static CompanyPeople Load(string? path = null)
        {
            try
            {
                path ??= DefaultPath();
                if (!File.Exists(path)) return new CompanyPeople();
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (!doc.RootElement.TryGetProperty("people", out var list) || list.ValueKind != JsonValueKind.Array)
                    return new CompanyPeople();
                var people = new List<Person>();
                foreach (var el in list.EnumerateArray())
                {
                    string Str(string name) =>
                        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                    // Entries whose userId does not parse as a Guid are skipped; a missing or
                    // non-string email or display name becomes empty, and stopped is set only by a
                    // literal true.
                    if (el.TryGetProperty("userId", out var u) && Guid.TryParse(u.GetString(), out var id))
                        people.Add(new Person(id, Str("email").Trim(), Str("displayName").Trim(),
                            el.TryGetProperty("stopped", out var st) && st.ValueKind == JsonValueKind.True));
                }
                return new CompanyPeople { People = people };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
            {
                return new CompanyPeople();
            }
        }

        public IEnumerable<Person> Active => People.Where(p => !p.Stopped);

        public Guid? UserIdOf(string? name)
        {
            string key = (name ?? "").Trim();
            if (key.Length == 0) return null;
            // An email match wins and takes the first active person with it; a display name must
            // match exactly and resolves only when one active person has it, so duplicates give
            // null.
            if (Active.FirstOrDefault(p => string.Equals(p.Email, key, StringComparison.OrdinalIgnoreCase)) is { } byEmail)
                return byEmail.UserId;
            var ByName = Active.Where(p => string.Equals(p.DisplayName, key, StringComparison.Ordinal)).ToList();
            return ByName.Count == 1 ? ByName[0].UserId : null;
        }

        public string? NameOf(Guid userId) => People.FirstOrDefault(p => p.UserId == userId)?.Name;

        /// <summary>名簿に無いId用の一時Id（負、決定的）。</summary>
        public static int PlaceholderId(Guid userId) =>
            -((BitConverter.ToInt32(userId.ToByteArray(), 0) & 0x3FFFFFFF) + 1);
    }
}
