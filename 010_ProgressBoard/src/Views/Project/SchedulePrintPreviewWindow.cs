/*
 * Shows a schedule print preview as a FlowDocument with PDF, print and cancel buttons. The actual
 * output goes to an adapter: the public constructors fix it to the WPF printer-dialog adapter,
 * while the internal one accepts any implementation. Each output click passes through RunOutput,
 * which checks print permission and the target id before calling the adapter, then shows the
 * returned message beside the buttons. The preview document built here is the one handed to the
 * adapter, so page sizes set while printing also reshape what the viewer shows.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using ProgressBoard.Views.Common;

namespace ProgressBoard.Views.Project;

public sealed class SchedulePrintPreviewWindow : Window
{
    private readonly PrintPreviewViewModel _viewModel;
    private readonly TextBlock _message = new()
    {
        Margin = new Thickness(8, 12, 0, 0),
        TextWrapping = TextWrapping.Wrap
    };

    private readonly FlowDocument _preview;

    public SchedulePrintPreviewWindow()
        : this(new PrintPreviewViewModel(), new WpfSchedulePrintOutputAdapter())
    {
    }

    public SchedulePrintPreviewWindow(PrintPreviewViewModel viewModel)
        : this(viewModel, new WpfSchedulePrintOutputAdapter())
    {
    }

    internal SchedulePrintPreviewWindow(PrintPreviewViewModel viewModel, ISchedulePrintOutputAdapter output)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(output);
        _viewModel = viewModel;
        Title = viewModel.Title;
        Width = 860;
        Height = 680;
        MinWidth = 620;
        MinHeight = 420;

        DataContext = viewModel;
        // Built once and kept in a field, so the viewer and both output paths work on the same
        // document instance.
        _preview = BuildDocument(viewModel);

        // Output buttons start disabled when there is no target. RunOutput checks again, so an
        // action invoked regardless still stops with a message.
        var pdf = new Button { Content = "PDFを保存", Margin = new Thickness(0, 12, 8, 0), MinWidth = 110, IsEnabled = viewModel.HasStableTarget };
        AutomationProperties.SetAutomationId(pdf, "S054-PDF");
        pdf.Click += (_, _) => RunOutput(() => output.ExportPdf(this, _preview, viewModel.Title));

        var print = new Button { Content = "印刷する", Margin = new Thickness(0, 12, 8, 0), MinWidth = 110, IsEnabled = viewModel.HasStableTarget };
        AutomationProperties.SetAutomationId(print, "S054-PRINT");
        print.Click += (_, _) => RunOutput(() => output.Print(this, _preview, viewModel.Title));

        var cancel = new Button { Content = "キャンセル", Margin = new Thickness(0, 12, 0, 0), MinWidth = 90 };
        AutomationProperties.SetAutomationId(cancel, "S054-CANCEL");
        cancel.Click += (_, _) => Close();

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { pdf, print, cancel, _message }
        };
        // The actions panel is added before the viewer and docked to the bottom, so the viewer, as
        // the last child, fills the space above it.
        DockPanel.SetDock(actions, Dock.Bottom);

        Content = AiAssistPanel.Wrap(new DockPanel
        {
            Margin = new Thickness(20),
            Children =
            {
                actions,
                new FlowDocumentScrollViewer { Document = _preview }
            }
        }, "SCR-054");

        JalvoVo.ImproveButtons.AttachTo(this, "プロジェクト管理", "印刷プレビュー", () => MainWindow.CurrentPerson);
    }

    private void RunOutput(Func<PrintOutputResult> action)
    {
        // Permission is checked before the target. When that check returns false, the method
        // returns without touching the message text.
        if (!Permission.EnsurePrintAllowed(this))
        {
            return;
        }
        if (!_viewModel.HasStableTarget)
        {
            _message.Text = "印刷対象を確認できないため出力できません。";
            return;
        }
        // Cancel and failure arrive inside the result rather than as exceptions, so whatever
        // message it carries, including error text, is shown as is.
        var result = action();
        _message.Text = result.Message;
    }

    private static FlowDocument BuildDocument(PrintPreviewViewModel viewModel)
    {
        // A ColumnWidth that follows the page width keeps the text in a single column across the page
        // instead of splitting it into narrow columns.
        var document = new FlowDocument { PagePadding = new Thickness(36) };
        document.SetBinding(FlowDocument.ColumnWidthProperty, new Binding(nameof(FlowDocument.PageWidth)) { RelativeSource = RelativeSource.Self });
        // Range and Paper appear only as text in this bold heading; page size is set later from
        // the printer dialog, not from these values.
        document.Blocks.Add(new Paragraph(new Run("範囲：" + viewModel.Range + "　用紙：" + viewModel.Paper)) { FontWeight = FontWeights.Bold });
        document.Blocks.Add(new Paragraph(new Run(viewModel.PreviewText)));
        return document;
    }
}
