/*
 * Runs the e-mail dialog in one of two ways. For register, sign-in and reset, it shows the
 * embedded sign-in panel and closes when that panel reports success. For linking, it walks the
 * user through typing an address, sending a code to it, and verifying the six digits. In the link
 * flow, _email and _codeStep are shared between GoAsync and SendAsync, and each outcome toggles
 * btnGo and the visible controls. Done and Registered stay readable after Close, so a caller can
 * tell success from cancel.
 */
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Input;
using ServiceLib.Yak;

namespace v2rayN.Desktop.Yak;

/// <summary>
/// E-mail dialog: either hosts the sign-in panel, or binds an e-mail
/// to the account over a six-digit code.
/// </summary>
public partial class YakEmailWindow : Window
{
    private static readonly Regex EmailRe = new(@"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$");

    public enum Mode
    {
        /// <summary>Register through the sign-in panel.</summary>
        Register,
        /// <summary>Sign in through the sign-in panel.</summary>
        SignIn,
        /// <summary>Attach the address to the account over an e-mail code.</summary>
        Link,
        /// <summary>Reset the account through the sign-in panel.</summary>
        Reset
    }

    /// <summary>
    /// Captured once when the address step is submitted; resend and verify both reuse it, and the
    /// address box is hidden afterwards.
    /// </summary>
    private string _email = "";

    /// <summary>True once the code was sent and we are waiting for the digits.</summary>
    private bool _codeStep;

    /// <summary>
    /// Set only on a successful verify or sign-in, just before Close, so it stays false when the
    /// window is cancelled.
    /// </summary>
    public bool Done { get; private set; }

    /// <summary>True when the sign-in panel reported a newly registered account.</summary>
    public bool Registered { get; private set; }

    public YakEmailWindow() : this(Mode.SignIn)
    {
    }

    public YakEmailWindow(Mode mode)
    {
        InitializeComponent();

        btnCancel.Click += (_, _) => Close();
        btnAuthCancel.Click += (_, _) => Close();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
        };

        // Any mode other than Link starts the sign-in panel, and the switch below sends every
        // value besides SignIn and Register to Reset. The return leaves the link handlers unwired.
        if (mode != Mode.Link)
        {
            panelLink.IsVisible = false;
            panelAuth.IsVisible = true;
            authPanel.Start(mode switch
            {
                Mode.SignIn => YakAuthPanel.Step.SignIn,
                Mode.Register => YakAuthPanel.Step.Register,
                _ => YakAuthPanel.Step.Reset
            });
            authPanel.SignedIn += registered =>
            {
                Done = true;
                Registered = registered;
                Close();
            };
            return;
        }

        txtEmail.TextChanged += (_, _) =>
        {
            btnGo.IsEnabled = EmailRe.IsMatch((txtEmail.Text ?? "").Trim());
            txtError.IsVisible = false;
        };

        // Only digits, at most six, and the button waits for all six.
        txtCode.TextChanged += (_, _) =>
        {
            string text = txtCode.Text ?? "";
            // Example: pasting "12a3456789" becomes "123456". Writing Text back raises TextChanged
            // again, but then cleaned equals text, so the loop stops.
            string cleaned = new(text.Where(char.IsDigit).Take(6).ToArray());
            if (cleaned != text)
            {
                txtCode.Text = cleaned;
                txtCode.CaretIndex = cleaned.Length;
            }

            btnGo.IsEnabled = cleaned.Length == 6;
            if (cleaned.Length > 0) txtError.IsVisible = false;
        };

        btnGo.Click += async (_, _) => await GoAsync();
        btnResend.Click += async (_, _) => await SendAsync();

        Opened += (_, _) => txtEmail.Focus();
    }

    private async Task GoAsync()
    {
        // The same button does two jobs: it sends the code on the first click and verifies it once
        // _codeStep is set.
        if (!_codeStep)
        {
            _email = txtEmail.Text?.Trim() ?? "";
            await SendAsync();
            return;
        }

        // Both controls are locked for the request. On failure, clearing txtCode raises
        // TextChanged, which leaves btnGo disabled until six digits are typed again.
        btnGo.IsEnabled = false;
        txtCode.IsEnabled = false;

        try
        {
            await YakPay.VerifyLinkAsync(_email, txtCode.Text ?? "");
            Done = true;
            Close();
        }
        catch (Exception ex)
        {
            ServiceLib.Common.Logging.SaveLog("Yak e-mail code", ex);
            YakPay.HttpError? http = ex as YakPay.HttpError;

            txtCode.Text = "";
            txtCode.IsEnabled = true;
            txtCode.Focus();

            // The "wrong_code" detail is checked before any status code. Any exception that is not
            // an HttpError falls through to the connection message.
            Error(http?.Detail == "wrong_code"
                ? "Неверный код. Проверьте письмо и попробуйте ещё раз."
                : http?.Code == 410
                    ? "Код устарел или введён неверно слишком много раз. Отправьте новый."
                    : http?.Code == 409
                        ? "Эта почта уже привязана к другому аккаунту."
                        : "Не удалось связаться с сервером. Проверьте интернет и попробуйте ещё раз.");
        }
    }

    private async Task SendAsync()
    {
        btnGo.IsEnabled = false;
        btnResend.IsEnabled = false;

        try
        {
            await YakPay.SendCodeAsync(_email, true, null);

            // The window switches to the code step only after a send succeeds, so a failed first
            // send leaves the address step in place.
            _codeStep = true;
            txtLead.Text = "Мы отправили 6-значный код на " + _email + ". Он действует 10 минут.";
            txtEmail.IsVisible = false;
            txtCode.IsVisible = true;
            btnResend.IsVisible = true;
            btnGo.Content = "Подтвердить";
            txtCode.Focus();
        }
        catch (Exception ex)
        {
            ServiceLib.Common.Logging.SaveLog("Yak e-mail send", ex);
            YakPay.HttpError? http = ex as YakPay.HttpError;

            Error(http?.Code == 400 ? "Проверьте адрес." :
                http?.Code == 409 ? "Эта почта уже привязана к другому аккаунту." :
                http?.Code == 429 ? "Письмо уже отправлено — новое можно запросить через полминуты. Если писем было слишком много, подождите немного." :
                "Не получилось отправить письмо. Попробуйте позже.");

            // btnGo was disabled at entry, so here it is re-enabled according to the current
            // step's own rule.
            btnGo.IsEnabled = !_codeStep
                ? EmailRe.IsMatch(txtEmail.Text?.Trim() ?? "")
                : (txtCode.Text ?? "").Length == 6;
        }
        finally
        {
            // Runs in both outcomes; the button is only visible once a first send has succeeded.
            btnResend.IsEnabled = true;
        }
    }

    /// <summary>
    /// The message stays visible until typing in either box hides it again.
    /// </summary>
    private void Error(string text)
    {
        txtError.Text = text;
        txtError.IsVisible = true;
    }
}
