/*
 * Builds a daily report as Markdown with a YAML front-matter header and returns either a ready
 * result with a receipt or a failure code. Serialize calls Valid first, then builds the body lines
 * and hashes the body. It writes that hash into the header and checks the finished text with
 * NwsMarkdownCanonicalizer before returning it. Valid and its two text checks keep content out of
 * the output that would break the quoted header or the body layout.
 */
using System.Globalization;
using System.Text;
using ProgressBoard.Domain.Markdown;

namespace ProgressBoard.Application.DailyReports;

public sealed class DailyReportMarkdownSerializer
{
    public DailyReportMarkdownSerializationResult Serialize(
        DailyReportMarkdownSerializationRequest request)
    {
        if (!Valid(request))
        {
            return new DailyReportMarkdownSerializationFailed(
                "DR_MARKDOWN_SERIALIZATION_FAILED");
        }

        var fields = request.Fields;
        // A blank Subject falls back to the trimmed category, a space, and the report date as
        // yyyy-MM-dd.
        var title = string.IsNullOrWhiteSpace(fields.Subject)
            ? $"{fields.Category.Trim()} {fields.ReportDate:yyyy-MM-dd}"
            : fields.Subject.Trim();
        var entityRef =
            $"nws://project/{request.ProjectId:D}/task/{request.TaskId:D}/report/{request.DailyReportId:D}";
        var body = new List<string>
        {
            "# " + title,
            string.Empty,
            "対象タスク: " + entityRef,
            "カテゴリ: " + fields.Category.Trim(),
            $"日付: {fields.ReportDate:yyyy-MM-dd}",
            string.Empty
        };
        // Valid requires exactly one of a non-blank NormalBody or an Issue with all three parts
        // filled in, so the else branch can use Issue with the null-forgiving operator.
        if (!string.IsNullOrWhiteSpace(fields.NormalBody))
        {
            body.Add("## 本文");
            body.Add(fields.NormalBody.Trim());
            body.Add(string.Empty);
        }
        else
        {
            body.Add("## 問題");
            body.Add("現象: " + fields.Issue!.Phenomenon.Trim());
            body.Add("原因: " + fields.Issue.Cause.Trim());
            body.Add("処置: " + fields.Issue.Treatment.Trim());
            body.Add(string.Empty);
        }
        if (fields.Parts.Count > 0)
        {
            body.Add("## 使用・交換部品");
            // Parts are sorted by their raw Name with ordinal comparison, so the order of the
            // input does not change the output or the body hash; the trimmed name is what gets
            // printed.
            foreach (var part in fields.Parts.OrderBy(
                         static x => x.Name,
                         StringComparer.Ordinal))
            {
                body.Add($"- {part.Name.Trim()} × {part.Quantity}");
            }
            body.Add(string.Empty);
        }
        if (fields.NextWorkDate is not null)
        {
            body.Add("## 次回作業日");
            body.Add(fields.NextWorkDate.Value.ToString(
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture));
            body.Add(string.Empty);
        }

        // Each section adds a trailing empty entry, so this drops the empty entries at the end;
        // the join below then ends the body with exactly one LF.
        while (body.Count > 0 && body[^1].Length == 0)
        {
            body.RemoveAt(body.Count - 1);
        }

        var bodyMarkdown = string.Join('\n', body) + '\n';
        // The same hash goes into the header's contentHash and the receipt, and it covers only the
        // body text, not the header.
        var bodyHash = NwsMarkdownCanonicalizer.Sha256Upper(
            Encoding.UTF8.GetBytes(bodyMarkdown));
        // Values are put between double quotes with no escaping; this is kept sound because Valid
        // rejects quotes and newlines in every free-text value placed here, and the rest are
        // GUIDs, numbers or type settings. The body goes in without its final LF, and the trailing
        // empty entry makes the join end the text with one LF.
        var yamlLines = new[]
        {
            "---",
            "schema: \"" + request.Type.Schema + "\"",
            "direction: \"ProjectionExport\"",
            "documentRole: \"" + request.Type.DocumentRole + "\"",
            $"documentId: \"{request.DocumentId:D}\"",
            $"nodeId: \"{request.NodeId:D}\"",
            $"tenantId: \"{request.TenantId:D}\"",
            $"projectId: \"{request.ProjectId:D}\"",
            "nodeType: \"" + request.Type.NodeType + "\"",
            $"entityId: \"{request.DailyReportId:D}\"",
            $"reportId: \"{request.DailyReportId:D}\"",
            $"sourceVersion: {request.ReportVersion}",
            $"projectionVersion: {request.Type.SerializerVersion}",
            "state: \"Published\"",
            "title: \"" + title + "\"",
            "slug: \"daily-report\"",
            "createdAtUtc: \"" + FormatUtc(request.CreatedAtUtc) + "\"",
            "updatedAtUtc: \"" + FormatUtc(request.UpdatedAtUtc) + "\"",
            "contentHash: \"" + bodyHash + "\"",
            "eventCursor: \"" + request.EventCursor.Trim() + "\"",
            "retentionClass: \"" + request.RetentionClass.Trim() + "\"",
            "attachmentManifestHash: \"" + request.AttachmentManifestHash + "\"",
            "---",
            bodyMarkdown.TrimEnd('\n'),
            string.Empty
        };
        var markdown = string.Join('\n', yamlLines);
        // The assembled text must decode as canonical and end with a single LF; otherwise the
        // result is the same failure code as for invalid input.
        if (!NwsMarkdownCanonicalizer.TryDecodeCanonical(
                Encoding.UTF8.GetBytes(markdown), out _, out _) ||
            !NwsMarkdownCanonicalizer.HasExactlyOneTerminalLf(markdown))
        {
            return new DailyReportMarkdownSerializationFailed(
                "DR_MARKDOWN_SERIALIZATION_FAILED");
        }

        return new DailyReportMarkdownSerializationReady(
            markdown,
            new DailyReportMarkdownSerializationReceipt(
                request.Type.Schema,
                request.Type.DocumentRole,
                request.Type.NodeType,
                request.Type.SerializerId,
                request.Type.SerializerVersion,
                request.ReportVersion,
                bodyHash,
                request.AttachmentManifestHash));
    }

