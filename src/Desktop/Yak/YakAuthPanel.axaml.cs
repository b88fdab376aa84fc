/*
 * Runs an email account panel as a small step machine: password sign-in, or requesting a six-digit
 * code for registration or password reset, confirming it, then choosing a password. Show is the
 * one place that sets the current step and rearranges titles, visible fields and button labels,
 * and UpdateGo enables the main button from the step and the input. GoAsync sends the main action
 * to the handler for the current step. Those handlers call YakPay, then either move to another
 * step or show an error chosen from the HttpError detail or status code. The email, flow and
 * accepted code are kept in fields between steps, and a one-second timer holds off code resends.
 */
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using ServiceLib.Common;
using ServiceLib.Yak;

namespace v2rayN.Desktop.Yak;

public partial class YakAuthPanel : UserControl
{
    /// <summary>
    /// Code and NewPassword serve both the register and reset flows, and _flow tells them apart.
    /// </summary>
    public enum Step
    {
        SignIn,
        Register,
        Reset,
        Code,
        NewPassword,
    }

    /// <summary>
    /// Raised with false after a password sign-in, and with the result of VerifyCodeAsync after a
    /// password is set.
    /// </summary>
    public event Action<bool>? SignedIn;

    private Step _step;
    /// <summary>
    /// Set only after the server accepts a code request, so a failed send keeps the previous flow
    /// for Resend and for btnOther.
    /// </summary>
    private string _flow = "register";
    /// <summary>
    /// Trimmed and lower-cased when leaving an email step; later steps hide the email box and use
    /// this value.
    /// </summary>
    private string _email = "";
    /// <summary>
    /// Kept because Show clears the code box on the password step, yet VerifyCodeAsync needs the
    /// code again.
    /// </summary>
    private string _code = "";
    /// <summary>
    /// Left as it was when the countdown stops, so SavePasswordAsync can resume from the same
    /// second.
    /// </summary>
    private int _cooldownLeft;
    private readonly DispatcherTimer _cooldown = new() { Interval = TimeSpan.FromSeconds(1) };

    private static readonly Regex EmailRe = new(@"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$");

    public YakAuthPanel()
    {
        InitializeComponent();

        // Each edit re-checks the main button and hides an old error once the box has text.
        txtEmail.TextChanged += (_, _) => { UpdateGo(); if (!string.IsNullOrEmpty(txtEmail.Text)) HideError(); };
        txtPassword.TextChanged += (_, _) => { UpdateGo(); if (!string.IsNullOrEmpty(txtPassword.Text)) HideError(); };
        txtPassword2.TextChanged += (_, _) => { UpdateGo(); if (!string.IsNullOrEmpty(txtPassword2.Text)) HideError(); };

        foreach (var box in new[] { txtEmail, txtPassword, txtPassword2 })
        {
            // Enter submits only while the main button is enabled, so it follows the same checks
            // as a click.
            box.KeyDown += async (_, e) =>
            {
                if (e.Key == Key.Enter && btnGo.IsEnabled)
                    await GoAsync();
            };
        }

        chkShowPw.IsCheckedChanged += (_, _) =>
        {
            var show = chkShowPw.IsChecked == true;
            // '\0' shows the text in plain form.
            txtPassword.PasswordChar = txtPassword2.PasswordChar = show ? '\0' : '•';
        };

        txtCode.TextChanged += async (_, _) =>
        {
            // Keeps only the first six digits; rewriting Text raises this handler again, and that
            // second pass does the rest. Pasting "12 34-567" becomes "123456", and the second pass
            // then submits on its own.
            var digits = new string((txtCode.Text ?? "").Where(char.IsDigit).Take(6).ToArray());
            if (digits != (txtCode.Text ?? ""))
            {
                txtCode.Text = digits;
                txtCode.CaretIndex = digits.Length;
                return;
            }
            UpdateGo();
            if (digits.Length > 0)
                HideError();
            // Auto-submits only on the Code step.
            if (digits.Length == 6 && _step == Step.Code)
                await GoAsync();
        };

        btnGo.Click += async (_, _) => await GoAsync();
        btnForgot.Click += (_, _) => Show(Step.Reset);
        // From Reset this leads to Register, as only Register maps back to SignIn.
        btnSwitch.Click += (_, _) => Show(_step == Step.Register ? Step.SignIn : Step.Register);
        // Resends for the flow that last got a code.
        btnResend.Click += async (_, _) => await SendCodeAsync(_flow);
        // Returns to the email step of the current flow so another address can be entered.
        btnOther.Click += (_, _) => Show(_flow == "register" ? Step.Register : Step.Reset);

        _cooldown.Tick += (_, _) => TickCooldown();

        Show(Step.SignIn);
    }

