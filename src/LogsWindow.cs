using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace IxteBex;

public partial class LogsWindow : Window
{
    private readonly DispatcherTimer _timer;
    // Длина лога в памяти на момент «Очистить вид»: показываем только то, что записано после.
    private int _clearedLength;

    public LogsWindow()
    {
        InitializeComponent();
        WindowChrome.EnableResize(this);
        LblPath.Text = Core.Constants.LogFile;
        RefreshLog();
        _timer        = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _timer.Tick  += (_, _) => RefreshLog();
        _timer.Start();
        Closed       += (_, _) => _timer.Stop();

        // реагируем сразу на запись в лог, а 0,7 с оставляем как подстраховку на случай, если событие всё-таки потерялось
        Core.LogService.BufferChanged += OnBufferChanged;
        // The event is static, so unsubscribe on close, or it keeps this window alive and posting.
        Closed                        += (_, _) => Core.LogService.BufferChanged -= OnBufferChanged;
    }

    // Лог пишется из фоновых потоков, а перерисовывать текстбокс можно только из UI, так что таскаем обратно через Post.
    private void OnBufferChanged()
    {
        try { Dispatcher.UIThread.Post(RefreshLog); }
        catch { }
    }

    // Кастомный тайтлбар: пока держим по левой кнопке, отдаём управление окном ОС (перетаскивание).
    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            try { BeginMoveDrag(e); }
            catch { }
        }
    }

    private void BtnMinimize_Click(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void CmbLevel_SelectionChanged(object? sender, SelectionChangedEventArgs e) => RefreshLog();

    // Берём снимок из памяти и при необходимости режем по уровню, потом кладём целиком в TextBox.
    private void RefreshLog()
    {
        // SelectionChanged can fire while the XAML is still loading, before the named controls are
        // assigned, so skip until both exist.
        if (TxtLog == null || CmbLevel == null) return;

        var content    = Core.LogService.Snapshot()[_clearedLength..];
        int levelIndex = CmbLevel.SelectedIndex;
        if (levelIndex > 0)
        {
            var lines = content.Split('\n');
            var query = levelIndex == 1
                ? lines.Where(l => l.Contains("[WARN ")  || l.Contains("[ERROR]"))
                : lines.Where(l => l.Contains("[ERROR]"));
            content = string.Join("\n", query);
        }

        // перезаливаем текст только когда изменился, иначе скролл и выделение так и прыгают каждую секунду
        if (TxtLog.Text != content)
        {
            TxtLog.Text = content;
            // Posted so the caret moves after the new text is laid out; putting it at the end
            // scrolls to the newest entry.
            Dispatcher.UIThread.Post(
                () => TxtLog.CaretIndex = TxtLog.Text?.Length ?? 0);
        }
    }

    private void BtnOpenFolder_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The folder may not exist before the first write.
            Directory.CreateDirectory(Core.Constants.LogDir);
            // In .NET 8 a folder opens only through the shell.
            Process.Start(new ProcessStartInfo { FileName = Core.Constants.LogDir, UseShellExecute = true });
        }
        catch { }
    }

    // Чистит только вид в окне, сам лог-файл на диске не трогаем.
    private void BtnClear_Click(object? sender, RoutedEventArgs e)
    {
        _clearedLength = Core.LogService.Snapshot().Length;
        RefreshLog();
    }

    private void BtnClose_Click(object? sender, RoutedEventArgs e) => Close();
}
