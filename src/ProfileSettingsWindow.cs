/*
 * A dialog for per-profile JVM settings (custom on/off, Xms, Xmx, extra arguments) that can fall
 * back to the launcher's global settings. The constructor loads the global settings and any entry
 * saved under the key, fills the fields, and shows a RAM hint. The checkbox enables or disables
 * the custom panel. Save builds a ProfileJvmSettings, logs it and closes with it as the dialog
 * result; Cancel and Close return null.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using IxteBex.Core;

namespace IxteBex
{
    public partial class ProfileSettingsWindow : Window
    {
        private readonly string _key;
        private readonly LauncherSettings _global;

        public ProfileJvmSettings? Result { get; private set; }

        public ProfileSettingsWindow() : this("server:default", "Сборка", null)
        {
        }

        public ProfileSettingsWindow(string key, string displayName, LocalInstance? legacy = null)
        {
            InitializeComponent();
            WindowChrome.EnableResize(this);
            _key = key;
            _global = SettingsService.Load();

            LblTitle.Text = displayName;
            var hasGlobalArgs = !string.IsNullOrWhiteSpace(_global.ExtraJvmArgs);
            LblGlobal.Text = $"Если галочка снята — используются глобальные настройки: " +
                             $"Xms {_global.Xms}, Xmx {_global.Xmx}" +
                             (hasGlobalArgs ? " + глобальные JVM-аргументы." : ".");

            var saved = ProfileSettingsService.Get(key);
            // A saved UseCustom takes priority; with no saved entry, custom mode starts on only
            // when a legacy instance was passed.
            var useCustom = saved?.UseCustom ?? (legacy != null);
            ChkCustom.IsChecked = useCustom;

            // Blank values are skipped, so a saved Xms of "  " and a legacy Xms of "2G" shows
            // "2G".
            TxtXms.Text = FirstNonEmpty(saved?.Xms, legacy?.Xms, _global.Xms);
            TxtXmx.Text = FirstNonEmpty(saved?.Xmx, legacy?.Xmx, _global.Xmx);
            // Unlike the memory fields, global arguments are never copied in, and a saved empty
            // string stays empty instead of falling through to legacy.
            TxtJvm.Text = saved?.ExtraJvmArgs ?? legacy?.ExtraJvmArgs ?? "";

            try
            {
                // Bytes are divided by 1024 three times, so 17179869184 bytes shows as 16.0; any
                // exception just leaves the hint empty.
                var totalGb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024d / 1024d / 1024d;
                LblRamHint.Text = $"ОЗУ: {totalGb:F1} ГБ · рекомендуется Xmx {SettingsService.RecommendedXmx()}";
            }
            catch
            {
                LblRamHint.Text = "";
            }

            // Sets the panel to match the checkbox state loaded above.
            UpdateEnabled();
        }

        private static string FirstNonEmpty(params string?[] values)
        {
            foreach (var v in values)
            {
                // Returns the first non-blank value, trimmed; all blank or no arguments yields "".
                if (!string.IsNullOrWhiteSpace(v)) return v!.Trim();
            }

            return "";
        }

        private void UpdateEnabled()
        {
            var on = ChkCustom.IsChecked == true;
            CustomPanel.IsEnabled = on;
        }

        private void ChkCustom_Click(object? sender, RoutedEventArgs e) => UpdateEnabled();

        private void BtnAutoMemory_Click(object? sender, RoutedEventArgs e)
        {
            TxtXmx.Text = SettingsService.RecommendedXmx();
        }

        private void BtnSave_Click(object? sender, RoutedEventArgs e)
        {
            var useCustom = ChkCustom.IsChecked == true;
            Result = new ProfileJvmSettings
            {
                UseCustom = useCustom,
                Xms = useCustom ? (TxtXms.Text ?? "").Trim() : "",
                Xmx = useCustom ? (TxtXmx.Text ?? "").Trim() : "",
                ExtraJvmArgs = useCustom ? (TxtJvm.Text ?? "").Trim() : ""
            };

            LogService.Log($"[ProfileSettings] {_key}: сохранено " +
                           (useCustom ? $"Xms {Result.Xms}, Xmx {Result.Xmx}" : "глобальные настройки"));
            // Cancel and Close leave Result null, so callers can tell saving from dismissing.
            Close(Result);
        }

        private void BtnCancel_Click(object? sender, RoutedEventArgs e) => Close(null);

        private void BtnClose_Click(object? sender, RoutedEventArgs e) => Close(null);

        private void BtnMinimize_Click(object? sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only a left-button press starts the window drag.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        }
    }
}