    public void Reset()
    {
        // Show clears password and code boxes but leaves the email text in place.
        _cooldown.Stop();
        Show(Step.SignIn);
    }

    public void Start(Step step) => Show(step);

    private void StartCooldown(int seconds)
    {
        _cooldownLeft = seconds;
        // Ticks at once so the count shows without a one-second delay. StartCooldown(30) shows 30
        // now and stores 29; the button unlocks on the tick that finds 0, about thirty seconds
        // later. A value of 0 unlocks it right away.
        TickCooldown();
        _cooldown.Start();
    }

    private void TickCooldown()
    {
        if (_cooldownLeft <= 0)
        {
            _cooldown.Stop();
            btnResend.IsEnabled = true;
            btnResend.Content = "Отправить код ещё раз";
            return;
        }
        btnResend.IsEnabled = false;
        btnResend.Content = $"Отправить код ещё раз · {_cooldownLeft}";
        _cooldownLeft--;
    }

    private void Show(Step step, string? note = null)
    {
        _step = step;
        // Picks the register or reset wording for the shared Code and NewPassword steps.
        var isReg = step == Step.Register || ((step == Step.Code || step == Step.NewPassword) && _flow == "register");

        txtTitle.Text = step switch
        {
            Step.SignIn => "Вход",
            Step.Register => "Регистрация",
            Step.Reset => "Восстановление пароля",
            Step.Code => isReg ? "Регистрация" : "Восстановление пароля",
            _ => isReg ? "Придумайте пароль" : "Новый пароль",
        };
        txtLead.Text = step switch
        {
            Step.SignIn => "Введите почту и пароль.",
            Step.Register => "Укажите почту — пришлём код. После регистрации включится пробный период.",
            Step.Reset => "Введите почту аккаунта — пришлём код, чтобы задать новый пароль.",
            Step.Code => $"Мы отправили 6-значный код на {_email}. Он действует 10 минут.",
            _ => "Не короче 8 символов. С ним вы будете входить на сайте и в приложениях на всех устройствах.",
        };
        txtNote.Text = note ?? "";
        // The note line is visible only when a note is passed.
        txtNote.IsVisible = note != null;

        btnGo.Content = step switch
        {
            Step.SignIn => "Войти",
            Step.Register => "Зарегистрироваться",
            Step.Reset => "Получить код",
            Step.Code => "Подтвердить",
            _ => "Сохранить и войти",
        };

        txtEmail.IsVisible = step is Step.SignIn or Step.Register or Step.Reset;
        txtPassword.IsVisible = step is Step.SignIn or Step.NewPassword;
        txtPassword2.IsVisible = step == Step.NewPassword;
        chkShowPw.IsVisible = step is Step.SignIn or Step.NewPassword;
        txtCode.IsVisible = step == Step.Code;

        btnForgot.IsVisible = step == Step.SignIn;
        btnResend.IsVisible = step == Step.Code;
        btnOther.IsVisible = step == Step.Code;
        var switchable = step is Step.SignIn or Step.Register or Step.Reset;
        txtSwitch.IsVisible = btnSwitch.IsVisible = switchable;
        txtSwitch.Text = step == Step.Register ? "Уже есть аккаунт?" : "Нет аккаунта?";
        btnSwitch.Content = step == Step.Register ? "Войти" : "Зарегистрироваться";
        txtPassword.PlaceholderText = step == Step.NewPassword ? "Новый пароль" : "Пароль";

        // Clearing the code box raises its handler with empty text, which does not submit.
        txtPassword.Text = txtPassword2.Text = "";
        txtCode.Text = "";
        HideError();
        UpdateGo();

        // Focus is set later through the dispatcher, not during these visibility changes. On
        // SignIn with an email already typed, focus goes to the password box.
        Dispatcher.UIThread.Post(() =>
        {
            var focus = step switch
            {
                Step.Code => (Control)txtCode,
                Step.NewPassword => txtPassword,
                Step.SignIn when !string.IsNullOrWhiteSpace(txtEmail.Text) => txtPassword,
                _ => txtEmail,
            };
            focus.Focus();
        });
    }

