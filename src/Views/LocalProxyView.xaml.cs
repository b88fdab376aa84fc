/*
 * Shows shell commands that point the proxy environment variables at the local inbound. The copy
 * button puts them on the clipboard, posts a notice and closes the ModernDialog host.
 */
using System.Windows.Controls;
using ServiceLib.Enums;
using ServiceLib.Manager;

namespace v2rayN.Views;

public partial class LocalProxyView : UserControl
{
    public LocalProxyView(string inboundDisplay)
    {
        InitializeComponent();
        txtInbound.Text = inboundDisplay;
        // The text is built once, when the view is created, so a later port change only appears in
        // a new view.
        txtCommands.Text = BuildCommands();
        btnCopy.Click += (_, _) =>
        {
            WindowsUtils.SetClipboardData(txtCommands.Text);
            NoticeManager.Instance.Enqueue("已复制到剪贴板");
            MaterialDesignThemes.Wpf.DialogHost.Close("ModernDialog");
        };
    }

    private static string BuildCommands()
    {
        // It uses set for Windows cmd and export elsewhere, and every line targets the same
        // loopback endpoint built from the socks inbound port.
        var verb = Utils.IsWindows() ? "set" : "export";
        var endpoint = $"{Global.Loopback}:{AppManager.Instance.GetLocalPort(EInboundProtocol.socks)}";
        var cmd = new System.Text.StringBuilder();
        cmd.AppendLine($"{verb} http_proxy={Global.HttpProtocol}{endpoint}");
        cmd.AppendLine($"{verb} https_proxy={Global.HttpProtocol}{endpoint}");
        cmd.AppendLine($"{verb} all_proxy={Global.Socks5Protocol}{endpoint}");
        cmd.AppendLine();
        cmd.AppendLine($"{verb} HTTP_PROXY={Global.HttpProtocol}{endpoint}");
        cmd.AppendLine($"{verb} HTTPS_PROXY={Global.HttpProtocol}{endpoint}");
        // Append rather than AppendLine leaves no trailing newline after the last command.
        cmd.Append($"{verb} ALL_PROXY={Global.Socks5Protocol}{endpoint}");
        return cmd.ToString();
    }
}
