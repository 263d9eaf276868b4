/*
 * Wraps MsBox.Avalonia standard message boxes: the four public helpers differ only in buttons and
 * icon, and all go through ShowAsync, which centers the box on screen.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;

namespace IxteBex;

/// <summary>Модальные уведомления на MsBox.Avalonia.</summary>
public static class Dialogs
{
    public static async Task InfoAsync(Window owner, string title, string message) =>
        await ShowAsync(owner, title, message, ButtonEnum.Ok, Icon.Info);

    public static async Task WarnAsync(Window owner, string title, string message) =>
        await ShowAsync(owner, title, message, ButtonEnum.Ok, Icon.Warning);

    public static async Task ErrorAsync(Window owner, string title, string message) =>
        await ShowAsync(owner, title, message, ButtonEnum.Ok, Icon.Error);

    /// <summary>
    /// Only an explicit Yes gives true; No or any other result gives false.
    /// </summary>
    public static async Task<bool> ConfirmAsync(Window owner, string title, string message) =>
        await ShowAsync(owner, title, message, ButtonEnum.YesNo, Icon.Question) == ButtonResult.Yes;

    private static async Task<ButtonResult> ShowAsync(Window owner, string title, string message, ButtonEnum buttons, Icon icon)
    {
        var box = MessageBoxManager.GetMessageBoxStandard(title, message, buttons, icon,
                                                          windowStartupLocation: WindowStartupLocation.CenterScreen);
        // With a null or hidden owner, the box is shown as its own window instead of as a dialog
        // tied to the owner.
        if (owner != null && owner.IsVisible)
            return await box.ShowWindowDialogAsync(owner);
        return await box.ShowAsync();
    }
}
