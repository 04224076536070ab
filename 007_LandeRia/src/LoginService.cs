/*
 * Checks user names and passwords against an in-memory user map, counts failures per user id,
 * locks accounts, and issues session tokens. Login takes one clock reading and uses it for the
 * lock check, the lock end, the session times and the record. Every Login outcome goes through
 * Finish, which appends a LoginRecord before building the response. The failure states and
 * sessions live only in this instance's dictionaries, which are not synchronized.
 */
using System.Security.Cryptography;

namespace LandeRia;

public sealed class LoginService
{
    private readonly Dictionary<string, BrilevioUser> _users;
    private readonly LoginPolicy _policy;
    private readonly Func<DateTime> _clock;
    private readonly LoginRecordStore _records;
    private readonly Dictionary<int, State> _states = new();
    private readonly Dictionary<string, LoginSession> _sessions = new();
    /// <summary>
    /// Computed once per process and used only so that unknown names still cost one PBKDF2 run.
    /// </summary>
    private static readonly (string HashBase64, string SaltBase64) _dummy = PasswordHasher.HashPassword("missing-account-dummy");

    public LoginService(
        IEnumerable<BrilevioUser> users,
        LoginPolicy? policy = null,
        Func<DateTime>? clock = null,
        LoginRecordStore? records = null)
    {
        ArgumentNullException.ThrowIfNull(users, nameof(users));
        // Lookups ignore case. Two users whose names differ only by case make ToDictionary throw
        // ArgumentException.
        _users = users.ToDictionary(u => u.UserName, StringComparer.OrdinalIgnoreCase);
        _policy = policy ?? new LoginPolicy();
        _clock = clock ?? (() => DateTime.UtcNow);
        _records = records ?? new LoginRecordStore();
    }

    public LoginResponse Login(string userName, string password)
    {
        ArgumentNullException.ThrowIfNull(userName, nameof(userName));
        ArgumentNullException.ThrowIfNull(password, nameof(password));
        var now = _clock();

        if (!_users.TryGetValue(userName, out var user))
        {
            // The result is ignored. This call only matches the hashing work done for a real
            // account.
            PasswordHasher.Verify(password, _dummy.HashBase64, _dummy.SaltBase64);
            return Finish(userName, LoginResult.NotFound, null, "Authentication failed.", now);
        }

        // A disabled account is refused before the lock and password checks, so its failure count
        // does not change.
        if (!user.IsEnabled)
        {
            return Finish(userName, LoginResult.Disabled, null, "Account is disabled.", now);
        }

        var state = GetState(user.Id);

        if (state.LockedUntil is { } until)
        {
            if (now < until)
            {
                return Finish(userName, LoginResult.Locked, null, "Account is temporarily locked.", now);
            }

            // Once a lock has expired, the count starts again from zero, so the user gets a full
            // set of attempts.
            state.LockedUntil = null;
            state.Failures = 0;
        }

        if (!PasswordHasher.Verify(password, user.PasswordHash, user.PasswordSalt))
        {
            state.Failures++;

            // With the default of 10, the tenth wrong password in a row returns Locked instead of
            // WrongPassword and sets LockedUntil to now plus LockMinutes (30 by default).
            if (state.Failures >= _policy.MaxFailedAttempts)
            {
                state.LockedUntil = now.AddMinutes(_policy.LockMinutes);
                return Finish(userName, LoginResult.Locked, null, "Account is temporarily locked.", now);
            }

            return Finish(userName, LoginResult.WrongPassword, null, "Authentication failed.", now);
        }

        state.Failures = 0;
        state.LockedUntil = null;

        // 32 random bytes give a 44-character base64 token. It is the dictionary key used by
        // IsSessionValid.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var session = new LoginSession(token, user.Id, now, now.AddHours(_policy.SessionHours));
        _sessions[token] = session;
        return Finish(userName, LoginResult.Success, session, "Login succeeded.", now);
    }

    /// <summary>
    /// True while the token still exists and has not expired.
    /// Expired sessions are forgotten here, not left to accumulate.
    /// </summary>
    public bool IsSessionValid(string token)
    {
        // A null token makes TryGetValue throw ArgumentNullException.
        if (!_sessions.TryGetValue(token, out var session))
        {
            return false;
        }

        if (_clock() < session.ExpiresAt)
        {
            return true;
        }

        _sessions.Remove(token);
        return false;
    }

    public int GetFailedAttempts(int userId) => GetState(userId).Failures;

    /// <summary>
    /// Creates state lazily, so GetFailedAttempts for an id that has never been seen returns 0 and
    /// adds an entry.
    /// </summary>
    private State GetState(int id)
    {
        if (!_states.TryGetValue(id, out var state))
        {
            state = new State();
            _states[id] = state;
        }
        return state;
    }

    private LoginResponse Finish(
        string name, LoginResult result, LoginSession? session, string note, DateTime at)
    {
        _records.Add(new LoginRecord(at, name, result, note));
        return new LoginResponse(result, session);
    }

    private sealed class State
    {
        public int Failures;
        public DateTime? LockedUntil;
    }
}
