using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ProgressBoard.Controls
{
    /// <summary>
    /// 天気の文字列を、先頭の天気記号と残りの文とに分けて描く小さな表示。
    /// 受け取った文字だけを描くので判定は持ちません。
    /// </summary>
    public static class WeatherBadgeView
    {
        public static FrameworkElement Create(string text, string automationId)
        {
            // A null text is drawn as an empty label instead of throwing.
            text ??= "";

            var panel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetAutomationId(panel, automationId);

            // Only the first character is checked, and only the six listed marks are split off;
            // any other leading character stays in the label.
            var mark = text.Length > 0 && "☀⛅☁☂❄⛈".Contains(text[0]) ? text.Substring(0, 1) : "";
            // Text after the mark is trimmed so "☀ 晴れ" shows as "晴れ" beside the icon.
            var rest = (mark.Length > 0 ? text.Substring(1) : text).Trim();

            if (mark.Length > 0)
            {
                // ☀ and ⛅ share one colour key; ☁ takes the default cloud key.
                var key = mark switch { "☀" or "⛅" => "WeatherSunInk", "☂" => "WeatherRainInk", "❄" => "WeatherSnowInk", "⛈" => "WeatherThunderInk", _ => "WeatherCloudInk" };
                var icon = new TextBlock
                {
                    Text = mark,
                    FontSize = 20,
                    VerticalAlignment = VerticalAlignment.Center,
                    // 記号を大きくしても行の高さが変わらないよう、上下の余白を詰めます。
                    Margin = new Thickness(0, -4, 3, -4)
                };
                // Looked up as a resource reference, so the colour follows theme changes; a
                // missing key leaves the inherited foreground.
                icon.SetResourceReference(TextBlock.ForegroundProperty, key);
                // The mark itself becomes the accessible name, since the icon has no other text.
                AutomationProperties.SetName(icon, mark);
                panel.Children.Add(icon);
            }

            var label = new TextBlock
            {
                Text = rest,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "InkSub");
            panel.Children.Add(label);

            return panel;
        }
    }
}
