/*
 * Decorates each loaded Window by wrapping its content in a Grid with a top-right bar of action
 * buttons and a customer number label. Initialize registers a Loaded class handler once, so Attach
 * runs for every window, and an attached flag stops it wrapping a window twice. Esc, the injected
 * exit button and ordinary closing all pass through ConfirmExit, which prompts only for dirty
 * screens; RequestExit sets the ExitApproved flag so Closing doesn't prompt again.
 */
using ProgressBoard.Controls;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace ProgressBoard.Application.Kaishitsu;

public static class KaishitsuWindowChrome
{
    /// <summary>
    /// Implementers get an exit confirmation only while HasUnsavedChanges is true.
    /// </summary>
    public interface IDirtyScreen
    {
        bool HasUnsavedChanges { get; }
    }

    /// <summary>
    /// Stops a second Attach, whether from the Loaded handler or an explicit call, from wrapping
    /// the content again.
    /// </summary>
    private static readonly DependencyProperty AttachedProperty=
        DependencyProperty.RegisterAttached("Attached",typeof(bool),typeof(KaishitsuWindowChrome),new PropertyMetadata(false));
    private static readonly DependencyProperty ExitApprovedProperty=
        DependencyProperty.RegisterAttached("ExitApproved",typeof(bool),typeof(KaishitsuWindowChrome),new PropertyMetadata(false));
    private static bool initialized;

    /// <summary>
    /// When set, its answer replaces the MessageBox in ConfirmExit.
    /// </summary>
    internal static Func<Window,bool>? ExitConfirmationOverride{ get; set; }

