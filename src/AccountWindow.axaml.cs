/*
 * Gathers a nick and password, then runs one server flow chosen by the mode passed to the
 * constructor. In Add mode it tries to log in. If the server answers account_not_found, it asks
 * the user and registers the account instead. In change mode it needs a current password that
 * differs from the new one, then calls ChangePasswordAsync. Result is set only after the server
 * call succeeds, and then the window closes. Failures appear in LblError and are logged. SetBusy
 * locks the inputs around each await.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Input;
using IxteBex.Core;

namespace IxteBex
{
    /// <summary>
    /// Добавление аккаунта или смена пароля: вход на сервере, создание аккаунта,
    /// смена пароля. Результат — в <see cref="Result"/>.
    /// </summary>
    public partial class AccountWindow : Window
    {
        /// <summary>
        /// Fixed in the constructor; decides where the nick comes from and which server call the
        /// submit handler makes.
        /// </summary>
        private readonly AccountMode _mode;
        private readonly string _username;

        public AccountResult? Result { get; private set; }

        /// <summary>
        /// Opens in Add mode with an empty nick and an empty current password.
        /// </summary>
        public AccountWindow() : this(AccountMode.Add, "", "") { }

        public AccountWindow(AccountMode mode, string username, string currentPassword)
        {
            InitializeComponent();
            WindowChrome.EnableResize(this);
            _mode = mode;
            _username = username;

            TxtNick.Text = username;

            if (mode == AccountMode.Add)
            {
                LblTitle.Text = "Добавить аккаунт";
                LblSubtitle.Text = "Ник и пароль от аккаунта IxteBex. Если такого аккаунта нет, лаунчер предложит его создать.";
                LblPassword.Text = "Пароль";
                BtnSubmit.Content = "Добавить";
                LblHint.Text = "3–16 символов: латиница, цифры, подчёркивание. Пароль — не короче 6 символов.";
            }
            else
            {
                LblTitle.Text = "Сменить пароль";
                LblSubtitle.Text = "Пароль меняется на сервере, старые сессии завершаются.";
                // In change mode the nick cannot be edited, and the submit handler uses _username
                // rather than this text box.
                TxtNick.IsReadOnly = true;
                CurrentRow.IsVisible = true;
                TxtCurrent.Text = currentPassword;
                LblPassword.Text = "Новый пароль";
                BtnSubmit.Content = "Сменить";
                LblHint.Text = "Новый пароль — не короче 6 символов.";
            }

            // Sets focus once the window is shown: the nick field in Add mode, the
            // current-password field otherwise.
            Opened += (_, _) =>
            {
                if (mode == AccountMode.Add) { TxtNick.Focus(); TxtNick.SelectAll(); }
                else { TxtCurrent.Focus(); TxtCurrent.SelectAll(); }
            };
        }

        private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                // Any exception from starting the drag is discarded.
                try { BeginMoveDrag(e); } catch { }
            }
        }

        private void BtnMinimize_Click(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void BtnClose_Click(object? sender, RoutedEventArgs e) => Close();
        private void BtnCancel_Click(object? sender, RoutedEventArgs e) => Close();

        private async void BtnSubmit_Click(object? sender, RoutedEventArgs e)
        {
            LblError.Text = "";
            // In Add mode, "  Ivan_99 " becomes "Ivan_99". In change mode the text box is ignored.
            string nick = _mode == AccountMode.Add ? (TxtNick.Text ?? "").Trim() : _username;
            string pass = TxtPassword.Text ?? "";

            if (_mode == AccountMode.Add && !IsValidNick(nick))
            {
                LblError.Text = "Ник: 3–16 символов, латиница/цифры/подчёркивание.";
                return;
            }
            // Applies in both modes, to the new password. A 5-character password is rejected
            // before any server call.
            if (pass.Length < 6)
            {
                LblError.Text = "Пароль должен быть не короче 6 символов.";
                return;
            }

            SetBusy(true);
            try
            {
                if (_mode == AccountMode.Add)
                {
                    try
                    {
                        await AuthService.LoginAsync(nick, pass);
                    }
                    catch (AuthApiException ex) when (ex.Code == "account_not_found")
                    {
                        // Only the account_not_found code reaches here; every other failure goes
                        // to the outer catch. The inputs are re-enabled while the dialog is open.
                        // Declining returns with Result still null, and the finally block still
                        // runs.
                        SetBusy(false);
                        bool create = await Dialogs.ConfirmAsync(this, "IxteBex",
                            $"Аккаунт «{nick}» на сервере не найден.\n\nСоздать его с этим паролем?");
                        if (!create) return;
                        SetBusy(true);
                        await AuthService.RegisterAsync(nick, pass);
                    }
                    // Reached only after a login or a registration has succeeded.
                    Result = new AccountResult(nick, pass);
                }
                else
                {
                    string current = TxtCurrent.Text ?? "";
                    // Returns inside the try still pass through finally, so the inputs are
                    // re-enabled.
                    if (current.Length == 0)
                    {
                        LblError.Text = "Введите текущий пароль.";
                        return;
                    }
                    // Ordinal comparison, so "Secret1" and "secret1" count as different passwords.
                    if (string.Equals(current, pass, StringComparison.Ordinal))
                    {
                        LblError.Text = "Новый пароль совпадает с текущим.";
                        return;
                    }
                    await AuthService.ChangePasswordAsync(nick, current, pass);
                    Result = new AccountResult(nick, pass);
                }

                // Result is already set, so whoever opened the window can read it after it closes.
                Close();
            }
            catch (Exception ex)
            {
                // A failed call leaves Result null and the window open, so the user can retry.
                LblError.Text = ex.Message;
                LogService.Warn("[Accounts] " + ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private static bool IsValidNick(string nick)
        {
            // "ab" fails on length. "Ivan_99" passes. Cyrillic letters fail the ASCII check.
            if (nick.Length < 3 || nick.Length > 16) return false;
            foreach (char c in nick)
                if (!(char.IsAsciiLetterOrDigit(c) || c == '_')) return false;
            return true;
        }

        private void SetBusy(bool busy)
        {
            TxtNick.IsEnabled = !busy;
            TxtCurrent.IsEnabled = !busy;
            TxtPassword.IsEnabled = !busy;
            BtnSubmit.IsEnabled = !busy;
            // The busy label replaced the mode-specific text, so the text is restored here from
            // the mode.
            BtnSubmit.Content = busy ? "Подождите…" : (_mode == AccountMode.Add ? "Добавить" : "Сменить");
        }
    }
}
