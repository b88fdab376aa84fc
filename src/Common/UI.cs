using System.Windows;

namespace v2rayN;

/// <summary>Message boxes of the WPF program.</summary>
public static class UI
{
    private const string Caption = "v2rayN";

    public static void Show(string msg)
    {
        MessageBox.Show(msg, Caption, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public static MessageBoxResult ShowYesNo(string msg)
    {
        return MessageBox.Show(msg, Caption, MessageBoxButton.YesNo, MessageBoxImage.Question);
    }
}
