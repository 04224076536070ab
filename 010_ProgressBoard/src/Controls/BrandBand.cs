/*
 * Builds the product header band: a logo image, or a bold text fallback when creating the image
 * throws, followed by the title, all inside a themed Border. Small and Large differ only in band
 * height, logo height and font size. WithSmall docks a small band above given content.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ProgressBoard.Controls;

/// <summary>
/// ProgressBoard の製品見出し帯。どの Shell の見出しでも同じ IXVOFEN ロゴで始まる。
/// 画像が読めないときは文字の IXVOFEN に退く。
/// </summary>
public static class BrandBand
{
	private const string LogoUri = "pack://application:,,,/ProgressBoard;component/Assets/ixvofen-logo-band@2x.png";

	public static Border Small(string title) => Make(title, 40, 20, 14);

	public static Border Large(string title) => Make(title, 56, 28, 16);

	private static Border Make(string title, double height, double logoHeight, double fontSize)
	{
		var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
		// If creating the bitmap throws, the catch below adds a text label instead of the image.
		try
		{
			var logo = new Image
			{
				Height = logoHeight, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 0, 10, 0), Source = new BitmapImage(new Uri(LogoUri)),
			};
			RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
			// The image gets the same accessible name as the text fallback.
			AutomationProperties.SetName(logo, "IXVOFEN");
			row.Children.Add(logo);
		}
		catch (Exception)
		{
			row.Children.Add(new TextBlock
			{
				Text = "IXVOFEN", Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = fontSize,
				Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
			});
		}
		var text = new TextBlock
		{
			Text = title ?? "", Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = fontSize,
			VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
		};
		row.Children.Add(text);
		var band = new Border { Child = row, MinHeight = height, Padding = new Thickness(14, 0, 14, 0) };
		// The style comes from a theme resource; the locally set MinHeight and Padding take
		// precedence over its setters.
		band.SetResourceReference(FrameworkElement.StyleProperty, "ProgressHeader");
		band.MinHeight = height;
		band.Padding = new Thickness(14, 0, 14, 0);
		// Every band gets this same automation id.
		AutomationProperties.SetAutomationId(band, "BRAND-BAND");
		return band;
	}

	/// <summary>内容の上に小さい見出し帯を付けて返す。</summary>
	public static UIElement WithSmall(UIElement? content, string title)
	{
		// The band is docked at the top and the content, added last, fills the rest; null content
		// leaves only the band.
		var host = new DockPanel { LastChildFill = true };
		var band = Small(title);
		DockPanel.SetDock(band, Dock.Top);
		host.Children.Add(band);
		if (content is not null) host.Children.Add(content);
		return host;
	}
}