    private string Password => txtPassword.Text ?? "";
    private string RepeatedPassword => txtPassword2.Text ?? "";

    private void UpdateGo()
    {
        // Only checks that fields are filled; password length and matching are checked in
        // SavePasswordAsync.
        var emailOk = EmailRe.IsMatch((txtEmail.Text ?? "").Trim());
        btnGo.IsEnabled = _step switch
        {
            Step.SignIn => emailOk && Password.Length > 0,
            Step.Register or Step.Reset => emailOk,
            Step.Code => (txtCode.Text ?? "").Length == 6,
            _ => Password.Length > 0 && RepeatedPassword.Length > 0,
        };
    }

    private async Task GoAsync()
    {
        switch (_step)
        {
            case Step.SignIn:
                await SignInAsync();
                break;
            case Step.Register:
                _email = (txtEmail.Text ?? "").Trim().ToLowerInvariant();
                await SendCodeAsync("register");
                break;
            case Step.Reset:
                _email = (txtEmail.Text ?? "").Trim().ToLowerInvariant();
                await SendCodeAsync("reset");
                break;
            case Step.Code:
                await CheckCodeAsync();
                break;
            default:
                await SavePasswordAsync();
                break;
        }
    }

    private async Task SignInAsync()
    {
        _email = (txtEmail.Text ?? "").Trim().ToLowerInvariant();
        // Blocks repeat submits during the request; the finally block restores the button through
        // UpdateGo.
        btnGo.IsEnabled = false;
        try
        {
            await YakPay.PasswordLoginAsync(_email, Password);
            SignedIn?.Invoke(false);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Yak sign-in password", ex);
            var err = ex as YakPay.HttpError;

            // The account has no password, so the panel switches to the reset flow and sends a
            // code with an explaining note.
            if (err?.Detail == "no_password")
            {
                await SendCodeAsync("reset", "У аккаунта ещё нет пароля. Мы отправили код на почту — задайте пароль.");
                return;
            }

            txtPassword.Text = "";
            txtPassword.Focus();
            // 401 means wrong credentials and 429 too many tries; any other failure, non-HTTP ones
            // included, is shown as a connection problem.
            Error(err?.Code == 401 ? "Неверная почта или пароль."
                : err?.Code == 429 ? "Слишком много попыток. Попробуйте позже."
                : "Не удалось связаться с сервером. Проверьте интернет и попробуйте ещё раз.");
        }
        finally
        {
            UpdateGo();
        }
    }

    private async Task SendCodeAsync(string flow, string? note = null)
    {
        btnGo.IsEnabled = false;
        btnResend.IsEnabled = false;
        try
        {
            // Uses the stored _email, so Resend works while the email box is hidden.
            await YakPay.SendCodeAsync(_email, false, flow);
            _flow = flow;
            Show(Step.Code, note);
            StartCooldown(30);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Yak sign-in send", ex);
            var err = ex as YakPay.HttpError;

            // These details send the user to the matching step; Error comes after Show because
            // Show hides errors.
            if (err?.Detail == "no_account")
            {
                Show(Step.Register);
                Error("Аккаунта с этой почтой нет — зарегистрируйтесь.");
            }
            else if (err?.Detail == "account_exists")
            {
                Show(Step.SignIn);
                Error("С этой почтой уже есть аккаунт — войдите.");
            }
            else
            {
                // A 429 on the Code step restarts the countdown so Resend stays locked.
                if (err?.Code == 429 && _step == Step.Code)
                    StartCooldown(30);
                Error(err?.Code == 400 ? "Проверьте адрес."
                    : err?.Code == 429 ? "Письмо уже отправлено — новое можно запросить через полминуты. Если писем было слишком много, подождите немного."
                    : "Не получилось отправить письмо. Попробуйте позже.");
            }
            // Needed on failure only, since on success Show already calls UpdateGo.
            UpdateGo();
        }
        finally
        {
            // Resend unlocks here only when no countdown is running; otherwise the timer unlocks
            // it.
            if (!_cooldown.IsEnabled)
                btnResend.IsEnabled = true;
        }
    }

