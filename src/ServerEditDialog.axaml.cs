/*
 * Shows a window for creating or editing a server entry. The constructor fills the name, address
 * and hidden flag from an existing entry, or leaves them blank for a new one. OK trims and checks
 * both text fields, then stores a new entry in Result and closes. Cancel and the close button
 * close without setting Result. The title bar handlers provide dragging and minimizing.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using IxteBex.Core;

namespace IxteBex;

public partial class ServerEditDialog : Window
{
    /// <summary>
    /// Stays null unless OK passes validation, so null means nothing was saved. On success it holds
    /// a new object rather than the passed-in entry changed in place.
    /// </summary>
    public ServerEntry? Result { get; private set; }

    public ServerEditDialog() : this(null) { }

    public ServerEditDialog(ServerEntry? existing)
    {
        InitializeComponent();
        WindowChrome.EnableResize(this);

        LblTitle.Text  = existing is null ? "Новый сервер" : "Изменить сервер";
        LblTitleBar.Text = LblTitle.Text;

        if (existing is not null)
        {
            TxtName.Text  = existing.Name;
            TxtIp.Text    = existing.Ip;
            ChkHidden.IsChecked = existing.Hidden;
        }
        else
        {
            ChkHidden.IsChecked = false;
        }

        // Focusing and selecting the name once the window opens lets the user type over it
        // straight away.
        Opened += (_, _) => { TxtName.Focus(); TxtName.SelectAll(); };
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            try { BeginMoveDrag(e); } catch { }
        }
    }
    private void BtnMinimize_Click(object? sender, RoutedEventArgs e)
        => WindowState = WindowState.Minimized;
    private void BtnClose_Click(object? sender, RoutedEventArgs e) => Close();

    private void BtnCancel_Click(object? sender, RoutedEventArgs e) => Close();

    private void BtnOk_Click(object? sender, RoutedEventArgs e)
    {
        var name = (TxtName.Text ?? "").Trim();
        var ip   = (TxtIp.Text   ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(ip))
        {
            // The warning is not awaited, and the early return keeps the dialog open so the fields
            // can be corrected.
            _ = Dialogs.WarnAsync(this, "IxteBex", "Заполните название и адрес.");
            return;
        }
        Result = new ServerEntry { Name = name, Ip = ip, Hidden = ChkHidden.IsChecked == true };
        Close();
    }
}
