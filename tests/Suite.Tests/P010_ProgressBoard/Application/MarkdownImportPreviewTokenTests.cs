using System.Text;
using ProgressBoard.Application.Markdown;

namespace Suite.Tests.P010_ProgressBoard.Application;

public class MarkdownImportPreviewTokenTests
{
    [Fact]
    public void APreviewTokenPayloadReadsBackExactly_AndAnyOtherSpellingOfItIsRefused()
    {
        var issued = new DateTimeOffset(2026, 12, 13, 9, 0, 0, 123, TimeSpan.FromHours(9));
        var payload = new ImportPreviewTokenPayload(MarkdownImportPreviewService.TokenSchema, new("op-1"), new("tenant"), new("actor"), new("session"),
            new("project"), new("scope"), "gen-3", new string('A', 64), 4, 5, new string('B', 64), new string('C', 64), issued, issued.AddMinutes(15));

        var canonical = MarkdownImportPreviewTokenCodec.Serialize(payload);
        Assert.True(MarkdownImportPreviewTokenCodec.TryDeserialize(canonical, out var read));
        Assert.Equal(payload, read);
        Assert.Contains("\"issuedAtUtc\":\"2026-12-13T00:00:00.123Z\"", Encoding.UTF8.GetString(canonical));

        Assert.False(MarkdownImportPreviewTokenCodec.TryDeserialize(canonical.AsSpan(0, canonical.Length - 1), out _));
        var spaced = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(canonical).Replace("\"draftHash\":", "\"draftHash\": "));
        Assert.False(MarkdownImportPreviewTokenCodec.TryDeserialize(spaced, out _));
    }
}
