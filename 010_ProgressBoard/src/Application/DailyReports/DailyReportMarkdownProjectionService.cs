/*
 * Defines the adopted markdown serialization binding for daily reports and the tenant, report and
 * version that identify a projection request.
 */
using System.Buffers;
using System.Security.Cryptography;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
namespace ProgressBoard.Application.DailyReports;
public sealed record DailyReportMarkdownTypeBinding(string Schema,string DocumentRole,string NodeType,string SerializerId,int SerializerVersion)
{
    public static DailyReportMarkdownTypeBinding Adopted { get; }=new("nws-daily-report-markdown/v1","DailyReport","DailyReport","NwsDailyReportMarkdownSerializer",1);
    /// <summary>
    /// Record equality compares all five members, so a binding that differs in any one,
    /// SerializerVersion included, is not adopted.
    /// </summary>
    public bool IsAdopted()=>this==Adopted;
}
public sealed record DailyReportMarkdownProjectionRequest(Guid TenantId,Guid DailyReportId,long ReportVersion);