    private static bool Valid(DailyReportMarkdownSerializationRequest request)
    {
        // Any missing part, empty GUID, non-positive version, blank required text, hash that fails
        // the uppercase SHA-256 check, or update time earlier than creation time rejects the
        // request.
        if (request is null ||
            request.Type is null ||
            !request.Type.IsAdopted() ||
            request.TenantId == Guid.Empty ||
            request.DocumentId == Guid.Empty ||
            request.NodeId == Guid.Empty ||
            request.ProjectId == Guid.Empty ||
            request.TaskId == Guid.Empty ||
            request.DailyReportId == Guid.Empty ||
            request.ReportVersion <= 0 ||
            request.Fields is null ||
            request.Fields.Parts is null ||
            string.IsNullOrWhiteSpace(request.Fields.Category) ||
            string.IsNullOrWhiteSpace(request.EventCursor) ||
            string.IsNullOrWhiteSpace(request.RetentionClass) ||
            !NwsMarkdownCanonicalizer.IsUpperSha256(
                request.AttachmentManifestHash) ||
            request.UpdatedAtUtc < request.CreatedAtUtc)
        {
            return false;
        }

        var normal = !string.IsNullOrWhiteSpace(request.Fields.NormalBody);
        var issue = request.Fields.Issue is not null &&
                    !string.IsNullOrWhiteSpace(
                        request.Fields.Issue.Phenomenon) &&
                    !string.IsNullOrWhiteSpace(
                        request.Fields.Issue.Cause) &&
                    !string.IsNullOrWhiteSpace(
                        request.Fields.Issue.Treatment);
        // Equality rejects both cases at once: both body forms present, or neither. Null parts are
        // rejected here, before the checks below read x.Name.
        if (normal == issue ||
            request.Fields.Parts.Any(
                static x => x is null ||
                            string.IsNullOrWhiteSpace(x.Name) ||
                            x.Quantity <= 0))
        {
            return false;
        }

        // Inline checks apply to values that end up inside quoted header values or on one Markdown
        // line.
        if (!IsSafeInlineText(request.Fields.Category) ||
            !IsSafeInlineText(request.Fields.Subject) ||
            !IsSafeInlineText(request.EventCursor) ||
            !IsSafeInlineText(request.RetentionClass) ||
            request.Fields.Parts.Any(static x => !IsSafeInlineText(x.Name)))
        {
            return false;
        }

        // Every text value, including the multi-line body and issue fields, must pass IsSafeText;
        // the null entries for an absent Subject or Issue pass.
        return new[]
            {
                request.Fields.Category,
                request.Fields.Subject,
                request.Fields.NormalBody,
                request.EventCursor,
                request.RetentionClass,
                request.Fields.Issue?.Phenomenon,
                request.Fields.Issue?.Cause,
                request.Fields.Issue?.Treatment
            }
            .Concat(request.Fields.Parts.Select(static x => x.Name))
            .All(IsSafeText);
    }

    /// <summary>
    /// Null passes, so optional fields are not rejected here.
    /// </summary>
    private static bool IsSafeText(string? value)
    {
        if (value is null)
        {
            return true;
        }

        // Rejects carriage returns, angle brackets and the http, https and javascript schemes in
        // any letter case, and requires Unicode NFC form.
        return !value.Contains('\r') &&
               !value.Contains("<", StringComparison.Ordinal) &&
               !value.Contains(">", StringComparison.Ordinal) &&
               !value.Contains("http://", StringComparison.OrdinalIgnoreCase) &&
               !value.Contains("https://", StringComparison.OrdinalIgnoreCase) &&
               !value.Contains("javascript:", StringComparison.OrdinalIgnoreCase) &&
               value.IsNormalized(NormalizationForm.FormC);
    }

    private static bool IsSafeInlineText(string? value)
    {
        // Adds a ban on LF and double quotes; for null the conditional call gives null, and the
        // pattern accepts that, as it does a negative index meaning no such character was found.
        return IsSafeText(value) && value?.IndexOfAny(['\n', '"']) is null or < 0;
    }

    private static string FormatUtc(DateTimeOffset value)
    {
        // Converts to UTC first, so every offset gives the same text, written with milliseconds
        // and a literal Z.
        return value.ToUniversalTime().ToString(
            "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
            CultureInfo.InvariantCulture);
    }
}

public sealed record DailyReportRevisionPart(string Name, int Quantity);
public sealed record DailyReportRevisionReference(
    string Kind,
    string ReferenceId,
    long Version,
    string ManifestFingerprint);
public sealed record DailyReportExpenseLine(
    Guid ExpenseLineId,
    string ExpenseItemId,
    decimal Amount,
    string PaymentMethod);
