/*
 * Shows download progress for an update. A background download can call Report from any thread,
 * and each call is posted to the UI thread to update the label, progress bar and percent text.
 * Both the Cancel button and closing the window cancel the shared Cancellation source, whose token
 * is what the download code can watch.
 */
using System.Threading;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace IxteBex;

/// <summary>Окно скачивания обновления с полоской прогресса.</summary>
public partial class UpdateWindow : Window
{
    public CancellationTokenSource Cancellation { get; } = new();

    public UpdateWindow() : this("") { }

    public UpdateWindow(string version)
    {
        InitializeComponent();
        // Must run after InitializeComponent, because EnableResize wraps the Content that has
        // already been loaded.
        WindowChrome.EnableResize(this);
        LblInfo.Text = "Скачивание IxteBex " + version + "…";
    }

    /// <summary>Вызывать из любого потока: обновляет полоску и %.</summary>
    public void Report(long done, long total, string message)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                LblInfo.Text = message;
            }

            // A total of zero or less means the size is unknown, so the bar switches to
            // indeterminate and the percent text is cleared.
            if (total <= 0)
            {
                Prog.IsIndeterminate = true;
                LblPercent.Text = "";
                return;
            }

            Prog.IsIndeterminate = false;
            Prog.Maximum = 100;
            // For example, 5 MiB done of 20 MiB total sets the value to 25, and the text starts
            // with "25%".
            Prog.Value = 100.0 * done / total;
            LblPercent.Text = $"{100.0 * done / total:F0}%  ·  {Human(done)} из {Human(total)}";
        });
    }

    /// <summary>
    /// Uses binary units, with whole bytes shown below 1 KiB. For example, 1600 bytes is 1.5625
    /// KiB, and F0 shows it as "2 КБ".
    /// </summary>
    static string Human(long bytes)
        => bytes >= 1024 * 1024 * 1024 ? $"{bytes / (1024.0 * 1024 * 1024):F1} ГБ"
         : bytes >= 1024 * 1024 ? $"{bytes / (1024.0 * 1024):F1} МБ"
         : bytes >= 1024 ? $"{bytes / 1024.0:F0} КБ"
         : $"{bytes} Б";

    private void BtnCancel_Click(object? sender, RoutedEventArgs e)
    {
        BtnCancel.IsEnabled = false;
        LblInfo.Text = "Отмена…";
        // Any exception from Cancel, for example on an already disposed source, is swallowed so
        // the click handler cannot fail.
        try { Cancellation.Cancel(); } catch { /* заглушить: side-effect */ }
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Closing also cancels, so the download is signalled however the window gets shut.
        try { Cancellation.Cancel(); } catch { /* заглушить: side-effect */ }
        base.OnClosing(e);
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }
}
