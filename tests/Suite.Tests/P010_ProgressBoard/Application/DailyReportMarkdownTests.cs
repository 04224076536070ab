/*
 * Tests that DailyReportMarkdownSerializer turns daily-report fields into canonical Markdown with
 * front matter, and returns a receipt that carries the report version and a hash of the body.
 * Request fixes every other input, including version 3, the timestamps, a cursor and a
 * 64-character value, so each test varies only the fields. Input the serializer refuses comes back
 * as a failed result and not as an exception.
 */
using System.Security.Cryptography;
using System.Text;
using ProgressBoard.Application.DailyReports;
using ProgressBoard.Domain.Markdown;

namespace Suite.Tests.P010_ProgressBoard.Application;

public class DailyReportMarkdownTests
{
    /// <summary>
    /// The creation time is 09:00 at +09:00, which is 00:00 UTC, and that is why the expected
    /// createdAtUtc is midnight.
    /// </summary>
    static DailyReportMarkdownSerializationRequest Request(DailyReportMarkdownReportFields fields) => new(
        DailyReportMarkdownTypeBinding.Adopted, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 3,
        fields, new DateTimeOffset(2026, 5, 1, 9, 0, 0, TimeSpan.FromHours(9)), new DateTimeOffset(2026, 5, 1, 10, 0, 0, TimeSpan.Zero),
        "cursor-7", "ProjectLifePlusContract", new string('C', 64));

    [Fact]
    public void AnIssueReportIsExportedAsCanonicalMarkdownWithItsBodyHash()
    {
        var fields = new DailyReportMarkdownReportFields("点検", new DateOnly(2026, 5, 1), "", "",
            new DailyReportMarkdownIssueFields("異音", "軸受の摩耗", "交換"),
            [new DailyReportRevisionPart("ベアリング", 1), new DailyReportRevisionPart("パッキン", 2)], new DateOnly(2026, 5, 8));

        var ready = Assert.IsType<DailyReportMarkdownSerializationReady>(new DailyReportMarkdownSerializer().Serialize(Request(fields)));

        Assert.True(NwsMarkdownCanonicalizer.TryDecodeCanonical(Encoding.UTF8.GetBytes(ready.Markdown), out _, out _));
        Assert.Contains("updatedAtUtc: \"2026-05-01T10:00:00.000Z\"", ready.Markdown);
        Assert.Contains("createdAtUtc: \"2026-05-01T00:00:00.000Z\"", ready.Markdown);
        // The body starts after the first "\n---\n" that closes the front matter; +5 skips that
        // marker's length.
        var body = ready.Markdown[(ready.Markdown.IndexOf("\n---\n", StringComparison.Ordinal) + 5)..];
        Assert.Equal("# 点検 2026-05-01\n\n", body[..body.IndexOf("対象タスク", StringComparison.Ordinal)]);
        // The parts come out in a different order from the input list, so the serializer sets
        // their order itself.
        Assert.Contains("## 問題\n現象: 異音\n原因: 軸受の摩耗\n処置: 交換\n\n## 使用・交換部品\n- パッキン × 2\n- ベアリング × 1\n\n## 次回作業日\n2026-05-08\n", body);
        // The hash covers only the UTF-8 body, without the front matter, and is compared as
        // upper-case hex.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body))), ready.Receipt.ContentHash);
        Assert.Equal(3, ready.Receipt.ReportVersion);
    }

    [Fact]
    public void ABodyTogetherWithAnIssueOrALinkInTheTextIsRefused()
    {
        var issue = new DailyReportMarkdownIssueFields("異音", "摩耗", "交換");
        var both = new DailyReportMarkdownReportFields("点検", new DateOnly(2026, 5, 1), "件名", "本文", issue, [], null);
        // This report has no issue (null!), and its text contains a URL, which is refused on its
        // own.
        var link = new DailyReportMarkdownReportFields("点検", new DateOnly(2026, 5, 1), "件名", "詳しくは https://example.invalid", null!, [], null);

        Assert.IsType<DailyReportMarkdownSerializationFailed>(new DailyReportMarkdownSerializer().Serialize(Request(both)));
        Assert.IsType<DailyReportMarkdownSerializationFailed>(new DailyReportMarkdownSerializer().Serialize(Request(link)));
    }
}
