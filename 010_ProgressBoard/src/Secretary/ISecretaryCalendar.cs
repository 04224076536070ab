/*
 * Registers a calendar entry and returns an occurrence id and reminder id; cancelling takes that
 * occurrence id.
 */
using Microsoft.Data.Sqlite;

namespace ProgressBoard.Secretary;

public interface ISecretaryCalendar
{
    (Guid occurrenceId, string reminderId) Register(
        string title, DateOnly date, string time, string note);
    string Cancel(Guid occurrenceId, string reason);
}