    public static void Initialize()
    {
        if(initialized) return;
        initialized=true;
        KaishitsuPlacementCatalog.Validate();
        // A class handler on Window's Loaded event reaches every Window instance in the process,
        // so screens need no per-window call.
        EventManager.RegisterClassHandler(typeof(Window),FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender,_)=>Attach((Window)sender)));
    }
    public static string CustomerNumberText(CustomerSupportIdentity? identity)=>
        identity is null?"顧客番号: 未確認":$"顧客番号: {identity.CustomerNumber}";
    public static void Attach(Window window,string? registeredScreenId=null)
    {
        if((bool)window.GetValue(AttachedProperty)||window is KaishitsuReceptionWindow)return;
        // Windows whose content is null or not a UIElement are left unmarked and undecorated.
        if(window.Content is not UIElement content)return;
        window.SetValue(AttachedProperty,true);
        // Content is cleared before being put in the Grid, because a UIElement can have only one
        // logical parent.
        window.Content=null;
        Grid overlayHost=new();
        overlayHost.Children.Add(content);
        // An explicit id wins; otherwise the first ordinally sorted registry id for the window
        // type is used, or "UNREGISTERED" when none match. The id prefixes every automation id, so
        // "S1" gives "S1-HELP".
        string screenId=string.IsNullOrWhiteSpace(registeredScreenId)
            ?screenIdsFor(window).FirstOrDefault()??"UNREGISTERED":registeredScreenId;
        Button improve=ActionButton("改質","改善または質問を送る",$"{screenId}-IMPROVE");
        // The reception window receives every matching screen id, not only the first, and the
        // owner's title as read at click time.
        improve.Click+=(_,_)=>new KaishitsuReceptionWindow(screenIdsFor(window,registeredScreenId),window.Title){Owner=window}.ShowDialog();
        Button ai=ActionButton("AI相談","この画面についてAIへ相談する",$"{screenId}-AI-CONSULT");
        ai.Click+=(_,_)=>OpenAiConsultation(window,screenId);
        bool commonHeaderRendered=LogicalDescendants<CommonHeaderBar>(content).Any();
        // A CommonHeaderBar or a button with automation id "HDR-HELP" means help is already shown,
        // so the help button is left out.
        bool legacySharedHelpRendered=commonHeaderRendered||
            LogicalDescendants<Button>(content).Any(x=>string.Equals(AutomationProperties.GetAutomationId(x),"HDR-HELP",StringComparison.Ordinal));
        Button help=ActionButton("利用方法","この画面の利用方法を開きます",$"{screenId}-HELP");
        help.Click+=(_,_)=>ScreenHelp.Open(window,screenId);
        StackPanel actionBar=new(){
            Orientation=Orientation.Horizontal,
            HorizontalAlignment=HorizontalAlignment.Right,
            VerticalAlignment=VerticalAlignment.Top,
            Margin=new Thickness(0,10,12,0)
        };
        var exitContract=ProgressBoard.Application.Shell.ScreenExitContractCatalog.All
            .SingleOrDefault(x=>x.ScreenId==screenId);
        // An exit button is added only when a contract exists and the content has no button with
        // its ControlId, which keeps that automation id unique.
        if(exitContract is not null &&
            !LogicalDescendants<Button>(content).Any(x=>
                string.Equals(AutomationProperties.GetAutomationId(x),
                exitContract.ControlId,StringComparison.Ordinal)))
        {
            Button exit=ActionButton(exitContract.Label,"この画面を終了する",exitContract.ControlId);
            exit.Click+=(_,eventArgs)=>{
                eventArgs.Handled=true;
                RequestExit(window);
            };
            actionBar.Children.Add(exit);
        }
        actionBar.Children.Add(ai);
        if(!legacySharedHelpRendered)actionBar.Children.Add(help);
        actionBar.Children.Add(improve);
        // 共通ヘッダーの右肩ボタンより前面にし、画面ごとの追加位置に依存しない。
        Panel.SetZIndex(actionBar,int.MaxValue);
        // The identity is read once here, so the label keeps the number shown at attach time.
        CustomerSupportIdentity? identity=CustomerSupportIdentityAuthority.Current();
        TextBlock customerNumber=new(){
            Text=CustomerNumberText(identity),
            HorizontalAlignment=HorizontalAlignment.Right,
            VerticalAlignment=VerticalAlignment.Top,
            Margin=new Thickness(0,52,12,0),
            Padding=new Thickness(7,3,7,3),
            Background=new SolidColorBrush(Color.FromArgb(224,255,255,255)),
            Foreground=new SolidColorBrush(Color.FromRgb(63,78,100)),
            FontSize=11,
            ToolTip="お問い合わせ時に使用する顧客番号"
        };
        Panel.SetZIndex(customerNumber,int.MaxValue);
        overlayHost.Children.Add(actionBar);
        overlayHost.Children.Add(customerNumber);
        window.Content=overlayHost;
        // PreviewKeyDown tunnels down from the window, so Esc is caught and marked handled before
        // any child control sees it.
        window.PreviewKeyDown+=(_,eventArgs)=>{
            if(eventArgs.Key!=System.Windows.Input.Key.Escape)return;
            eventArgs.Handled=true;
            RequestExit(window);
        };
        // Closes not started by RequestExit, such as the title bar button or a direct Close, still
        // go through ConfirmExit.
        window.Closing+=(_,e)=>{
            if((bool)window.GetValue(ExitApprovedProperty))return;
            if(!ConfirmExit(window))e.Cancel=true;
        };
    }

    // Esc と終了ボタンを同じ確認経路へ通す。
    // 承認済み終了だけが Closing を抜ける。
    private static void RequestExit(Window window)
    {
        if(!ConfirmExit(window))return;
        window.SetValue(ExitApprovedProperty,true);
        window.Close();
    }

    // 未保存の入力がある画面だけ終了を確認する。
    private static bool ConfirmExit(Window window)
    {
        if(window is not IDirtyScreen dirty||!dirty.HasUnsavedChanges)return true;
        // When the override is set it takes precedence; otherwise only a Yes answer returns true.
        return ExitConfirmationOverride?.Invoke(window)
            ??MessageBox.Show(
                window,
                "保存していない入力があります。破棄して閉じますか？",
                "入力内容の確認",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning)==MessageBoxResult.Yes;
    }

    /// <summary>
    /// Walks the logical tree depth-first, including the root itself, and skips children that are
    /// not DependencyObjects; the iteration is lazy, so Any stops at the first match.
    /// </summary>
    private static IEnumerable<T> LogicalDescendants<T>(DependencyObject root) where T:DependencyObject
    {
        if(root is T typed)yield return typed;
        foreach(object child in LogicalTreeHelper.GetChildren(root))
            if(child is DependencyObject dependencyChild)
                foreach(T descendant in LogicalDescendants<T>(dependencyChild))yield return descendant;
    }

    private static Button ActionButton(string label,string toolTip,string automationId)
    {
        Button button=new(){
            Content=label,
            Margin=new Thickness(6,0,0,0),
            Padding=new Thickness(13,6,13,6),
            Background=new SolidColorBrush(Color.FromRgb(36,92,170)),
            Foreground=Brushes.White,
            FontWeight=FontWeights.SemiBold,
            ToolTip=toolTip
        };
        AutomationProperties.SetAutomationId(button,automationId);
        return button;
    }
    /// <summary>
    /// Returns just the registered id when one is given; otherwise returns the ordinally sorted ids
    /// whose SurfaceTypes contain the window type's name.
    /// </summary>
    private static string[] screenIdsFor(Window window,string? registeredScreenId=null)
    {
        if(!string.IsNullOrWhiteSpace(registeredScreenId))return[registeredScreenId];
        string surface=window.GetType().FullName??window.GetType().Name;
        return ProgressBoard.Application.Shell.ScreenRegistry.All
            .Where(x=>x.SurfaceTypes.Contains(surface,StringComparer.Ordinal))
            .Select(x=>x.ScreenId)
            .Order(StringComparer.Ordinal)
            .ToArray();
    }
    private static void OpenAiConsultation(Window owner,string screenId)
    {
        StackPanel panel=new(){Margin=new Thickness(22)};
        panel.Children.Add(new TextBlock{Text=$"{screenId} AI相談",FontSize=16,FontWeight=FontWeights.SemiBold});
        panel.Children.Add(new TextBlock{Text="この画面で困っている内容を入力してください。権限済みの画面情報だけを相談に使用します。",Margin=new Thickness(0,8,0,8),TextWrapping=TextWrapping.Wrap});
        TextBox input=new(){MinHeight=110,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap};
        AutomationProperties.SetAutomationId(input,$"{screenId}-AI-INPUT");
        TextBlock status=new(){Margin=new Thickness(0,8,0,0),TextWrapping=TextWrapping.Wrap};
        Button send=ActionButton("相談する","AIへ相談する",$"{screenId}-AI-SEND");
        send.HorizontalAlignment=HorizontalAlignment.Right;
        // Send only sets the status line: a prompt when the input is blank, otherwise a fixed
        // message; the input text stays in the box.
        send.Click+=(_,_)=>status.Text=string.IsNullOrWhiteSpace(input.Text)?"相談内容を入力してください。":
            "この画面のAI相談接続を確認できません。入力内容は保持しています。通常業務は続けられます。";
        panel.Children.Add(input);panel.Children.Add(send);panel.Children.Add(status);
        Window dialog=new(){Title=$"AI相談｜{screenId}",Width=620,Height=360,Owner=owner,WindowStartupLocation=WindowStartupLocation.CenterOwner,Content=panel};
        dialog.ShowDialog();
    }
}
