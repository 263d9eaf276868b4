/*
 * Shows install progress: Report sets the stage text and overall bar, and the
 * DownloadProgress.Changed event drives a second per-file byte bar. Both post their updates
 * through Dispatcher.UIThread, so callers may report from worker threads. The Cancel button and
 * the close box only signal the Cancellation token. The window actually closes only after Finish
 * sets _allowClose.
 */
using System;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using IxteBex.Core;

namespace IxteBex;

public partial class InstallProgressWindow : Window
{
    /// <summary>
    /// Set only by Finish; while it is false, OnClosing refuses every close request.
    /// </summary>
    private bool _allowClose;

    public CancellationTokenSource Cancellation { get; } = new();

    // Конструктор по умолчанию нужен Avalonia для предпросмотра (Designer).
    public InstallProgressWindow() : this("", "") { }

    public InstallProgressWindow(string title, string build)
    {
        InitializeComponent();
        WindowChrome.EnableResize(this);
        LblTitle.Text = string.IsNullOrWhiteSpace(title) ? "Установка" : title;
        LblBuild.Text = build;

        DownloadProgress.Changed += OnFileProgress;
        // Unsubscribing on Closed stops later Changed raises from posting updates to a closed
        // window.
        Closed += (_, _) => DownloadProgress.Changed -= OnFileProgress;
    }

    public void Report(int done, int total, string message)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (!string.IsNullOrWhiteSpace(message)) LblStage.Text = message;

            if (total <= 0)                 // неизвестно - неопределённый (бегающий) индикатор
            {
                Prog.IsIndeterminate = true;
                LblPercent.Text = "";
                return;
            }
            Prog.IsIndeterminate = false;
            Prog.Maximum = total;
            Prog.Value = Math.Clamp(done, 0, total);
            // For example, done 3 of total 4 shows "75%".
            LblPercent.Text = $"{100.0 * done / total:F0}%";
        });
    }

    private void OnFileProgress(string label, long done, long total)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // закончили — строку с байтами скрываем, чтобы не висела «зелёной»
            if (total > 0 && done >= total) { FileSection.IsVisible = false; return; }

            FileSection.IsVisible = true;
            LblFile.Text = total > 0 ? $"{label}: {Human(done)} из {Human(total)}" : label;
            if (total <= 0) { FileProg.IsIndeterminate = true; return; }
            FileProg.IsIndeterminate = false;
            FileProg.Maximum = total;
            FileProg.Value = Math.Clamp(done, 0, total);
        });
    }

    /// <summary>
    /// Binary thresholds apply: 1536 bytes shows as 2 КБ because kilobytes have no decimals, while
    /// megabytes and gigabytes keep one decimal place.
    /// </summary>
    private static string Human(long bytes) =>
        bytes >= 1024L * 1024 * 1024 ? $"{bytes / 1073741824.0:F1} ГБ" :
        bytes >= 1024L * 1024 ? $"{bytes / 1048576.0:F1} МБ" :
        bytes >= 1024 ? $"{bytes / 1024.0:F0} КБ" : $"{bytes} Б";

    private void BtnCancel_Click(object? sender, RoutedEventArgs e)
    {
        BtnCancel.IsEnabled = false;
        LblStage.Text = "Отмена…";
        // The window stays open here; it closes only when Finish is later called.
        try { Cancellation.Cancel(); } catch { }
    }

    public void Finish()                    // успех - закрываем вызывающего
    {
        _allowClose = true;
        Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!_allowClose)                   // «крестик» - то же, что и «Отмена»
        {
            // Refusing the close keeps the window up until Finish runs.
            e.Cancel = true;
            try { Cancellation.Cancel(); } catch { }
            return;
        }
        base.OnClosing(e);
    }

    private void TitleBar_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Only a left-button press starts a title-bar drag, and any exception from BeginMoveDrag
        // is ignored.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            try { BeginMoveDrag(e); } catch { }
    }
}
