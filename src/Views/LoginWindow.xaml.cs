/*
 * Login dialog owned by the main window, wired to a LoginViewModel. Password edits and the
 * register and reset clicks are passed to the model by hand. The other fields and the login
 * command are bound only while the window is active. The model closes the dialog or shows messages
 * through the UpdateViewHandler callback it receives at construction.
 */
using ReactiveUI.Primitives;
using System.Threading.Tasks;
using System.Windows;
using ReactiveUI;
using ServiceLib.ViewModels;
using v2rayN.Base;

namespace v2rayN.Views;

/// <summary>
/// LoginWindow.xaml 的交互逻辑
/// </summary>
public partial class LoginWindow
{
    public LoginWindow()
    {
        InitializeComponent();
        Owner = Application.Current.MainWindow;

        ViewModel = new LoginViewModel(UpdateViewHandler);
        // Item sources are assigned before the selections so that each selected value can be found
        // among the items.
        cmbUrlName.ItemsSource = ViewModel.UrlNames;
        cmbSubType.ItemsSource = ViewModel.SubNames;
        cmbUrlName.SelectedItem = ViewModel.SelectUrlName;
        cmbSubType.SelectedItem = ViewModel.SelectSub;

        // PasswordBox.Password cannot be data-bound, so the value is copied in once and pushed
        // back to the model on every change.
        txtPassword.Password = ViewModel.Password;
        txtPassword.PasswordChanged += (_, _) =>
        {
            if (ViewModel is not null)
            {
                ViewModel.Password = txtPassword.Password;
            }
        };

        btnReg.Click += async (_, _) =>
        {
            if (ViewModel is not null)
            {
                await ViewModel.OpenRegisterUrl();
            }
        };

        btnReset.Click += async (_, _) =>
        {
            if (ViewModel is not null)
            {
                await ViewModel.OpenResetUrl();
            }
        };

        // These bindings are disposed when the window deactivates.
        this.WhenActivated(disposables =>
        {
            this.Bind(ViewModel, vm => vm.Username, v => v.txtUsername.Text)
                .DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.MsgStatus, v => v.txtStatus.Text)
                .DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.SelectUrlName, v => v.cmbUrlName.SelectedItem)
                .DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.SelectSub, v => v.cmbSubType.SelectedItem)
                .DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.LoginCommand, v => v.btnSave)
                .DisposeWith(disposables);
        });

        WindowsUtils.SetDarkBorder(this, AppManager.Instance.Config.UiItem.CurrentTheme);
    }

    /// <summary>
    /// CloseWindow sets DialogResult to true, which closes the dialog. ShowMsg shows the text, or
    /// an empty string for null. Other actions do nothing, and the result is always true.
    /// </summary>
    private async Task<bool> UpdateViewHandler(EViewAction action, object? obj)
    {
        switch (action)
        {
            case EViewAction.CloseWindow:
                DialogResult = true;
                break;

            case EViewAction.ShowMsg:
                UI.Show(obj?.ToString() ?? string.Empty);
                break;
        }
        return await Task.FromResult(true);
    }
}
