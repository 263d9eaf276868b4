/*
 * Prompt that shows the current and available versions. Each button stores an UpdateChoice in
 * Result and closes the window, so callers read Result after it closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace IxteBex;

/// <summary>Выбор пользователя в окне обновления.</summary>
public enum UpdateChoice { Install, Browser, Cancel }

public partial class UpdatePromptWindow : Window
{
    /// <summary>
    /// Delegates with empty version strings and the page button hidden.
    /// </summary>
    public UpdatePromptWindow() : this("", "", false) { }

    /// <summary>
    /// Starts as Cancel, so closing the window without pressing a button reads as declining.
    /// </summary>
    public UpdateChoice Result { get; private set; } = UpdateChoice.Cancel;

    public UpdatePromptWindow(string current, string available, bool hasPage)
    {
        InitializeComponent(true);
        WindowChrome.EnableResize(this);
        RunCurrent.Text = current;
        RunAvailable.Text = available;
        BtnPage.IsVisible = hasPage;
    }

    private void BtnInstall_Click(object sender, RoutedEventArgs e) { Result = UpdateChoice.Install; Close(); }
    private void BtnPage_Click(object sender, RoutedEventArgs e) { Result = UpdateChoice.Browser; Close(); }
    private void BtnLater_Click(object sender, RoutedEventArgs e) { Result = UpdateChoice.Cancel; Close(); }

    private void TitleBar_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts the window drag; other buttons are ignored.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }
}
