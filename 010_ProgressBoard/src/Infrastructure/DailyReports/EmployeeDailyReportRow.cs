/*
 * Attaches a user id, submission day and settlement details to one DailyReportIndexRow; equality
 * also compares the nested row field by field.
 */
namespace ProgressBoard.Infrastructure.DailyReports;

public sealed record EmployeeDailyReportRow(
        DailyReportIndexRow Report,
        int                 UserId,
        string              SubmittedOn,
        bool                Settled,
        string?             SettledBy,
        string?             SettledAt
    );
