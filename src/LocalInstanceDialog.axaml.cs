/*
 * Collects the settings for a new local instance: name, Minecraft release, loader, memory sizes
 * and extra JVM arguments. When the window opens it fills the version combo box from a release
 * list cached statically across dialogs. Create validates the input, fills blank memory fields
 * with defaults, stores a LocalInstance in Result and closes. The caller reads Result after the
 * window closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Input;
using IxteBex.Core;

namespace IxteBex;

public partial class LocalInstanceDialog : Window
{
    private readonly LauncherSettings _settings;
    /// <summary>
    /// The cache is static, so a release list fetched once is reused by later dialogs; if the
    /// manifest fetch throws, it stays null and the next opening retries.
    /// </summary>
    private static List<string>? _mcVersionsCache;

    /// <summary>
    /// Stays null unless Create passes validation, so Cancel and the close button leave it unset.
    /// </summary>
    public LocalInstance? Result { get; private set; }

    public LocalInstanceDialog() : this(new LauncherSettings()) { }

    public LocalInstanceDialog(LauncherSettings settings)
    {
        InitializeComponent();
        WindowChrome.EnableResize(this);
        _settings = settings;
        RbVanilla.IsChecked = true;
        TxtXms.Text = "1G";
        TxtXmx.Text = settings.Xmx;
        try
        {
            // Converts bytes to GiB, e.g. 17179869184 bytes shows as 16.0.
            double totalGb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024.0 / 1024.0 / 1024.0;
            LblRamHint.Text = $"ОЗУ: {totalGb:F1} ГБ • рекомендуется Xmx {SettingsService.RecommendedXmx()}";
        }
        catch { LblRamHint.Text = ""; }
        // Loading on Opened lets the window appear first, with the combo box disabled until the
        // list arrives.
        Opened += async (_, _) => await LoadMcVersionsAsync();
    }

    private async Task LoadMcVersionsAsync()
    {
        LblMcHint.Text = "Загрузка списка версий…";
        CmbMc.IsEnabled = false;
        try
        {
            if (_mcVersionsCache == null)
            {
                var manifest = await VersionInstaller.GetManifestAsync();
                _mcVersionsCache = new List<string>();
                // Keeps only "release" ids, in manifest order, and the first one is preselected.
                foreach (var v in manifest.Versions) if (v.Type == "release") _mcVersionsCache.Add(v.Id);
            }
            foreach (var id in _mcVersionsCache) CmbMc.Items.Add(id);
            if (CmbMc.ItemCount > 0) CmbMc.SelectedIndex = 0;
            LblMcHint.Text = $"Доступно {CmbMc.ItemCount} релизных версий";
            CmbMc.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // The combo box stays disabled with nothing selected, so Create then asks for a
            // version.
            LblMcHint.Text = "Не удалось получить список версий: " + ex.Message;
        }
    }

    private void BtnAutoMemory_Click(object? sender, RoutedEventArgs e) => TxtXmx.Text = SettingsService.RecommendedXmx();

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            try { BeginMoveDrag(e); } catch { }
        }
    }

    private void BtnMinimize_Click(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void BtnClose_Click(object? sender, RoutedEventArgs e) => Close();

    private void BtnCancel_Click(object? sender, RoutedEventArgs e) => Close();

    private void BtnCreate_Click(object? sender, RoutedEventArgs e)
    {
        var name = (TxtName.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            Dialogs.WarnAsync(this, "IxteBex", "Введите название сборки.");
            return;
        }
        // The pattern also rejects a missing selection or a non-string item.
        if (CmbMc.SelectedItem is not string mc || string.IsNullOrWhiteSpace(mc))
        {
            Dialogs.WarnAsync(this, "IxteBex", "Выберите версию Minecraft.");
            return;
        }

        // Vanilla is the fallback when neither Fabric nor NeoForge is checked.
        string loader = RbFabric.IsChecked == true ? "fabric" : (RbNeoForge.IsChecked == true ? "neoforge" : "vanilla");
        string xms = (TxtXms.Text ?? "").Trim();
        string xmx = (TxtXmx.Text ?? "").Trim();
        // Blank fields fall back to fixed values, not to the Xmx from settings.
        if (string.IsNullOrWhiteSpace(xms)) xms = "1G";
        if (string.IsNullOrWhiteSpace(xmx)) xmx = "4G";

        // The Id comes from the name, CreatedAt is a UTC round-trip timestamp, and the state marks
        // it as not yet installed.
        Result = new LocalInstance
        {
            Id = LocalInstanceService.MakeId(name),
            DisplayName = name,
            Mc = mc,
            Loader = loader,
            Xms = xms,
            Xmx = xmx,
            ExtraJvmArgs = (TxtJvm.Text ?? "").Trim(),
            CreatedAt = DateTime.UtcNow.ToString("o"),
            InstallState = "not_installed"
        };
        Close();
    }
}
