/*
 * Builds the update notice control from its XAML and reports each of its two button clicks as a
 * named tracking event through MatomoService.Track.
 */
using ServiceLib.Services;
using System.Windows.Controls;

namespace v2rayN.Views;

/// <summary>
/// AppUpdateNoticeView.xaml 的交互逻辑
/// </summary>
public partial class AppUpdateNoticeView : UserControl
{
    public AppUpdateNoticeView()
    {
        InitializeComponent();
    }

    private void BtnLater_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // This handler only records the choice; it does not close or navigate the view itself.
        MatomoService.Track("更新提示 - 稍后再说");
    }

    private void BtnGoDownload_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        MatomoService.Track("更新提示 - 立即下载");
    }
}
