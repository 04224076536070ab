/*
 * Parses a markdown request and names document directions and AST node kinds.
 */
namespace ProgressBoard.Domain.Markdown;

public interface IBrilevioMarkdownParser
{
    MarkdownParseResult Parse(MarkdownParseRequest request);
}

public enum DocumentDirection { ProjectionExport, CustomerImportDraft }
/// <summary>
/// Nineteen node kinds, with Document first at 0.
/// </summary>
public enum MarkdownAstKind
{
    Document, Paragraph, Text, SoftBreak, HardBreak, Heading, Emphasis, Strong,
    BlockQuote, OrderedList, BulletList, ListItem, CodeSpan, FencedCodeBlock,
    ThematicBreak, BrilevioInternalLink, BrilevioAttachmentEmbed, HtmlBlock, HtmlInline
}
