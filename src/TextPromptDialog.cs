/*
 * Shows a borderless text-entry window with its own title bar. The constructor fills the title,
 * label and initial text, and on opening focuses and selects the field. Result is set from the
 * field only when OK is pressed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace IxteBex;

/// <summary>Безрамочный диалог ввода текста в стиле лаунчера (вместо системного).</summary>
public partial class TextPromptDialog : Window
{
    /// <summary>
    /// Stays null after Cancel or the close button, and also if the window closes any other way. OK
    /// with empty input gives "".
    /// </summary>
    public string? Result { get; private set; }

    public TextPromptDialog() : this("IxteBex", "", "") { }

    public TextPromptDialog(string title, string label, string initial)
    {
        InitializeComponent(true);
        WindowChrome.EnableResize(this);
        Title = title;
        LblTitleBar.Text = title;
        LblTitle.Text = title;
        LblLabel.Text = label;
        TxtValue.Text = initial;
        // Selecting all on open means typing replaces the initial value straight away.
        Opened += (_, _) => { TxtValue.Focus(); TxtValue.SelectAll(); };
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts dragging the window by its title bar.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            try { BeginMoveDrag(e); } catch { /* ignored */ }
        }
    }

    private void BtnMinimize_Click(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void BtnClose_Click(object? sender, RoutedEventArgs e) { Result = null; Close(); }

    private void BtnCancel_Click(object? sender, RoutedEventArgs e) { Result = null; Close(); }
    /// <summary>
    /// Null text becomes "", and surrounding spaces are removed, so "  abc " gives "abc".
    /// </summary>
    private void BtnOk_Click(object? sender, RoutedEventArgs e) { Result = (TxtValue.Text ?? "").Trim(); Close(); }
}
