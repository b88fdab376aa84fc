/*
 * Main window of the modern interface. Login, customer service, exit and reload go to the classic
 * shell from UiShellManager, and each call tolerates that shell being null. Closing only stores
 * the UI state and hides the window. Check-update, local proxy and policy-group editing open in
 * the ModernDialog host, where a saved group edit raises a notice and refresh events. Deletion
 * goes through the groups model after a yes/no confirmation.
 */
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Manager;
using ServiceLib.Resx;
using v2rayN.Manager;
using v2rayN.ViewModels;

namespace v2rayN.Views;

public partial class ModernMainWindow
{
    private CheckUpdateView? _checkUpdateView;

    public ModernMainWindow()
    {
        InitializeComponent();
        var classic = UiShellManager.Instance.Classic;
        // The classic view model and profiles, possibly null, are passed on to back the modern
        // model.
        ViewModel = new ModernMainViewModel(classic?.ViewModel, classic?.Profiles);
        DataContext = ViewModel;
        Title = Utils.GetVersion(true);

        Closing += ModernMainWindow_Closing;
        PreviewKeyDown += ModernMainWindow_PreviewKeyDown;
        // 登录复用经典窗口的登录流程
        btnLogin.Click += async (_, _) => await LoginAsync();
        btnSettingsLogin.Click += async (_, _) => await LoginAsync();

        btnCustomerService.Click += async (_, _) =>
            await (classic?.OpenCustomerServiceAsync() ?? Task.CompletedTask);
        btnCheckUpdate.Click += BtnCheckUpdate_Click;
        btnLocalProxy.Click += BtnLocalProxy_Click;
        btnNewGroup.Click += async (_, _) => await OpenGroupEditorAsync(null);
        btnSwitchClassic.Click += async (_, _) => await SwitchToClassicAsync();
        btnExit.Click += async (_, _) => await (classic?.ExitAppAsync() ?? Task.CompletedTask);
    }

    protected override void OnLoaded(object sender, RoutedEventArgs e)
    {
        base.OnLoaded(sender, e);
        FitToWorkArea();
        WindowsUtils.SetDarkBorder(this, AppManager.Instance.Config.UiItem.CurrentTheme);
    }

    /// <summary>
    /// Size is reduced before position is clamped, so wa.Bottom - Height is never below wa.Top and
    /// Math.Clamp gets a valid range. Example: with a work area 1040 high at top 0, a 1200-high
    /// window at Top 300 gets Height 1040 and then Top 0.
    /// </summary>
    private void FitToWorkArea()
    {
        var wa = SystemParameters.WorkArea;
        if (Height > wa.Height)
        {
            Height = wa.Height;
        }

        if (Width > wa.Width)
        {
            Width = wa.Width;
        }

        Top = Math.Clamp(Top, wa.Top, wa.Bottom - Height);
        Left = Math.Clamp(Left, wa.Left, wa.Right - Width);
    }

    public void EnqueueSnack(string content) => MainSnackbar.MessageQueue?.Enqueue(content);

    private void ModernMainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing is cancelled, and the UI state is stored before the window is hidden, so the
        // window is hidden rather than destroyed.
        e.Cancel = true;
        UiShellManager.Instance.StorageUI();
        UiShellManager.Instance.ShowHideWindow(false);
    }

    /// <summary>F5 重新加载。</summary>
    private void ModernMainWindow_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.F5)
        {
            UiShellManager.Instance.Classic?.ViewModel?.Reload();
        }
    }

    private async Task LoginAsync()
    {
        if (UiShellManager.Instance.Classic is { } classic)
        {
            await classic.LoginAsync();
        }
    }

    private async Task SwitchToClassicAsync()
    {
        // This window's UI state is stored before control passes to the classic style.
        UiShellManager.Instance.StorageUI();
        await UiShellManager.Instance.SwitchTo(EUiStyle.Classic);
    }

    private void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The view is created once and reused on later opens, and opening it clears the
        // update-notified flag.
        _checkUpdateView ??= new CheckUpdateView();
        DialogHost.Show(_checkUpdateView, "ModernDialog");
        AppEvents.HasUpdateNotified.Publish(false);
    }

    /// <summary>
    /// 打开策略组编辑视图；card 为 null 表示新建。
    /// </summary>
    private async Task OpenGroupEditorAsync(PolicyGroupCard? card)
    {
        var vm = new PolicyGroupEditViewModel(card?.Item);
        await vm.LoadAsync();
        var dialogResult = await DialogHost.Show(new PolicyGroupEditView(vm), "ModernDialog");
        // Only a string result counts as a saved edit; any other result ends here without a notice
        // or refresh.
        if (dialogResult is not string)
        {
            return;
        }

        NoticeManager.Instance.Enqueue(ResUI.OperationSuccess);
        AppEvents.ProfilesRefreshRequested.Publish();
        // Only editing the current default group also requests a reload; a new group has a null
        // card and never does.
        if (card?.IsDefault == true)
        {
            AppEvents.ReloadRequested.Publish();
        }
    }

    private async void BtnEditGroup_Click(object sender, RoutedEventArgs e)
    {
        // The card comes from the clicked element's DataContext; any other sender is ignored.
        if (sender is FrameworkElement { DataContext: PolicyGroupCard card })
        {
            await OpenGroupEditorAsync(card);
        }
    }

    private async void BtnDeleteGroup_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: PolicyGroupCard card } || ViewModel is null)
        {
            return;
        }

        // Deleting the default group adds a warning line to the confirmation text.
        var extra = card.IsDefault ? "\n\n它是当前默认出口，删除后会切换到其他节点。" : string.Empty;
        if (UI.ShowYesNo($"确定删除策略组「{card.Name}」？{extra}") != MessageBoxResult.Yes)
        {
            return;
        }

        await ViewModel.Groups.DeleteAsync(card);
    }

    private void BtnClearNodeSearch_Click(object sender, RoutedEventArgs e)
    {
        txtNodeSearch.Clear();
        txtNodeSearch.Focus();
    }

    private void BtnLocalProxy_Click(object sender, RoutedEventArgs e)
    {
        // The dialog shows the status bar's inbound text, or an empty string when there is no view
        // model.
        var dialog = new LocalProxyView(ViewModel?.StatusBar.InboundDisplay ?? string.Empty);
        DialogHost.Show(dialog, "ModernDialog");
    }
}
