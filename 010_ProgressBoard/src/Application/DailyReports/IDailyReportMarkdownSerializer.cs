using System;

namespace ProgressBoard.Application.DailyReports;

/// <summary>
/// Explicitly typed public inputs for a stateless daily-report Markdown
/// serialisation run. Callers must have already authorised and materialised the
/// underlying daily-report read model.
/// </summary>
public sealed record DailyReportMarkdownSerializationRequest(
    DailyReportMarkdownTypeBinding Type,
    Guid TenantId,
    Guid DocumentId,
    Guid NodeId,
    Guid ProjectId,
    Guid TaskId,
    Guid DailyReportId,
    long ReportVersion,
    DailyReportMarkdownReportFields Fields,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    string? EventCursor,
    string? RetentionClass,
    string? AttachmentManifestHash);

/// <summary>
/// Proof of one serialisation run: which schema and serializer version produced the Markdown, the
/// report version it was taken from, the hash of its content, and the attachment manifest hash,
/// which is non-nullable here.
/// </summary>
public sealed record DailyReportMarkdownSerializationReceipt(
    string Schema,
    string DocumentRole,
    string NodeType,
    string SerializerId,
    int SerializerVersion,
    long ReportVersion,
    string ContentHash,
    string AttachmentManifestHash);

/// <summary>
/// Outcome of one run; the shown subtypes are Ready and Failed.
/// </summary>
public abstract record DailyReportMarkdownSerializationResult;

public sealed record DailyReportMarkdownSerializationReady(
    string Markdown,
    DailyReportMarkdownSerializationReceipt Receipt) : DailyReportMarkdownSerializationResult;

/// <summary>
/// Carries only a failure code, with no Markdown and no receipt.
/// </summary>
public sealed record DailyReportMarkdownSerializationFailed(string Code) : DailyReportMarkdownSerializationResult;
