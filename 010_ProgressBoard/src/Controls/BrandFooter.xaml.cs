/*
 * Footer control that shows the version text and opens the product information window as a modal
 * dialog owned by its window.
 */
using System.Windows;
using System.Windows.Controls;
using ProgressBoard.Views.Common;

namespace ProgressBoard.Controls;

/// <summary>
/// Shell 最下部の共通フッタ。プロダクト情報の入口と現在バージョンを出す。
/// </summary>
public partial class BrandFooter : UserControl
{
	public BrandFooter()
	{
		InitializeComponent();
		VersionText.Text = AltaRo.BrilevioVersion.DisplayText;
	}

	private void ProductInfo_Click(object sender, RoutedEventArgs e)
	{
		new BrandInfoWindow { Owner = Window.GetWindow(this) }.ShowDialog();
	}
}
