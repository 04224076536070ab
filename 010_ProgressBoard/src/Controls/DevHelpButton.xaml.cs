/*
 * A user control that starts collapsed and relays its buttons' clicks as events, passing the raw
 * text of the chat and workspace input boxes with the two text events. An overlay inside it is
 * collapsed by its close button or a backdrop click. Clicks on the panel are marked handled so
 * they stop routing upward.
 */
namespace ProgressBoard.Controls;

public partial class DevHelpButton : System.Windows.Controls.UserControl
{
    public static readonly System.Windows.DependencyProperty HelpKeyProperty =
        System.Windows.DependencyProperty.Register(nameof(HelpKey), typeof(string), typeof(DevHelpButton));

    public string HelpKey { get => (string)GetValue(HelpKeyProperty); set => SetValue(HelpKeyProperty, value); }

    public event System.EventHandler? CreateDiagnosticsRequested;
    public event System.EventHandler? OpenDeveloperReviewRequested;
    public event System.EventHandler<string>? AiChatSendRequested;
    public event System.EventHandler<string>? AiWorkspaceOpenRequested;
    /// <summary>
    /// The control stays collapsed until a host sets its Visibility.
    /// </summary>
    public DevHelpButton() { InitializeComponent(); Visibility = System.Windows.Visibility.Collapsed; }
    private void Open_Click(object s, System.Windows.RoutedEventArgs e) { }
    private string FindHelpFile()
    {
        // The search starts at the application base directory and climbs one parent at a time to
        // the drive root, and the nearest match wins: from bin/Debug it tries
        // bin/Debug/DevHelp/<HelpKey>.md, then bin/DevHelp/<HelpKey>.md, and so on.
        for (var d = new System.IO.DirectoryInfo(System.AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            var p = System.IO.Path.Combine(d.FullName, "DevHelp", HelpKey + ".md");
            if (System.IO.File.Exists(p)) return p;
        }

        // The exception is reached only after every ancestor has been checked. A null HelpKey
        // concatenates as empty, giving ".md".
        throw new System.IO.FileNotFoundException("DevHelp/" + HelpKey + ".md が見つかりません。");
    }
    private void Close_Click(object s, System.Windows.RoutedEventArgs e) => Overlay.Visibility = System.Windows.Visibility.Collapsed;
    private void Backdrop_Click(object s, System.Windows.Input.MouseButtonEventArgs e) => Overlay.Visibility = System.Windows.Visibility.Collapsed;
    private void Panel_Click(object s, System.Windows.Input.MouseButtonEventArgs e) => e.Handled = true;
    private void CreateDiagnostics_Click(object s, System.Windows.RoutedEventArgs e) => CreateDiagnosticsRequested?.Invoke(this, System.EventArgs.Empty);
    private void OpenDeveloperReview_Click(object s, System.Windows.RoutedEventArgs e) => OpenDeveloperReviewRequested?.Invoke(this, System.EventArgs.Empty);
    private void AiChatSend_Click(object s, System.Windows.RoutedEventArgs e) => AiChatSendRequested?.Invoke(this, AiChatInput.Text);
    private void AiWorkspaceOpen_Click(object s, System.Windows.RoutedEventArgs e) => AiWorkspaceOpenRequested?.Invoke(this, AiWorkspaceInput.Text);
}
