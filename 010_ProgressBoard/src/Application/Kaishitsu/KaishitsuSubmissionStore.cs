/*
 * Validates a submission and passes it to CustomerSupportOutbox.Enqueue under a process-wide lock,
 * returning the number Enqueue yields. The folder defaults to a subfolder of the app's shared data
 * folder, and the time defaults to DateTime.Now.
 */
using AltaRo;

namespace ProgressBoard.Application.Kaishitsu;

public static class KaishitsuSubmissionStore
{
    private static readonly object Sync=new();
    public static string Submit(
        CustomerSupportIdentity identity,string app,string screenId,
        string screenTitle,KaishitsuReceptionType type,string body,
        string operationId,string? folder=null,DateTime? now=null)
    {
        // A blank screenTitle is allowed; operationId must be a 32-digit "N" Guid.
        if(identity is null||!identity.IsValid||string.IsNullOrWhiteSpace(app)||
            string.IsNullOrWhiteSpace(screenId)||string.IsNullOrWhiteSpace(body)||
            !Guid.TryParseExact(operationId,"N",out _))
            throw new ArgumentException("受付入力が不正です。");
        folder??=Path.Combine(
            NwsPaths.SharedDataFolder(app),"顧客サポートAI","改質受付");
        lock(Sync)
            return CustomerSupportOutbox.Enqueue(
                folder,identity,app,screenId,screenTitle,type,
                body,operationId,now??DateTime.Now);
    }
}
