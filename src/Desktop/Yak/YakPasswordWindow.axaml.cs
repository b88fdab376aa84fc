/*
 * A modal dialog that takes a new password twice, plus the current one when hasPassword is true,
 * and sends it through YakPay.ChangePasswordAsync. Each text edit re-checks which boxes are filled
 * to enable saving, and SaveAsync checks length and match before calling the server. Saved tells
 * the caller whether a change succeeded or the email reset reported Done.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace v2rayN.Desktop.Yak;

/// Смена или задание пароля аккаунта; из него же можно перейти к сбросу пароля по письму.
/// Пароль сохраняется на сервере.
public partial class YakPasswordWindow : Window
{
    // true — пароль уже задан (смена); false — пароль задаётся впервые
    private readonly bool _hasPassword;

    public bool Saved { get; private set; }

    /// <summary>
    /// Defaults to change mode, so the current-password box and the forgot button are shown.
    /// </summary>
    public YakPasswordWindow() : this(true)
    {
    }

    public YakPasswordWindow(bool hasPassword)
    {
        InitializeComponent();
        _hasPassword = hasPassword;
        txtTitle.Text = hasPassword ? "Сменить пароль" : "Задать пароль";
        txtOld.IsVisible = btnForgot.IsVisible = hasPassword;

        foreach (var box in new[] { txtOld, txtNew, txtNew2 })
        {
            box.TextChanged += (_, _) =>
            {
                UpdateSaveButton();
                if (!string.IsNullOrEmpty(box.Text))
                {
                    txtError.IsVisible = false;
                }
            };
        }
        chkShow.IsCheckedChanged += (_, _) =>
        {
            // '\0' turns masking off so all three boxes show plain text; '•' masks them again.
            var ch = chkShow.IsChecked == true ? '\0' : '•';
            txtNew.PasswordChar = txtNew2.PasswordChar = txtOld.PasswordChar = ch;
        };
        btnSave.Click += async (_, _) => await SaveAsync();
        btnCancel.Click += (_, _) => Close();
        btnForgot.Click += async (_, _) =>
        {
            // Не помним текущего пароля — сброс по письму.
            var win = new YakEmailWindow(YakEmailWindow.Mode.Reset);
            Hide();
            // The reset dialog opens only under a Window owner; Saved copies win.Done and this
            // window closes either way.
            if (Owner is Window owner)
            {
                await win.ShowDialog(owner);
            }
            Saved = win.Done;
            Close();
        };
        Opened += (_, _) => (hasPassword ? txtOld : txtNew).Focus();
    }

    private static string TextOf(TextBox b)
    {
        return b.Text ?? "";
    }

    private void UpdateSaveButton()
    {
        btnSave.IsEnabled = TextOf(txtNew).Length > 0 && TextOf(txtNew2).Length > 0
                            && (!_hasPassword || TextOf(txtOld).Length > 0);
    }

    private async Task SaveAsync()
    {
        // A 7-character password such as "1234567" stops here, before the match check.
        if (TextOf(txtNew).Length < 8)
        {
            Error("Пароль должен быть не короче 8 символов.");
            return;
        }
        if (TextOf(txtNew) != TextOf(txtNew2))
        {
            // Clearing the confirmation box also fires TextChanged, which disables saving until it
            // is retyped.
            txtNew2.Text = "";
            txtNew2.Focus();
            Error("Пароли не совпадают.");
            return;
        }

        // Disabled for the request so it can't be sent twice; after a failure, UpdateSaveButton
        // re-enables it from the current field contents.
        btnSave.IsEnabled = false;
        try
        {
            // No old password is sent when one is being set for the first time.
            await ServiceLib.Yak.YakPay.ChangePasswordAsync(_hasPassword ? TextOf(txtOld) : null, TextOf(txtNew));
            Saved = true;
            Close();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Yak password change", ex);
            var http = ex as ServiceLib.Yak.YakPay.HttpError;
            // A "wrong_password" detail gets its own message; otherwise PasswordError maps the
            // HTTP error, which is null for non-HTTP failures, and the connection message is the
            // fallback.
            Error(http?.Detail == "wrong_password"
                ? "Текущий пароль неверный."
                : YakAuthPanel.PasswordError(http) ?? "Не удалось связаться с сервером. Проверьте интернет и попробуйте ещё раз.");
            UpdateSaveButton();
        }
    }

    private void Error(string text)
    {
        txtError.Text = text;
        txtError.IsVisible = true;
    }
}
