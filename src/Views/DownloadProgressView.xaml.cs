/*
 * Code-behind that just builds the download progress control from its XAML via
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace v2rayN.Views;

/// <summary>
/// DownloadProgressView.xaml 的交互逻辑
/// </summary>
public partial class DownloadProgressView : UserControl
{
    public DownloadProgressView()
    {
        InitializeComponent();
    }
}
