/*
 * Shows copy progress in a resizable window; a background copy task calls Report, which posts each
 * update to the UI thread so the bar and label are only touched there.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace IxteBex;

/// <summary>Окно-прогресс при копировании.</summary>
public partial class CopyProgressWindow : Window
{
    public CopyProgressWindow() : this("") { }

    public CopyProgressWindow(string what)
    {
        InitializeComponent();
        WindowChrome.EnableResize(this);
        LblInfo.Text = "Копирование «" + what + "»…";
    }

    /// <summary>Вызывается из фоновой задачи; обновляет прогресс-бар потокобезопасно.</summary>
    public void Report(int done, int total)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // A total of zero or less, e.g. Report(3, 0), only switches the bar to indeterminate
            // and leaves the label unchanged.
            if (total <= 0) { Prog.IsIndeterminate = true; return; }
            Prog.IsIndeterminate = false;
            Prog.Maximum = total;
            Prog.Value = done;
            LblInfo.Text = $"Копирование… {done}/{total}";
        });
    }
}
