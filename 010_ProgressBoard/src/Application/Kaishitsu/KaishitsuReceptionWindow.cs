/*
 * Shows a modal form for choosing a reception type and entering text, then sends it through
 * KaishitsuSubmissionStore with the screen ids and title captured at construction. Submit and
 * retry both run the same Submit method, and both reuse one operation id for the window's life, so
 * every attempt from one window carries the same id. The submit button is disabled when no
 * customer identity was resolved when the window opened.
 */
using System.Windows;
using System.Windows.Controls;

namespace ProgressBoard.Application.Kaishitsu;

public sealed class KaishitsuReceptionWindow:Window
{
    private readonly ComboBox receptionType=new();
    private readonly TextBox body=new();
    private readonly TextBlock status=new();
    private readonly string[] screenIds;
    private readonly string screenTitle;
    /// <summary>
    /// Formatted with "N" (32 hex digits, no hyphens), which is the shape the store's TryParseExact
    /// check demands.
    /// </summary>
    private readonly string operationId=Guid.NewGuid().ToString("N");
    private readonly CustomerSupportIdentity? identity;

    public KaishitsuReceptionWindow(string[] screenIds,string screenTitle)
    {
        // ToArray copies the caller's array so later changes to it don't alter the target; a null
        // array becomes an empty one.
        this.screenIds=screenIds?.ToArray() ?? [];
        this.screenTitle=(screenTitle ?? "").Trim();
        identity=CustomerSupportIdentityAuthority.Current();
        Title="改質";Width=520;Height=390;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        receptionType.ItemsSource=Enum.GetValues<KaishitsuReceptionType>();
        receptionType.SelectedItem=KaishitsuReceptionType.改善;
        body.AcceptsReturn=true;body.TextWrapping=TextWrapping.Wrap;body.MinHeight=170;
        // Only the submit button is disabled without an identity; retry stays enabled, which is
        // why Submit checks the identity again.
        Button submit=new(){Content="送信",Padding=new Thickness(20,7,20,7),HorizontalAlignment=HorizontalAlignment.Right,IsEnabled=identity is not null};
        submit.Click+=(_,_)=>Submit();
        Button retry=new(){Content="再試行",Padding=new Thickness(16,7,16,7),HorizontalAlignment=HorizontalAlignment.Right};
        retry.Click+=(_,_)=>Submit();
        StackPanel buttons=new(){Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
        buttons.Children.Add(retry);buttons.Children.Add(submit);
        StackPanel panel=new(){Margin=new Thickness(22)};
        panel.Children.Add(new TextBlock{Text=identity is null?"顧客番号: 未確認":$"顧客番号: {identity.CustomerNumber}"});
        panel.Children.Add(new TextBlock{Text="受付種別"});panel.Children.Add(receptionType);
        panel.Children.Add(new TextBlock{Text="内容",Margin=new Thickness(0,12,0,0)});
        panel.Children.Add(body);panel.Children.Add(status);panel.Children.Add(buttons);
        Content=panel;
    }
    private void Submit()
    {
        string text=body.Text.Trim();
        if(text.Length==0){status.Text="内容を入力してください。";return;}
        try
        {
            if(identity is null)
            {
                status.Text="顧客番号を確認できないため送信できません。管理者へ連絡してください。";
                return;
            }
            // With no ids and title "Sales" the target is "UNREGISTERED:Sales"; ids ["A","B"] give
            // "A,B".
            string target=screenIds.Length==0?"UNREGISTERED:"+screenTitle:string.Join(",",screenIds);
            string number=KaishitsuSubmissionStore.Submit(
                identity,"プロジェクト管理",target,screenTitle,
                (KaishitsuReceptionType)receptionType.SelectedItem,text,operationId);
            status.Text="受付済み\u3000受付番号: "+number;
            body.IsReadOnly=true;
        }
        catch(Exception)
        {
            // 通信や読み取りに失敗しても内容を残し、同じ内容で再試行できるようにする。
            status.Text="送信結果を確認できません。入力を保持しています。同じ内容のまま再試行してください。";
        }
    }
}
