namespace ProgressBoard.Views.Project;


// 日報を書いた人の身元（会社・利用者番号・名前）。
public sealed record DailyReportActor(Guid TenantId, int UserId, string Name);
