/*
 * Carries the values for one schedule change on a project task, including the expected project
 * version.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Hierarchy;
public sealed record ProjectScheduleTransactionRequest(Guid ProjectId,ProjectScheduleScope Scope,Guid TaskId,string Title,DateTimeOffset Start,DateTimeOffset End,string MemberDisplay,int MemberUserId,string Note,string TimeZoneId,Guid OperationId,string ExpectedProjectVersion);
