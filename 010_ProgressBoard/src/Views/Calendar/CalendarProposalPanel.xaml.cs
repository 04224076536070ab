using System.Windows.Controls;
using ProgressBoard.ViewModels.Calendar;

namespace ProgressBoard.Views.Calendar;

/// <summary>Calendar AI proposal panel; every action goes through the view model's commands.</summary>
public partial class CalendarProposalPanel : UserControl
{
    public CalendarProposalPanel(CalendarWorkspaceViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
    }
}
