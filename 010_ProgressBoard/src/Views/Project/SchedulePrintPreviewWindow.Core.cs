/*
 * Holds the inputs a schedule print preview needs and turns a confirmed printer dialog into a
 * printed document. Every outcome comes back as a success flag plus a user-facing message instead
 * of an exception. The PDF and print paths share one routine. They differ only in an optional
 * guidance box shown first and in the completion text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ProgressBoard.Views.Project;

public sealed class PrintPreviewViewModel
{
    public Guid TargetEntityId { get; init; }

    /// <summary>
    /// An empty Guid, the default when no id is set, counts as having no target, and the views use
    /// this to disable output.
    /// </summary>
    public bool HasStableTarget => TargetEntityId != Guid.Empty;

    public string Title { get; init; } = "工程表 印刷プレビュー";

    public string PreviewText { get; init; } =
        "工程表の印刷内容を確認してください。印刷の確定後のみOS印刷adapterを呼びます。";

    public string Range { get; init; } = "表示中の期間";

    public string Paper { get; init; } = "A4 横";
}

internal sealed record PrintOutputResult(bool Succeeded, string Message)
{
    /// <summary>
    /// A cancel is reported with Succeeded false, so callers can tell it from a failure only by the
    /// message.
    /// </summary>
    public static PrintOutputResult Cancelled() =>
        new(false, "出力を取り消しました。ファイルと印刷物は作成されていません。");

    public static PrintOutputResult Completed(string message) => new(true, message);

    public static PrintOutputResult Failed(string message) => new(false, message);
}

internal sealed class WpfSchedulePrintOutputAdapter : ISchedulePrintOutputAdapter
{
    public PrintOutputResult ExportPdf(Window owner, FlowDocument document, string title) =>
        PrintCore(owner, document, title, "PDF保存では、プリンターに「Microsoft Print to PDF」を選んでください。", "PDF保存を開始しました。");

    public PrintOutputResult Print(Window owner, FlowDocument document, string title) =>
        PrintCore(owner, document, title, null, "印刷を開始しました。");

    private static PrintOutputResult PrintCore(
        Window owner,
        FlowDocument document,
        string title,
        string? guidance,
        string completed)
    {
        try
        {
            if (guidance is not null)
            {
                MessageBox.Show(owner, guidance, "PDFを保存", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            var dialog = new PrintDialog();
            // ShowDialog returns a nullable bool, and both false and null count as a cancel,
            // before any page size on the document is changed.
            if (dialog.ShowDialog() != true)
            {
                return PrintOutputResult.Cancelled();
            }
            // Sizing the pages to the printer's printable area before paginating makes the
            // document break into pages that fit the chosen printer and paper. This changes the
            // same document instance the caller passed in.
            document.PageWidth = dialog.PrintableAreaWidth;
            document.PageHeight = dialog.PrintableAreaHeight;
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, title);
            return PrintOutputResult.Completed(completed);
        }
        catch (Exception ex)
        {
            // Any exception thrown inside the try, from the guidance box, the dialog or printing,
            // ends here with its message appended to the generic text, so callers never see a
            // throw.
            return PrintOutputResult.Failed("出力できませんでした。設定を確認して再実行してください。（" + ex.Message + "）");
        }
    }
}
