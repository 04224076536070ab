/*
 * Shows a product information window with a heading, the product name, an optional build number
 * and version text, and help and close buttons along the top. The build number is read from an
 * assembly metadata attribute. The content is wrapped with the AI panel for SCR-041, and
 * improvement buttons are attached after the content is set.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Reflection;
using JalvoVo;
namespace ProgressBoard.Views.Common;
/// <summary>
/// 製品情報の小ウィンドウ。
/// 組み立て番号とバージョンは実行中の製品から取得して表示する。
/// </summary>
public sealed class BrandInfoWindow : Window
{
    public BrandInfoWindow()
    {
        // Falls back to this type's assembly when there is no entry assembly. It also falls back
        // to an empty string when no metadata entry has that key, and an empty string hides the
        // build number row below.
        string buildId=(Assembly.GetEntryAssembly() ?? typeof(BrandInfoWindow).Assembly).GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(x=>x.Key=="NwsBuildId")?.Value ?? "";
        Title = "製品情報";
        Width = 940; Height = 420;
        MinWidth = 800; MinHeight = 340;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new DockPanel { Margin = new Thickness(24) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // Help opens for SCR-041, the same screen ID the AI panel is given below.
        var support = Button("この画面の利用方法", "S041-SUPPORT", () => ScreenHelp.Open(this, "SCR-041"));
        var close = Button("閉じる", "S041-CLOSE", Close);
        actions.Children.Add(support); actions.Children.Add(close);
        // The actions row is docked to the top and added before the body, so the body, added last,
        // fills the rest of the DockPanel.
        DockPanel.SetDock(actions, Dock.Top); panel.Children.Add(actions);
        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text="NWS AI プロジェクト管理", FontSize=18, FontWeight=FontWeights.SemiBold, Margin=new Thickness(0,0,0,12) });
        body.Children.Add(Row("製品名", "NWS AI プロジェクト管理"));
        if(buildId.Length>0) body.Children.Add(Row("組み立て番号", buildId));
        body.Children.Add(Row("バージョン", AltaRo.BrilevioVersion.DisplayText));
        body.Children.Add(new TextBlock{Text="表示値は現在実行中の製品から取得しています。",Margin=new Thickness(0,18,0,0),TextWrapping=TextWrapping.Wrap});
        panel.Children.Add(body);
        Content = AiAssistPanel.Wrap(panel, "SCR-041");
        ImproveButtons.AttachTo(this, "プロジェクト管理", "製品情報", () => MainWindow.CurrentPerson);
    }
    private static FrameworkElement Row(string label, string value)=>new TextBlock{Text=label+"："+value,Margin=new Thickness(0,5,0,5),FontSize=15,TextWrapping=TextWrapping.Wrap};
    /// <summary>
    /// Each button gets a fixed automation ID, which UI automation can use to find it, and runs the
    /// given action on click; Close is passed as a method group.
    /// </summary>
    private static Button Button(string label, string id, Action action)
    {
        var button = new Button { Content = label, MinWidth = 120, Margin = new Thickness(8, 16, 0, 0), Padding = new Thickness(12, 7, 12, 7) };
        AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => action();
        return button;
    }
}