    private async Task CheckCodeAsync()
    {
        btnGo.IsEnabled = false;
        // Locked during the check so an edit cannot start a second submission.
        txtCode.IsEnabled = false;
        try
        {
            await YakPay.CheckCodeAsync(_email, txtCode.Text ?? "", _flow);
            _code = txtCode.Text ?? "";
            // The countdown stops once the code is accepted, as the resend button is hidden on the
            // password step; SavePasswordAsync lets it go on if the code is refused there.
            _cooldown.Stop();
            Show(Step.NewPassword);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Yak sign-in code", ex);
            // Clearing the code makes the user type it again; the empty text does not auto-submit.
            txtCode.Text = "";
            Error(CodeError(ex as YakPay.HttpError));
        }
        finally
        {
            txtCode.IsEnabled = true;
            // Focus returns to the code box only if the step did not change.
            if (_step == Step.Code)
                txtCode.Focus();
        }
    }

    private async Task SavePasswordAsync()
    {
        var password = Password;
        // Local checks run first so a short or mismatched password never reaches the server.
        if (password.Length < 8)
        {
            Error("Пароль должен быть не короче 8 символов.");
            return;
        }
        if (password != RepeatedPassword)
        {
            txtPassword2.Text = "";
            txtPassword2.Focus();
            Error("Пароли не совпадают.");
            return;
        }

        btnGo.IsEnabled = false;
        try
        {
            // Sends the stored code and flow together with the new password.
            var registered = await YakPay.VerifyCodeAsync(_email, _code, _flow, password);
            SignedIn?.Invoke(registered);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Yak sign-in password set", ex);
            var err = ex as YakPay.HttpError;

            // A password rule refusal keeps the user on this step with both boxes cleared.
            var tip = PasswordError(err);
            if (tip != null)
            {
                txtPassword.Text = txtPassword2.Text = "";
                txtPassword.Focus();
                Error(tip);
                return;
            }
            // A rejected or expired code at this point sends the user back to code entry; Show
            // clears the box so a new code can be typed, and the resend countdown that stopped
            // when the code was accepted goes on from where it was.
            if (err?.Detail == "wrong_code" || err?.Code == 410)
            {
                Show(Step.Code);
                StartCooldown(_cooldownLeft);
                Error(CodeError(err));
                return;
            }
            Error("Не удалось связаться с сервером. Проверьте интернет и попробуйте ещё раз.");
        }
        finally
        {
            UpdateGo();
        }
    }

    /// <summary>
    /// Maps a wrong code and status 410 to their own messages; anything else counts as a connection
    /// failure.
    /// </summary>
    private static string CodeError(YakPay.HttpError? err)
        => err?.Detail == "wrong_code" ? "Неверный код. Проверьте письмо и попробуйте ещё раз."
            : err?.Code == 410 ? "Код устарел или введён неверно слишком много раз. Отправьте новый."
            : "Не удалось связаться с сервером. Проверьте интернет и попробуйте ещё раз.";

    /// <summary>
    /// Returns null for any detail that is not a password rule, so the caller can handle it another
    /// way.
    /// </summary>
    public static string? PasswordError(YakPay.HttpError? err)
        => err?.Detail switch
        {
            "password_short" => "Пароль должен быть не короче 8 символов.",
            "password_long" => "Слишком длинный пароль.",
            "password_email" => "Пароль не должен совпадать с почтой.",
            "password_same" => "Новый пароль совпадает с текущим — придумайте другой.",
            "password_weak" => "Этот пароль слишком простой — его легко подобрать. Добавьте буквы, цифры или придумайте фразу.",
            _ => null,
        };

    /// <summary>
    /// Stays visible until HideError runs, which happens on typing or on any call to Show.
    /// </summary>
    private void Error(string text)
    {
        txtError.Text = text;
        txtError.IsVisible = true;
    }

    private void HideError() => txtError.IsVisible = false;
}
