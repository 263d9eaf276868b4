using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace IxteBex.Tests;

/// <summary>Drives windows the way a user does: clicks, taps, open dialogs.</summary>
static class Ui
{
    /// <summary>Lets posted work, async handlers and layout run.</summary>
    public static void Pump()
    {
        for (int i = 0; i < 3; i++) { AvaloniaHeadlessPlatform.ForceRenderTimerTick(); Dispatcher.UIThread.RunJobs(); }
    }

    public static void Until(Func<bool> done, int seconds = 10)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(10))
        {
            if (DateTime.UtcNow > end) throw new TimeoutException();
            Pump();
        }
    }

    /// <summary>The button under root whose text is <paramref name="text"/>.</summary>
    public static Button Btn(ILogical root, string text) => root.GetLogicalDescendants().OfType<Button>().First(b =>
        b.Content as string == text || b.Content is Control c && c.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    public static void Click(Button b) { b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); Pump(); }

    /// <summary>A left mouse click in the middle of a control.</summary>
    public static void Tap(Window w, Control c, RawInputModifiers mods = RawInputModifiers.None)
    {
        Pump();
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w)!.Value;
        w.MouseDown(p, MouseButton.Left, mods);
        w.MouseUp(p, MouseButton.Left, mods);
        Pump();
    }

    /// <summary>Answers "Yes" in the message box the window has open.</summary>
    public static void Yes(Window owner)
    {
        var box = owner.OwnedWindows.Last();
        Tap(box, box.GetVisualDescendants().OfType<Button>().First(b => b.IsVisible && b.Content as string == "Yes"));
    }

    /// <summary>The dialog the window has open.</summary>
    public static T Dialog<T>(Window owner) where T : Window => owner.OwnedWindows.OfType<T>().Single();
}
