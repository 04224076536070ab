/*
 * Plain data shapes for AI usage: a command carrying one operation's input and output character
 * counts, a read-access descriptor with an administrator flag, and per-operation metrics gathered
 * in a ledger list.
 */
namespace ProgressBoard;

public sealed record AiUsageRecordCommand(
    string TenantId,int UserId,string Capability,long InputChars,long OutputChars,Guid OperationId);
public sealed record AiUsageReadAccess(string TenantId,int UserId,bool IsAdministrator);
public sealed class AiUsageMetric
{
 public string TenantId{get;init;}="";
 public string Capability{get;init;}="";
 public int UserId{get;init;}
 public long InputChars{get;init;}
 public long OutputChars{get;init;}
 public Guid OperationId{get;init;}
}
public sealed class AiUsageLedger { public List<AiUsageMetric> Metrics{get;set;}=[]; }
