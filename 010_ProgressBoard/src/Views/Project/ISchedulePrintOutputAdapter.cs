/*
 * Prints a flow document or exports it to PDF under an owner window and title, returning a print
 * output result.
 */
using System.Windows;
using System.Windows.Documents;

namespace ProgressBoard.Views.Project;

internal interface ISchedulePrintOutputAdapter
{
    PrintOutputResult Print(Window owner, FlowDocument document, string title);
    PrintOutputResult ExportPdf(Window owner, FlowDocument document, string title);
}
