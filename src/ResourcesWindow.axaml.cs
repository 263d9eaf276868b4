/*
 * Manages the resources of a single game instance folder. Six tabs cover mods, resource packs,
 * shader packs, world saves, the server list and screenshots. Choosing a tab clears the window and
 * runs that tab's loader. The loader scans the matching subfolder of the instance directory, or
 * the server list, and builds one Row plus one list control per entry. Then the right-hand action
 * buttons are rebuilt, their enabled states are set from the current selection, and the search
 * filter is applied. Selection is kept as a set of Row keys, so every action that changes files on
 * disk finishes by calling LoadCurrentTab to rebuild rows, selection and buttons from scratch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using IxteBex.Core;

namespace IxteBex;

public partial class ResourcesWindow : Window
{
    /// <summary>
    /// The tabs of the window. InitTabs adds their buttons in this same order.
    /// </summary>
    private enum ResourceTab
    {
        Mods,
        ResourcePacks,
        Shaders,
        Worlds,
        Servers,
        Screenshots
    }

    /// <summary>
    /// Root folder of the instance. Every tab resolves its subfolder ("mods", "saves",
    /// "screenshots" and so on) by combining it with this path.
    /// </summary>
    private readonly string _instDir;
    private readonly string _gameVersion;
    private readonly string? _loader;
    /// <summary>
    /// When set, the mods tab is read-only: the only action is opening the folder, and the enable
    /// checkboxes are disabled.
    /// </summary>
    private readonly bool _serverMode;
    /// <summary>
    /// The tab whose rows are shown. Several buttons are shared between tabs (download, update
    /// check, manifest export and import) and switch on this value to pick the subfolder.
    /// </summary>
    private ResourceTab _currentTab = ResourceTab.Mods;

    /// <summary>
    /// One list entry. For mods, Key is the name without ".disabled" while RealName is the name on
    /// disk. Servers use the synthetic key "srv:&lt;index&gt;", and FilePath holds the server
    /// address instead of a path. The control references are stored so that later asynchronous
    /// steps can update the name, version and icon in place.
    /// </summary>
    private sealed class Row
    {
        public string Key = "";          // filename for files (with extension, without .disabled), or session key for synthetic rows
        public string RealName = "";     // actual filename on disk (may be .disabled)
        public string FilePath = "";     // full path
        public string DisplayName = "";
        public string Subtitle = "";
        public string DateText = "";
        public bool IsDir;
        public bool Enabled = true;
        public string SearchText = "";
        public string? IconBase64;       // for servers list
        public Border? Control;
        public Image? IconImg;
        public TextBlock? IconPlaceholder;
        public TextBlock? NameTb;
        public TextBlock? SubTb;
    }

    /// <summary>
    /// Rows of the current tab, in display order. Shift-range selection works by index positions in
    /// this list.
    /// </summary>
    private readonly List<Row> _rows = new();
    private readonly Dictionary<ResourceTab, Border> _tabButtons = new();
    /// <summary>
    /// Each action button is stored with its original flags so UpdateActionStates can re-evaluate
    /// it whenever the selection changes.
    /// </summary>
    private readonly List<(Button Action, bool EnabledBase, bool NeedSelection, bool NeedSingle)> _actionButtons = new();
    /// <summary>
    /// Keys of the selected rows, matched against Row.Key. The comparison is ordinal, so keys that
    /// differ only in case are distinct.
    /// </summary>
    private readonly HashSet<string> _selectedKeys = new(StringComparer.Ordinal);
    private string? _lastAnchor;                 // for shift-range selection
    private bool _chkSuppress;                   // suppress checkbox-changed handler during programmatic updates
    private readonly List<ServerEntry> _servers = new();   // current loaded servers (for editing/indices)
    private bool _serversUnread;                 // servers.dat не прочитался — не сохраняем поверх

    /// <summary>
    /// Forwards an empty instance directory with no game version, no loader and server mode off.
    /// </summary>
    public ResourcesWindow() : this("", null, null) { }

    /// <summary>
    /// Only instDir is required. gameVersion and loader are passed on to the catalogue search and
    /// update check, and serverMode limits what the mods tab allows.
    /// </summary>
    public ResourcesWindow(string instDir, string? gameVersion = null, string? loader = null, bool serverMode = false)
    {
        InitializeComponent();
        WindowChrome.EnableResize(this);
        _instDir = instDir;
        _gameVersion = gameVersion;
        _loader = loader;
        _serverMode = serverMode;

        // The tab buttons must exist before SelectTab, because SelectTab toggles the "selected"
        // class on each of them.
        InitTabs();
        SelectTab(ResourceTab.Mods);
    }

    /// <summary>
    /// Looks up a theme resource by key and casts it to a brush. Every row, header and placeholder
    /// uses this for colours such as "Subtext" and "Card".
    /// </summary>
    private IBrush Brush(string key) => (IBrush)this.FindResource(key)!;

    // ---------- Tabs ----------

    private void InitTabs()
    {
        // Clearing both the dictionary and the panel first means a second call rebuilds the tabs
        // without adding duplicates.
        _tabButtons.Clear();
        TabsPanel.Children.Clear();

        AddTab(ResourceTab.Mods, "tab-mods", "Моды");
        AddTab(ResourceTab.ResourcePacks, "tab-packs", "Ресурспаки");
        AddTab(ResourceTab.Shaders, "tab-shaders", "Шейдеры");
        AddTab(ResourceTab.Worlds, "tab-worlds", "Миры");
        AddTab(ResourceTab.Servers, "tab-servers", "Серверы");
        AddTab(ResourceTab.Screenshots, "tab-shots", "Скриншоты");
    }

    private void AddTab(ResourceTab tab, string iconKey, string label)
    {
        // A two-column layout: a 20-pixel icon column, then the label in the remaining width.
        var panel = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("20,*")
        };
        var icon = new Avalonia.Controls.Shapes.Path { Data = Icons.Get(iconKey) };
        Grid.SetColumn(icon, 0);
        panel.Children.Add(icon);
        var text = new TextBlock { Text = label, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(text, 1);
        panel.Children.Add(text);

        var border = new Border { Child = panel };
        border.Classes.Add("tab-button");
        border.PointerPressed += (_, e) =>
        {
            // Only the left button switches tabs. Marking the event handled keeps the press from
            // bubbling further.
            if (!e.GetCurrentPoint(border).Properties.IsLeftButtonPressed) return;
            SelectTab(tab);
            e.Handled = true;
        };
        _tabButtons[tab] = border;
        TabsPanel.Children.Add(border);
    }

    /// <summary>
    /// Switching tabs drops the selection and anchor, highlights the chosen button, clears the
    /// search box, and then reloads the list.
    /// </summary>
    private void SelectTab(ResourceTab tab)
    {
        _currentTab = tab;
        _selectedKeys.Clear();
        _lastAnchor = null;
        foreach (var (t, b) in _tabButtons)
            b.Classes.Set("selected", t == tab);
        // The search text is cleared so the new tab's rows are not filtered by a query typed on
        // another tab.
        TxtSearch.Text = "";
        LoadCurrentTab();
    }

    /// <summary>
    /// Rebuilds the whole tab. It empties the list, header, actions, rows and selection, runs the
    /// loader for _currentTab, creates the action buttons, sets their enabled state for the now
    /// empty selection, and reapplies the search filter.
    /// </summary>
    private void LoadCurrentTab()
    {
        ListPanel.Children.Clear();
        HeaderGrid.Children.Clear();
        HeaderGrid.ColumnDefinitions.Clear();
        RightActions.Children.Clear();
        _actionButtons.Clear();
        _rows.Clear();
        _selectedKeys.Clear();
        _lastAnchor = null;

        // Each loader sets its own header columns and list title, and fills _rows and ListPanel.
        switch (_currentTab)
        {
            case ResourceTab.Mods: LoadMods(); break;
            case ResourceTab.ResourcePacks: LoadResourcePacks(); break;
            case ResourceTab.Shaders: LoadShaders(); break;
            case ResourceTab.Worlds: LoadWorlds(); break;
            case ResourceTab.Servers: LoadServers(); break;
            case ResourceTab.Screenshots: LoadScreenshots(); break;
        }
        // Actions are built after the loader, and UpdateActionStates runs after that, so
        // selection-dependent buttons start disabled.
        RebuildActions();
        UpdateActionStates();
        ApplyFilter();
    }

    // ---------- Loaders ----------

    private void LoadResourcePacks()
    {
        // Resource packs and shaders share the same loader; only the subfolder name and title
        // differ.
        LblListTitle.Text = "Ресурспаки";
        LoadFilesWithIcons("resourcepacks", new[] { "*.zip" });
    }

    private void LoadShaders()
    {
        LblListTitle.Text = "Шейдеры";
        LoadFilesWithIcons("shaderpacks", new[] { "*.zip" });
    }

    /// <summary>
    /// Lists the files in one subfolder of the instance as rows with an icon slot, name, size and
    /// modification date. The subfolder is created if it does not exist. Once the rows are shown, a
    /// background task fills in names and icons from the installed-files index.
    /// </summary>
    private void LoadFilesWithIcons(string subdir, string[] patterns)
    {
        // These column widths must match those used in BuildFileRowWithIcon so that the header
        // lines up with each row.
        HeaderGrid.ColumnDefinitions = new ColumnDefinitions("46,*,150,150");
        AddHeader("", 0); AddHeader("Имя", 1); AddHeader("Размер", 2); AddHeader("Изменён", 3);

        var dir = Path.Combine(_instDir, subdir);
        // Creating the folder first means an instance without it shows an empty list instead of
        // failing.
        Directory.CreateDirectory(dir);
        var files = EnumerateFiles(dir, patterns);
        foreach (var f in files)
        {
            var row = new Row
            {
                Key = f.Name,
                RealName = f.Name,
                FilePath = f.FullName,
                DisplayName = Path.GetFileNameWithoutExtension(f.Name),
                Subtitle = HumanSize(f.Length),
                DateText = f.LastWriteTime.ToString("dd.MM.yyyy HH:mm"),
                SearchText = f.Name.ToLowerInvariant()
            };
            // The control is stored on the row so that selection highlighting and filtering can
            // reach it later.
            row.Control = BuildFileRowWithIcon(row);
            _rows.Add(row);
            ListPanel.Children.Add(row.Control);
        }
        LblListSubtitle.Text = $"{files.Count} установлено";
        // Started without awaiting, so the list appears at once. EnrichModsAsync catches and logs
        // its own failures.
        _ = EnrichModsAsync(dir, _rows);   // icons + names from Modrinth
    }

    /// <summary>
    /// Row layout: icon slot, file name without extension, human-readable size and date, in four
    /// columns that match the header.
    /// </summary>
    private Border BuildFileRowWithIcon(Row r)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("46,*,150,150") };

        // The placeholder shows the initials of the display name until an icon is loaded.
        var iconBorder = BuildIconSlot(r, FirstLetters(r.DisplayName));
        Grid.SetColumn(iconBorder, 0);
        g.Children.Add(iconBorder);

        var nameTb = new TextBlock { Text = r.DisplayName, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(8, 0, 0, 0) };
        r.NameTb = nameTb;
        Grid.SetColumn(nameTb, 1);
        g.Children.Add(nameTb);

        var sub = new TextBlock { Text = r.Subtitle, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("Subtext"), FontSize = 12 };
        Grid.SetColumn(sub, 2); g.Children.Add(sub);

        var date = new TextBlock { Text = r.DateText, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("Subtext"), FontSize = 12 };
        Grid.SetColumn(date, 3); g.Children.Add(date);

        return MakeRowBorder(g, r);
    }

    /// <summary>
    /// Builds a 36×36 rounded slot. The placeholder text and a hidden Image share the same Grid
    /// cell, with the Image on top. LoadRowIconAsync later sets the image source, shows the image
    /// and hides the text, using the references stored on the row here.
    /// </summary>
    private Border BuildIconSlot(Row r, string placeholder)
    {
        var iconImg = new Image { Stretch = Stretch.UniformToFill, IsVisible = false };
        var placeholderTb = new TextBlock
        {
            Text = placeholder,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush("Subtext"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var stack = new Grid();
        stack.Children.Add(placeholderTb);
        stack.Children.Add(iconImg);
        r.IconImg = iconImg; r.IconPlaceholder = placeholderTb;

        return new Border
        {
            Width = 36, Height = 36,
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            Background = Brush("Card"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = stack
        };
    }

    // ---------- Row factories for non-file tabs ----------

    private Border BuildSimpleFileRow(Row r)
    {
        // Copies the current header's column widths, so this must be called after the loader has
        // set HeaderGrid.ColumnDefinitions. LoadWorlds sets them before building rows.
        var g = new Grid();
        foreach (var col in HeaderGrid.ColumnDefinitions)
            g.ColumnDefinitions.Add(new ColumnDefinition(col.Width));

        var name = new TextBlock { Text = r.DisplayName, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        r.NameTb = name;
        Grid.SetColumn(name, 0);
        g.Children.Add(name);
        var sub = new TextBlock { Text = r.Subtitle, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("Subtext"), FontSize = 12 };
        r.SubTb = sub;
        Grid.SetColumn(sub, 1); g.Children.Add(sub);
        var date = new TextBlock { Text = r.DateText, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("Subtext"), FontSize = 12 };
        Grid.SetColumn(date, 2); g.Children.Add(date);
        return MakeRowBorder(g, r);
    }

    /// <summary>
    /// Screenshot rows carry a thumbnail that is read and decoded right away while the list is
    /// built.
    /// </summary>
    private Border BuildScreenshotRow(Row r)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("80,*,100,150") };
        var iconBorder = new Border
        {
            Width = 72, Height = 40,
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Background = Brush("Card"),
            VerticalAlignment = VerticalAlignment.Center
        };
        try
        {
            using var fs = File.OpenRead(r.FilePath);
            // The image is decoded at width 144, twice the 72-pixel slot, which keeps the
            // thumbnail sharp on high-density displays without holding the full-size image.
            var bmp = Bitmap.DecodeToWidth(fs, 144, BitmapInterpolationMode.HighQuality);
            iconBorder.Child = new Image { Source = bmp, Stretch = Stretch.Uniform };
        }
        catch
        {
            // A file that cannot be opened or decoded gets the text "IMG" in place of a thumbnail,
            // so one bad file does not stop the list from loading.
            iconBorder.Child = new TextBlock { Text = "IMG", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("Subtext"), FontSize = 11 };
        }
        Grid.SetColumn(iconBorder, 0);
        g.Children.Add(iconBorder);

        var name = new TextBlock { Text = r.DisplayName, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(8, 0, 0, 0) };
        r.NameTb = name;
        Grid.SetColumn(name, 1);
        g.Children.Add(name);
        var sub = new TextBlock { Text = r.Subtitle, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("Subtext"), FontSize = 12 };
        r.SubTb = sub;
        Grid.SetColumn(sub, 2); g.Children.Add(sub);
        var date = new TextBlock { Text = r.DateText, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("Subtext"), FontSize = 12 };
        Grid.SetColumn(date, 3); g.Children.Add(date);
        return MakeRowBorder(g, r);
    }

    /// <summary>
    /// Server rows show the decoded server icon if there is one, otherwise a generic server glyph,
    /// followed by the name and address.
    /// </summary>
    private Border BuildServerRow(Row r)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("40,*,240") };

        var iconBorder = new Border
        {
            Width = 32, Height = 32,
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Background = Brush("Card"),
            VerticalAlignment = VerticalAlignment.Center
        };
        var bmp = DecodeServerIcon(r.IconBase64);
        if (bmp != null)
        {
            iconBorder.Child = new Image { Source = bmp, Stretch = Stretch.UniformToFill };
        }
        else
        {
            iconBorder.Child = new Avalonia.Controls.Shapes.Path
            {
                Data = Icons.Get("tab-servers"), Stretch = Stretch.Uniform,
                Width = 16, Height = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Stroke = Brush("Subtext"), StrokeThickness = 1.6
            };
        }
        Grid.SetColumn(iconBorder, 0);
        g.Children.Add(iconBorder);

        var name = new TextBlock { Text = r.DisplayName, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(name, 1);
        g.Children.Add(name);
        var addr = new TextBlock { Text = r.Subtitle, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("Subtext"), FontSize = 12 };
        Grid.SetColumn(addr, 2); g.Children.Add(addr);
        return MakeRowBorder(g, r);
    }

    /// <summary>
    /// Returns null for missing, blank or undecodable icon data, so callers only need a null check.
    /// </summary>
    private static Bitmap? DecodeServerIcon(string? base64)
    {
        if (string.IsNullOrWhiteSpace(base64)) return null;
        try
        {
            var clean = base64;
            // Any text up to and including the first comma is dropped. This way both bare base64
            // and a "data:image/png;base64," prefixed value decode.
            var comma = clean.IndexOf(',');
            if (comma >= 0) clean = clean[(comma + 1)..];
            var bytes = Convert.FromBase64String(clean);
            using var ms = new MemoryStream(bytes);
            return new Bitmap(ms);
        }
        catch { return null; }
    }

    /// <summary>
    /// Wraps the content of a row in a selectable border. Its Tag holds the row key.
    /// </summary>
    private Border MakeRowBorder(Control content, Row r)
    {
        var border = new Border { Child = content, Tag = r.Key };
        border.Classes.Add("list-row");
        border.PointerPressed += (_, e) =>
        {
            // Presses that start on a CheckBox are ignored, so toggling a mod's checkbox does not
            // also change the selection.
            if (e.Source is CheckBox) return;
            if (!e.GetCurrentPoint(border).Properties.IsLeftButtonPressed) return;
            HandleRowClick(r, e.KeyModifiers);
            e.Handled = true;
        };
        // A double-tap opens the item: see OnRowDoubleTapped.
        border.DoubleTapped += (_, _) => OnRowDoubleTapped(r);
        return border;
    }

    /// <summary>
    /// Applies the usual list selection rules. A Ctrl-click toggles one key and moves the anchor. A
    /// Shift-click selects the range between the anchor and the clicked row. A plain click selects
    /// only the clicked row.
    /// </summary>
    private void HandleRowClick(Row r, KeyModifiers mods)
    {
        bool ctrl = mods.HasFlag(KeyModifiers.Control);
        bool shift = mods.HasFlag(KeyModifiers.Shift);

        if (ctrl)
        {
            // HashSet.Add returns false when the key is already present, in which case the key is
            // removed. This turns one call into a toggle.
            if (!_selectedKeys.Add(r.Key)) _selectedKeys.Remove(r.Key);
            _lastAnchor = r.Key;
        }
        else if (shift && _lastAnchor != null)
        {
            // The range is taken by position in _rows. For example, with the anchor at index 2 and
            // a Shift-click on index 5, rows 2 through 5 become the selection. The anchor stays
            // put, so further Shift-clicks extend from the same row.
            int a = _rows.FindIndex(x => x.Key == _lastAnchor);
            int b = _rows.FindIndex(x => x.Key == r.Key);
            if (a >= 0 && b >= 0)
            {
                // Min and Max make the range work whichever way it was dragged, whether upward or
                // downward from the anchor.
                int from = Math.Min(a, b), to = Math.Max(a, b);
                _selectedKeys.Clear();
                for (int i = from; i <= to; i++)
                    _selectedKeys.Add(_rows[i].Key);
            }
            else { _selectedKeys.Clear(); _selectedKeys.Add(r.Key); _lastAnchor = r.Key; }
        }
        else
        {
            // A plain click, or a Shift-click with no anchor yet, selects only this row and makes
            // it the anchor.
            _selectedKeys.Clear();
            _selectedKeys.Add(r.Key);
            _lastAnchor = r.Key;
        }
        // Highlighting and button states are refreshed after every click so that the action
        // buttons reflect the new selection count.
        ApplySelectionClasses();
        UpdateActionStates();
    }

    /// <summary>
    /// Sets the "selected" class on each row control from the selected keys. Rows that have no
    /// control are skipped.
    /// </summary>
    private void ApplySelectionClasses()
    {
        foreach (var r in _rows)
            if (r.Control != null)
                r.Control.Classes.Set("selected", _selectedKeys.Contains(r.Key));
    }

    /// <summary>
    /// Returns the only selected key when exactly one row is selected, and null for zero or
    /// several. Single-item actions such as rename, edit and copy screenshot rely on this.
    /// </summary>
    private string? SingleSelected() => _selectedKeys.Count == 1 ? _selectedKeys.First() : null;

    /// <summary>
    /// On the servers tab, a double-tap requests a connection to that server's address. On other
    /// tabs, folders such as worlds are opened directly, and files open their containing folder.
    /// </summary>
    private void OnRowDoubleTapped(Row r)
    {
        if (_currentTab == ResourceTab.Servers)
        {
            // The server row keeps its address in FilePath, so the server is looked up by matching
            // Ip.
            var se = _servers.FirstOrDefault(x => x.Ip == r.FilePath);
            if (se != null) PendingConnect.Request(se.Ip);
            return;
        }
        if (r.IsDir) OpenWith(r.FilePath);
        else OpenContainingFolder(r.FilePath);
    }

    // ---------- Worlds ----------

    private void LoadWorlds()
    {
        // Each subfolder of "saves" is listed as one world row. Newest worlds come first by last
        // write time.
        LblListTitle.Text = "Миры";
        var dir = Path.Combine(_instDir, "saves");
        Directory.CreateDirectory(dir);
        HeaderGrid.ColumnDefinitions = new ColumnDefinitions("*,100,150");
        AddHeader("Название", 0); AddHeader("Размер", 1); AddHeader("Последняя игра", 2);

        // Sorting uses UTC write times, which avoids ordering mistakes around daylight-saving
        // changes.
        var list = new DirectoryInfo(dir).EnumerateDirectories()
            .OrderByDescending(d => d.LastWriteTimeUtc).ToList();
        foreach (var d in list)
        {
            // The size is the sum of every file below the world folder. TryDirSize returns 0 if
            // anything cannot be read.
            var size = TryDirSize(d.FullName);
            var row = new Row
            {
                Key = d.Name,
                RealName = d.Name,
                FilePath = d.FullName,
                DisplayName = d.Name,
                Subtitle = HumanSize(size),
                DateText = d.LastWriteTime.ToString("dd.MM.yyyy HH:mm"),
                IsDir = true,
                SearchText = d.Name.ToLowerInvariant()
            };
            row.Control = BuildSimpleFileRow(row);
            _rows.Add(row);
            ListPanel.Children.Add(row.Control);
        }
        LblListSubtitle.Text = $"{list.Count} миров";
    }

    // ---------- Servers ----------

    private void LoadServers()
    {
        LblListTitle.Text = "Серверы";
        // The list is cleared first so that a failed load leaves it empty instead of holding the
        // previous entries.
        _servers.Clear();
        // Если servers.dat не прочитался, правки списка его не перезаписывают.
        try { _servers.AddRange(ServersDat.Load(_instDir, forWrite: true)); _serversUnread = false; }
        catch { _serversUnread = true; }

        HeaderGrid.ColumnDefinitions = new ColumnDefinitions("40,*,240");
        AddHeader("", 0); AddHeader("Имя", 1); AddHeader("Адрес", 2);

        // Row keys are built from the list index, for example "srv:0" and "srv:1". Selection maps
        // back to _servers through these indices, so they stay valid only until the list is
        // reloaded.
        for (int i = 0; i < _servers.Count; i++)
        {
            var s = _servers[i];
            var row = new Row
            {
                Key = "srv:" + i,
                RealName = "srv:" + i,
                FilePath = s.Ip,
                DisplayName = s.Name,
                Subtitle = s.Ip,
                IconBase64 = s.IconBase64,
                SearchText = (s.Name + " " + s.Ip).ToLowerInvariant()
            };
            row.Control = BuildServerRow(row);
            _rows.Add(row);
            ListPanel.Children.Add(row.Control);
        }
        LblListSubtitle.Text = $"{_servers.Count} серверов";
    }

    // ---------- Screenshots ----------

    private void LoadScreenshots()
    {
        // Only *.png files in "screenshots" are listed, sorted by name.
        LblListTitle.Text = "Скриншоты";
        var dir = Path.Combine(_instDir, "screenshots");
        Directory.CreateDirectory(dir);
        HeaderGrid.ColumnDefinitions = new ColumnDefinitions("80,*,100,150");
        AddHeader("", 0); AddHeader("Имя", 1); AddHeader("Размер", 2); AddHeader("Дата", 3);

        var files = EnumerateFiles(dir, new[] { "*.png" });
        foreach (var f in files)
        {
            var row = new Row
            {
                Key = f.Name,
                RealName = f.Name,
                FilePath = f.FullName,
                DisplayName = f.Name,
                Subtitle = HumanSize(f.Length),
                DateText = f.LastWriteTime.ToString("dd.MM.yyyy HH:mm"),
                SearchText = f.Name.ToLowerInvariant()
            };
            row.Control = BuildScreenshotRow(row);
            _rows.Add(row);
            ListPanel.Children.Add(row.Control);
        }
        LblListSubtitle.Text = $"{files.Count} файлов";
    }

    // ---------- Right actions per tab ----------

    private void RebuildActions()
    {
        // Builds the action buttons for the current tab. Buttons flagged needSelection stay
        // disabled until at least one row is selected. Those flagged needSingle also need exactly
        // one selected row.
        switch (_currentTab)
        {
            case ResourceTab.Mods:
                // In server mode the mods tab offers only the folder button, so no files can be
                // added, changed or removed from here.
                if (_serverMode)
                {
                    AddAction("folder", "Открыть папку", BtnOpenModsFolder_Click);
                    break;
                }
                AddAction("download", "Скачать моды", BtnDownloadMods_Click);
                AddAction("refresh", "Проверить обновления", BtnCheckModUpdates_Click);
                AddAction("file-plus", "Добавить файл", BtnAddModFile_Click);
                AddAction("upload", "Экспорт манифеста", BtnExportManifest_Click);
                AddAction("file-down", "Импорт по манифесту", BtnImportManifest_Click);
                AddAction("power", "Включить/Отключить", BtnToggleMod_Click, true, needSelection: true, needSingle: false);
                AddAction("trash", "Удалить", BtnDeleteMod_Click, true, needSelection: true, needSingle: false);
                AddAction("folder", "Открыть папку", BtnOpenModsFolder_Click);
                break;
            case ResourceTab.ResourcePacks:
                // Resource packs and shaders reuse the mods handlers for download, update check
                // and manifests. Those handlers pick the subfolder from _currentTab.
                AddAction("download", "Скачать", BtnDownloadMods_Click);
                AddAction("refresh", "Проверить обновления", BtnCheckModUpdates_Click);
                AddAction("file-plus", "Добавить файл", BtnAddPackFile_Click);
                AddAction("upload", "Экспорт манифеста", BtnExportManifest_Click);
                AddAction("file-down", "Импорт по манифесту", BtnImportManifest_Click);
                AddAction("trash", "Удалить", BtnDeletePack_Click, true, needSelection: true, needSingle: false);
                AddAction("folder", "Открыть папку", BtnOpenPacksFolder_Click);
                break;
            case ResourceTab.Shaders:
                AddAction("download", "Скачать", BtnDownloadMods_Click);
                AddAction("refresh", "Проверить обновления", BtnCheckModUpdates_Click);
                AddAction("file-plus", "Добавить файл", BtnAddShaderFile_Click);
                AddAction("upload", "Экспорт манифеста", BtnExportManifest_Click);
                AddAction("file-down", "Импорт по манифесту", BtnImportManifest_Click);
                AddAction("trash", "Удалить", BtnDeleteShader_Click, true, needSelection: true, needSingle: false);
                AddAction("folder", "Открыть папку", BtnOpenShadersFolder_Click);
                break;
            case ResourceTab.Worlds:
                AddAction("copy", "Скопировать", BtnCopyWorld_Click, true, needSelection: true, needSingle: false);
                AddAction("edit", "Переименовать", BtnRenameWorld_Click, true, needSelection: true, needSingle: true);
                AddAction("trash", "Удалить", BtnDeleteWorld_Click, true, needSelection: true, needSingle: false);
                AddAction("folder", "Открыть папку", BtnOpenWorldsFolder_Click);
                break;
            case ResourceTab.Servers:
                AddAction("plus", "Добавить", BtnAddServer_Click);
                AddAction("edit", "Изменить", BtnEditServer_Click, true, needSelection: true, needSingle: true);
                AddAction("plug", "Запустить и подключиться", BtnConnectServer_Click, true, needSelection: true, needSingle: true);
                AddAction("trash", "Удалить", BtnDeleteServer_Click, true, needSelection: true, needSingle: false);
                AddAction("folder", "Открыть папку", BtnOpenInstanceFolder_Click);
                break;
            case ResourceTab.Screenshots:
                AddAction("copy", "Скопировать", BtnCopyScreenshot_Click, true, needSelection: true, needSingle: true);
                AddAction("trash", "Удалить", BtnDeleteScreenshot_Click, true, needSelection: true, needSingle: false);
                AddAction("folder", "Открыть папку", BtnOpenScreenshotsFolder_Click);
                break;
        }
    }

    /// <summary>
    /// Creates a sidebar button with an icon and label, wires up the click handler, sets its
    /// enabled state for the current selection, and records its flags for later updates.
    /// </summary>
    private void AddAction(string iconKey, string text, EventHandler<RoutedEventArgs> handler,
        bool enabled = true, bool needSelection = false, bool needSingle = false)
    {
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("20,*"), VerticalAlignment = VerticalAlignment.Center };
        var icon = new Avalonia.Controls.Shapes.Path { Data = Icons.Get(iconKey), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(icon, 0);
        content.Children.Add(icon);
        var tb = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(tb, 1);
        content.Children.Add(tb);

        var btn = new Button
        {
            Content = content
        };
        btn.Classes.Add("sidebar-action");
        btn.Classes.Add("ghost");
        btn.Click += handler;
        btn.IsEnabled = ComputeEnabled(enabled, needSelection, needSingle);
        RightActions.Children.Add(btn);
        _actionButtons.Add((btn, enabled, needSelection, needSingle));
    }

    /// <summary>
    /// A worked example: a button that needs a single selection is disabled with zero rows or two
    /// rows selected, and enabled with exactly one.
    /// </summary>
    private bool ComputeEnabled(bool enabled, bool needSelection, bool needSingle)
    {
        if (!enabled) return false;
        if (needSelection && _selectedKeys.Count == 0) return false;
        if (needSingle && _selectedKeys.Count != 1) return false;
        return true;
    }

    /// <summary>
    /// Called after each selection change to re-evaluate every button against the stored flags.
    /// </summary>
    private void UpdateActionStates()
    {
        foreach (var (btn, baseEnabled, needSelection, needSingle) in _actionButtons)
            btn.IsEnabled = ComputeEnabled(baseEnabled, needSelection, needSingle);
    }

    // ---------- Tab actions ----------

    private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Dragging the custom title bar with the left button moves the window. Any exception from
    /// BeginMoveDrag is swallowed.
    /// </summary>
    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            try { BeginMoveDrag(e); } catch { }
    }

    private void TxtSearch_TextChanged(object? sender, TextChangedEventArgs e) => ApplyFilter();

    /// <summary>
    /// Hides rows whose SearchText does not contain the query. The query is trimmed and lowercased
    /// to match the lowercased SearchText, so matching ignores case; for example, "Sod" finds
    /// "sodium". An empty query shows all rows.
    /// </summary>
    private void ApplyFilter()
    {
        var q = (TxtSearch.Text ?? "").Trim().ToLowerInvariant();
        foreach (var r in _rows)
        {
            if (r.Control == null) continue;
            bool match = q.Length == 0 || r.SearchText.Contains(q, StringComparison.Ordinal);
            r.Control.IsVisible = match;
        }
    }

    // --- Resource packs ---

    private async void BtnAddPackFile_Click(object? sender, RoutedEventArgs e)
    {
        await AddZipTo("resourcepacks");
    }
    private async void BtnAddShaderFile_Click(object? sender, RoutedEventArgs e)
    {
        await AddZipTo("shaderpacks");
    }

    /// <summary>
    /// Asks the user for one or more zip files, copies them into the given subfolder and then
    /// reloads the tab.
    /// </summary>
    private async Task AddZipTo(string subdir)
    {
        var picker = StorageProvider;
        var files = await picker.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Добавить файл",
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType("Архив (*.zip)") { Patterns = new[] { "*.zip" } }
            }
        });
        // A cancelled picker returns no files, and nothing is done.
        if (files.Count == 0) return;
        var destDir = Path.Combine(_instDir, subdir);
        Directory.CreateDirectory(destDir);
        foreach (var f in files)
        {
            // Only the file name part is used for the destination, and an existing file with the
            // same name is overwritten. A failed copy is logged and the remaining files are still
            // copied.
            try { File.Copy(f.Path.LocalPath, Path.Combine(destDir, Path.GetFileName(f.Name)), overwrite: true); }
            catch (Exception ex) { LogService.Log("[Resources] copy: " + ex.Message); }
        }
        LoadCurrentTab();
    }

    private void BtnDeletePack_Click(object? sender, RoutedEventArgs e) => DeleteSelectedFilesFrom("resourcepacks");
    private void BtnDeleteShader_Click(object? sender, RoutedEventArgs e) => DeleteSelectedFilesFrom("shaderpacks");

    /// <summary>
    /// Deletes each selected file from the subfolder, tells the installed-files index to forget
    /// those names, and then reloads the tab.
    /// </summary>
    private void DeleteSelectedFilesFrom(string subdir)
    {
        if (_selectedKeys.Count == 0) return;
        var dir = Path.Combine(_instDir, subdir);
        var removedNames = new List<string>();
        // ToList takes a snapshot of the keys before the loop. Delete errors are swallowed, but
        // the name is still passed on for removal from the index.
        foreach (var k in _selectedKeys.ToList())
        {
            var p = Path.Combine(dir, k);
            try { if (File.Exists(p)) File.Delete(p); } catch { }
            removedNames.Add(k);
        }
        // The index update runs without being awaited, and LoadCurrentTab does not wait for it.
        _ = InstalledModsIndex.RemoveAsync(dir, removedNames);
        LoadCurrentTab();
    }

    private void BtnOpenPacksFolder_Click(object? sender, RoutedEventArgs e) => OpenFolder("resourcepacks");
    private void BtnOpenShadersFolder_Click(object? sender, RoutedEventArgs e) => OpenFolder("shaderpacks");

    // --- Worlds ---

    private async void BtnCopyWorld_Click(object? sender, RoutedEventArgs e)
    {
        // Copies each selected world next to the original under a new, unused name. A modal
        // progress dialog is shown for every world.
        if (_selectedKeys.Count == 0) return;
        int okCount = 0, failCount = 0;
        foreach (var key in _selectedKeys.ToList())
        {
            var src = Path.Combine(_instDir, "saves", key);
            if (!Directory.Exists(src)) continue;
            // Copy names are tried in order: for "World", first "World - copy", then "World - copy
            // 2", "World - copy 3", and so on until a name is free.
            var dst = src + " - copy";
            int n = 2;
            while (Directory.Exists(dst)) dst = $"{src} - copy {n++}";

            var progressDlg = new CopyProgressWindow(Path.GetFileName(src));
            // The copy runs on a thread-pool thread. Progress reports go to the dialog, which
            // takes them from the background thread.
            var copyTask = Task.Run(() => CopyDir(src, dst, (done, total) => progressDlg.Report(done, total)));
            // Close the dialog even if copy throws.
            _ = copyTask.ContinueWith(_ => Avalonia.Threading.Dispatcher.UIThread.Post(progressDlg.Close));

            try
            {
                // The dialog blocks until the continuation closes it. Awaiting copyTask afterwards
                // rethrows any copy exception, so the failure is counted here.
                await progressDlg.ShowDialog(this);
                await copyTask;
                okCount++;
            }
            catch (Exception ex)
            {
                failCount++;
                LogService.Log("[Resources] copy world " + key + ": " + ex.Message);
            }
        }
        // A summary appears only if some copy failed. A fully successful run just reloads the
        // list.
        if (failCount > 0)
            await Dialogs.WarnAsync(this, "IxteBex", $"Скопировано {okCount} из {_selectedKeys.Count}.\nОшибок: {failCount}.");
        LoadCurrentTab();
    }

    /// <summary>
    /// Renames the single selected world folder to the name the user enters. Blank and unchanged
    /// names are ignored, and an existing target name is refused with a warning.
    /// </summary>
    private async void BtnRenameWorld_Click(object? sender, RoutedEventArgs e)
    {
        var key = SingleSelected();
        if (key == null) return;
        var dlg = new TextPromptDialog("Переименовать мир", "Новое имя:", key);
        await dlg.ShowDialog(this);
        if (string.IsNullOrWhiteSpace(dlg.Result) || dlg.Result == key) return;
        var src = Path.Combine(_instDir, "saves", key);
        var dst = Path.Combine(_instDir, "saves", dlg.Result);
        if (Directory.Exists(dst)) { await Dialogs.WarnAsync(this, "IxteBex", "Мир с таким именем уже существует."); return; }
        try { Directory.Move(src, dst); }
        catch (Exception ex) { await Dialogs.ErrorAsync(this, "IxteBex", "Не удалось переименовать:\n" + ex.Message); }
        LoadCurrentTab();
    }

    /// <summary>
    /// Asks for confirmation before deleting. Up to 10 world names are listed, followed by a line
    /// with the count of the rest.
    /// </summary>
    private async void BtnDeleteWorld_Click(object? sender, RoutedEventArgs e)
    {
        if (_selectedKeys.Count == 0) return;
        var names = string.Join("\n", _selectedKeys.Take(10).Select(k => "• " + k));
        if (_selectedKeys.Count > 10) names += $"\n…и ещё {_selectedKeys.Count - 10}";
        var ok = await Dialogs.ConfirmAsync(this, "IxteBex",
            $"Удалить {_selectedKeys.Count} мир(ов)?\n\n{names}\n\nЭто действие необратимо.");
        if (!ok) return;
        int deleted = 0, failed = 0;
        foreach (var key in _selectedKeys.ToList())
        {
            var dir = Path.Combine(_instDir, "saves", key);
            // Each recursive delete runs off the UI thread. A failure is counted and logged, and
            // the loop moves on to the next world.
            try { await Task.Run(() => Directory.Delete(dir, recursive: true)); deleted++; }
            catch (Exception ex) { failed++; LogService.Log("[Resources] delete world " + key + ": " + ex.Message); }
        }
        if (failed > 0) await Dialogs.WarnAsync(this, "IxteBex", $"Удалено {deleted}, ошибок {failed}.");
        LoadCurrentTab();
    }

    private void BtnOpenWorldsFolder_Click(object? sender, RoutedEventArgs e) => OpenFolder("saves");
    private void BtnOpenInstanceFolder_Click(object? sender, RoutedEventArgs e) => OpenWith(_instDir);

    // --- Common helpers ---

    private void OpenFolder(string sub)
    {
        // The subfolder is created first, so opening it works even when it does not exist yet.
        var p = Path.Combine(_instDir, sub);
        try { Directory.CreateDirectory(p); OpenWith(p); }
        catch (Exception ex) { LogService.Log("[Resources] open folder: " + ex.Message); }
    }

    /// <summary>
    /// With UseShellExecute, the operating system opens the path with its default handler, which is
    /// the file manager for a folder.
    /// </summary>
    private static void OpenWith(string path)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }
        catch (Exception ex) { LogService.Log("[Resources] open: " + ex.Message); }
    }

    /// <summary>
    /// Opens the folder that holds the file, and falls back to opening the path itself if that
    /// folder cannot be found.
    /// </summary>
    private static void OpenContainingFolder(string filePath)
    {
        try
        {
            var dir = Path.GetDirectoryName(filePath);
            if (dir != null && Directory.Exists(dir)) OpenWith(dir);
            else OpenWith(filePath);
        }
        catch { }
    }

    // ---------- Helpers ----------

    private void AddHeader(string text, int col)
    {
        // Header labels are added into the columns that the calling loader has just defined on
        // HeaderGrid.
        var tb = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeight.Bold, Foreground = Brush("Subtext"), Margin = new Thickness(6, 0, 0, 0) };
        Grid.SetColumn(tb, col);
        HeaderGrid.Children.Add(tb);
    }

    /// <summary>
    /// Collects the files matching any of the patterns, sorted by name without regard to case. A
    /// missing folder gives an empty list, and a pattern that fails to enumerate is skipped.
    /// </summary>
    private static List<FileInfo> EnumerateFiles(string dir, string[] patterns)
    {
        var all = new List<FileInfo>();
        if (!Directory.Exists(dir)) return all;
        var di = new DirectoryInfo(dir);
        foreach (var p in patterns)
        {
            try { all.AddRange(di.EnumerateFiles(p)); } catch { }
        }
        return all.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Makes a short placeholder for a missing icon. "Fabric API" gives "FA", "sodium" gives "S",
    /// and an empty or whitespace-only name gives "?".
    /// </summary>
    private static string FirstLetters(string s)
    {
        s = (s ?? "").Trim();
        if (s.Length == 0) return "?";
        var parts = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2) return char.ToUpper(parts[0][0]) + "" + char.ToUpper(parts[1][0]);
        return char.ToUpper(s[0]).ToString();
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 and prints it with one decimal. For
    /// example, 1536 gives 1536 / 1024 = 1.5 with the "КБ" unit, and 500 stays "500.0" with "Б".
    /// Anything of 1024 GB or more falls through to the final terabyte unit.
    /// </summary>
    private static string HumanSize(long n)
    {
        double d = n;
        string[] units = { "Б", "КБ", "МБ", "ГБ" };
        foreach (var u in units)
        {
            if (d < 1024) return $"{d:F1} {u}";
            d /= 1024;
        }
        return $"{d:F1} ТБ";
    }

    /// <summary>
    /// Sums the lengths of all files in the tree. Any error during enumeration returns 0 instead of
    /// a partial sum.
    /// </summary>
    private static long TryDirSize(string dir)
    {
        try
        {
            var di = new DirectoryInfo(dir);
            return di.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch { return 0; }
    }

    /// <summary>
    /// Copies a folder tree recursively and reports (done, total). The top-level call counts all
    /// files once for total. Progress is reported every fifth file and at the last one.
    /// </summary>
    private static void CopyDir(string src, string dst, Action<int, int>? onProgress = null)
    {
        int total = 0;
        // If counting fails, total stays 0 and only the every-fifth-file reports fire.
        try { total = Directory.GetFiles(src, "*", SearchOption.AllDirectories).Length; } catch { }
        int done = 0;
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.EnumerateFiles(src))
        {
            File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), overwrite: true);
            done++;
            if (done % 5 == 0 || done == total) onProgress?.Invoke(done, total);
        }
        // Each nested call reports its own counts starting from zero. The callback turns them into
        // top-level counts: with 3 files already copied and a subfolder reporting 5, the outer
        // count becomes 3 + 5 = 8 and is reported against the overall total.
        foreach (var d in Directory.EnumerateDirectories(src))
        {
            int before = done;
            // Each count the nested copy reports is handed on, offset by the files before it.
            CopyDir(d, Path.Combine(dst, Path.GetFileName(d)), (n, t) => { done = before + n; onProgress?.Invoke(done, total); });
        }
    }

    /// <summary>
    /// Resolves a name against baseDir and returns the full path only if it lies inside that
    /// folder; otherwise it returns null. For example, "a.jar" under "/inst/mods" gives
    /// "/inst/mods/a.jar", while "../a.jar" resolves to "/inst/a.jar" and returns null. An absolute
    /// name replaces the base in Path.Combine and is also rejected.
    /// </summary>
    private static string? ResolveInside(string baseDir, string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        var root = Path.GetFullPath(baseDir);
        // The trailing separator in the prefix stops a sibling such as "/inst/mods2" from passing
        // the check for "/inst/mods".
        var prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, name));
        return full.StartsWith(prefix, StringComparison.Ordinal) ? full : null;
    }

    /// <summary>
    /// Splits a jar name into a display name and a version. For example,
    /// "sodium-fabric-0.5.3+mc1.20.1.jar" gives ("sodium-fabric", "0.5.3+mc1.20.1"). With no
    /// version-like part, the whole stem is returned with "-" as the version.
    /// </summary>
    private static (string Name, string Version) ParseModFilename(string filename)
    {
        string stem = filename;
        if (stem.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
            stem = stem[..^4];
        // The version starts after a space, underscore or hyphen, may begin with "v", and needs at
        // least "digits.digits"; anything after that may include letters, dots, hyphens and plus
        // signs. The first such match wins.
        var m = System.Text.RegularExpressions.Regex.Match(stem, @"[ _\-]v?(\d+\.\d+[\w.\-+]*)");
        if (m.Success)
        {
            var name = stem[..m.Index].TrimEnd('-', '_', ' ').Trim();
            var version = m.Groups[1].Value;
            // If the match starts the stem so that the name part is empty, the whole stem is used
            // as the name instead.
            return (string.IsNullOrEmpty(name) ? stem : name, version);
        }
        return (stem, "-");
    }

    // ---------- Manifest export / import ----------

    private async void BtnExportManifest_Click(object? sender, RoutedEventArgs e)
    {
        // Writes a JSON manifest of the enabled files in the current tab's subfolder, with the
        // filename, size and SHA-512 of each. Any tab other than packs or shaders exports mods.
        var (subdir, defaultName) = _currentTab switch
        {
            ResourceTab.ResourcePacks => ("resourcepacks", "manifest-resourcepacks.json"),
            ResourceTab.Shaders => ("shaderpacks", "manifest-shaders.json"),
            _ => ("mods", "manifest-mods.json"),
        };

        var picker = StorageProvider;
        var saved = await picker.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = "Экспорт манифеста",
            SuggestedFileName = defaultName,
            DefaultExtension = "json",
            FileTypeChoices = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType("JSON") { Patterns = new[] { "*.json" } }
            }
        });
        if (saved == null) return;

        var dir = Path.Combine(_instDir, subdir);
        Directory.CreateDirectory(dir);

        // Files are hashed one after another. A file that fails to hash is logged and left out of
        // the manifest, without ending the export.
        var entries = new List<Dictionary<string, object?>>();
        foreach (var f in new DirectoryInfo(dir).EnumerateFiles())
        {
            var name = f.Name;
            // Disabled mods are skipped. Mods must be .jar files, while packs and shaders must be
            // .zip files.
            if (name.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase)) continue;
            if (subdir == "mods" && !name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)) continue;
            if (subdir != "mods" && !name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                var hash = await HashUtil.ComputeAsync(f.FullName, "sha512");
                entries.Add(new Dictionary<string, object?>
                {
                    ["filename"] = f.Name,
                    ["size"] = f.Length,
                    ["sha512"] = hash
                });
            }
            catch (Exception ex) { LogService.Log("[Resources] hash: " + ex.Message); }
        }

        // The list goes under "mods" for every tab. "generated" holds the UTC time in round-trip
        // ("o") format.
        var manifest = new { generated = DateTime.UtcNow.ToString("o"), mods = entries };
        try
        {
            var json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(saved.Path.LocalPath, json);
            await Dialogs.InfoAsync(this, "IxteBex", $"Экспортировано {entries.Count} файл(ов).");
        }
        catch (Exception ex)
        {
            await Dialogs.ErrorAsync(this, "IxteBex", "Не удалось сохранить манифест:\n" + ex.Message);
        }
    }

    private async void BtnImportManifest_Click(object? sender, RoutedEventArgs e)
    {
        // Reads a manifest and downloads each entry into the current tab's subfolder. Failures are
        // logged per entry, and a final count of installed entries is shown.
        string subdir = _currentTab switch
        {
            ResourceTab.ResourcePacks => "resourcepacks",
            ResourceTab.Shaders => "shaderpacks",
            _ => "mods",
        };
        var picker = StorageProvider;
        var files = await picker.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Импорт манифеста",
            AllowMultiple = false,
            FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("JSON") { Patterns = new[] { "*.json" } } }
        });
        if (files.Count == 0) return;

        RemoteManifest? manifest;
        // Файл, который не читается, считается невалидным манифестом, как и битый JSON.
        try { manifest = JsonSerializer.Deserialize<RemoteManifest>(await File.ReadAllTextAsync(files[0].Path.LocalPath), Json.CaseInsensitive); }
        catch { manifest = null; }
        // Entries are needed for the import to proceed. A missing, unreadable, malformed or empty
        // manifest all give the same warning.
        if (manifest?.Mods == null || manifest.Mods.Count == 0)
        {
            await Dialogs.WarnAsync(this, "IxteBex", "Манифест пуст или невалиден.");
            return;
        }

        var dir = Path.Combine(_instDir, subdir);
        Directory.CreateDirectory(dir);
        int installed = 0;
        foreach (var mod in manifest.Mods)
        {
            try
            {
                // Names that would resolve outside the target folder are rejected. The exception
                // lands in the per-entry catch and is logged.
                var dest = ResolveInside(dir, mod.Filename)
                    ?? throw new Exception("Недопустимое имя файла");
                // Entries with a URL, or with a Modrinth source plus version id, are fetched from
                // there. Files written by this window's export carry only filename, size and
                // sha512, and are fetched from the catalogue version that holds that hash.
                if (!string.IsNullOrEmpty(mod.ModrinthUrl))
                {
                    await Downloader.DownloadAsync(mod.ModrinthUrl!, dest);
                    if (!string.IsNullOrEmpty(mod.Sha512))
                    {
                        var got = await HashUtil.ComputeAsync(dest, "sha512");
                        // The hash is compared ignoring case, so upper- and lower-case hex strings
                        // are treated as equal. A file that fails is removed again.
                        if (!string.Equals(got, mod.Sha512, StringComparison.OrdinalIgnoreCase))
                        {
                            File.Delete(dest);
                            throw new Exception("Хеш не совпал");
                        }
                    }
                    installed++;
                }
                else if (mod.Source == "modrinth" && !string.IsNullOrEmpty(mod.ModrinthVersionId))
                {
                    var v = await ModrinthService.GetVersionAsync(mod.ModrinthVersionId!);
                    if (v == null) continue;
                    // The primary file of the version is preferred, otherwise the first file in
                    // the list.
                    var file = v.Files.FirstOrDefault(f => f.Primary) ?? v.Files.First();
                    if (file == null) continue;
                    await ModrinthService.DownloadFileAsync(file, dest);
                    installed++;
                }
                else if (!string.IsNullOrEmpty(mod.Sha512))
                {
                    // An entry the catalogue does not know is logged and not counted.
                    var file = (await ModrinthService.GetVersionsByHashesAsync(new[] { mod.Sha512! })).Values
                        .SelectMany(v => v.Files)
                        .FirstOrDefault(f => string.Equals(f.Hashes.GetValueOrDefault("sha512"), mod.Sha512, StringComparison.OrdinalIgnoreCase))
                        ?? throw new Exception("Нет в каталоге Modrinth");
                    await ModrinthService.DownloadFileAsync(file, dest);
                    installed++;
                }
            }
            catch (Exception ex) { LogService.Log("[Manifest] " + mod.Filename + ": " + ex.Message); }
        }
        // An entry with no URL, no Modrinth version id and no hash fits none of the branches and
        // is skipped without being counted, so the shown count can be lower than the total.
        await Dialogs.InfoAsync(this, "IxteBex", $"Импортировано {installed} из {manifest.Mods.Count} файл(ов).");
        LoadCurrentTab();
    }

    // ---------- Mods ----------

    private void LoadMods()
    {
        // Lists *.jar and *.jar.disabled files in "mods". Each row carries the name and version
        // parsed from the filename, plus an enable checkbox.
        LblListTitle.Text = "Моды";
        var dir = Path.Combine(_instDir, "mods");
        Directory.CreateDirectory(dir);
        HeaderGrid.ColumnDefinitions = new ColumnDefinitions("30,46,*,150,150");
        AddHeader("", 0); AddHeader("", 1); AddHeader("Имя", 2); AddHeader("Версия", 3); AddHeader("Изменён", 4);

        var jars = new List<(FileInfo File, bool Enabled)>();
        foreach (var f in new DirectoryInfo(dir).EnumerateFiles())
        {
            // For "foo.jar.disabled", enabled is false and the stem is "foo.jar". Files that are
            // not jars in either form are skipped.
            bool enabled = !f.Name.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase);
            string stem = enabled ? f.Name : f.Name[..^".disabled".Length];
            if (!stem.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)) continue;
            jars.Add((f, enabled));
        }
        // Sorting by the on-disk name means disabled mods sort by their full name including the
        // ".disabled" suffix.
        jars.Sort((a, b) => string.Compare(a.File.Name, b.File.Name, StringComparison.OrdinalIgnoreCase));

        foreach (var (f, enabled) in jars)
        {
            string stem = enabled ? f.Name : f.Name[..^".disabled".Length];
            var (modName, version) = ParseModFilename(stem);
            // Key is the enabled-form name, so toggling a mod does not change its key. RealName
            // follows the actual file and is what the index lookup uses.
            var row = new Row
            {
                Key = stem,
                RealName = f.Name,
                FilePath = f.FullName,
                DisplayName = modName,
                Subtitle = version,
                Enabled = enabled,
                DateText = f.LastWriteTime.ToString("dd.MM.yyyy HH:mm"),
                SearchText = (modName + " " + version + " " + f.Name).ToLowerInvariant()
            };
            row.Control = BuildModRow(row);
            _rows.Add(row);
            ListPanel.Children.Add(row.Control);
        }
        LblListSubtitle.Text = _serverMode
            ? $"{jars.Count} установлено · моды управляются сервером"
            : $"{jars.Count} установлено";
        // Names, versions and icons are filled in later from the index, without blocking the list.
        _ = EnrichModsAsync(dir, _rows);
    }

    /// <summary>
    /// Refreshes the installed-files index for the folder, adds catalogue data when possible, then
    /// updates the names, versions and icons of matching rows on the UI thread.
    /// </summary>
    private async Task EnrichModsAsync(string dir, List<Row> rows)
    {
        try
        {
            // The file patterns follow the current tab: jars and disabled jars for mods, and zips
            // otherwise.
            var pattern = _currentTab == ResourceTab.Mods ? new[] { "*.jar", "*.jar.disabled" } : new[] { "*.zip" };
            var index = await InstalledModsIndex.RefreshAsync(dir, pattern);
            // A failure to reach the catalogue is logged, but the local index is still applied to
            // the rows.
            try { await InstalledModsIndex.EnrichFromModrinthAsync(dir, index); }
            catch (Exception ex) { LogService.Log("[Resources] EnrichFromModrinth: " + ex.Message); }

            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                foreach (var r in rows)
                {
                    // Rows are matched to index entries by their on-disk name. Fields that are
                    // empty in the index leave the row as it is.
                    if (!index.TryGetValue(r.RealName, out var info)) continue;
                    if (!string.IsNullOrEmpty(info.Title) && r.NameTb != null)
                        r.NameTb.Text = info.Title;
                    if (!string.IsNullOrEmpty(info.VersionNumber) && r.SubTb != null)
                        r.SubTb.Text = info.VersionNumber;
                    if (!string.IsNullOrEmpty(info.IconUrl))
                        _ = LoadRowIconAsync(r, info.IconUrl!);
                }
            });
        }
        catch (Exception ex)
        {
            LogService.Log($"[Resources] Enrich: {ex}");
        }
    }

    /// <summary>
    /// Gets a local cached copy of the icon, then swaps it into the row's image slot on the UI
    /// thread. A failed download or decode leaves the placeholder showing.
    /// </summary>
    private async Task LoadRowIconAsync(Row r, string iconUrl)
    {
        var path = await ModrinthService.EnsureIconCachedAsync(iconUrl);
        if (path == null) return;
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            try
            {
                var bmp = new Bitmap(path);
                if (r.IconImg != null)
                {
                    r.IconImg.Source = bmp;
                    r.IconImg.IsVisible = true;
                }
                if (r.IconPlaceholder != null) r.IconPlaceholder.IsVisible = false;
            }
            catch (Exception ex) { LogService.Log("[Resources] Bitmap: " + ex.Message); }
        });
    }

    /// <summary>
    /// Mod row layout: enable checkbox, icon slot, name, version and date, in columns matching the
    /// LoadMods header.
    /// </summary>
    private Border BuildModRow(Row r)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("30,46,*,150,150") };
        var chk = new CheckBox { IsChecked = r.Enabled, VerticalAlignment = VerticalAlignment.Center, Tag = r.Key };
        chk.IsEnabled = !_serverMode;
        // The handler returns at once while _chkSuppress is set, so changes made by code do not
        // start another toggle.
        chk.IsCheckedChanged += (_, _) =>
        {
            if (_chkSuppress) return;
            ToggleMod(r, chk);
        };
        Grid.SetColumn(chk, 0);
        g.Children.Add(chk);

        var iconBorder = BuildIconSlot(r, FirstLetters(r.DisplayName));
        Grid.SetColumn(iconBorder, 1);
        g.Children.Add(iconBorder);

        var name = new TextBlock { Text = r.DisplayName, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        r.NameTb = name;
        Grid.SetColumn(name, 2);
        g.Children.Add(name);

        var ver = new TextBlock { Text = r.Subtitle, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("Subtext"), FontSize = 12 };
        r.SubTb = ver;
        Grid.SetColumn(ver, 3); g.Children.Add(ver);

        var date = new TextBlock { Text = r.DateText, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("Subtext"), FontSize = 12 };
        Grid.SetColumn(date, 4); g.Children.Add(date);

        return MakeRowBorder(g, r);
    }

    // Toggle: rename <name> <-> <name>.disabled, instead of deleting
    private void ToggleMod(Row r, CheckBox chk)
    {
        // Renames the mod's file between its enabled and ".disabled" form, then syncs the checkbox
        // to the state that results. The row's path, name and flag are updated in place, without a
        // reload.
        if (_serverMode) return;
        try
        {
            var origPath = Path.Combine(_instDir, "mods", r.Key);
            var disabledPath = origPath + ".disabled";
            // A move happens only when exactly one of the two forms exists. If both or neither
            // exist, nothing is renamed and the checkbox is reset to the row's current state.
            if (File.Exists(origPath) && !File.Exists(disabledPath))
            {
                File.Move(origPath, disabledPath);
                r.FilePath = disabledPath;
                r.RealName = Path.GetFileName(disabledPath);
                r.Enabled = false;
            }
            else if (File.Exists(disabledPath) && !File.Exists(origPath))
            {
                File.Move(disabledPath, origPath);
                r.FilePath = origPath;
                r.RealName = Path.GetFileName(origPath);
                r.Enabled = true;
            }
            // The suppress flag is raised before IsChecked is changed, so the change handler
            // ignores this update. The finally block always lowers it again.
            _chkSuppress = true;
            chk.IsChecked = r.Enabled;
        }
        catch (Exception ex)
        {
            LogService.Log("[Resources] toggle mod: " + ex.Message);
            _chkSuppress = true;
            // On failure, the checkbox is flipped back so it does not show a state the file never
            // reached.
            chk.IsChecked = !chk.IsChecked;
        }
        finally { _chkSuppress = false; }
    }

    // Action button: enable/disable selected mods (multi-select)
    private void BtnToggleMod_Click(object? sender, RoutedEventArgs e)
    {
        // The selection version of the toggle: each selected mod is renamed between its two forms
        // by the same rule, and the list is then rebuilt instead of patched.
        if (_selectedKeys.Count == 0) return;
        var modsDir = Path.Combine(_instDir, "mods");
        foreach (var key in _selectedKeys.ToList())
        {
            var orig = Path.Combine(modsDir, key);
            var disabled = orig + ".disabled";
            try
            {
                if (File.Exists(orig) && !File.Exists(disabled))
                    File.Move(orig, disabled);
                else if (File.Exists(disabled) && !File.Exists(orig))
                    File.Move(disabled, orig);
            }
            catch (Exception ex) { LogService.Log("[Resources] toggle mod " + key + ": " + ex.Message); }
        }
        LoadCurrentTab();
    }

    /// <summary>
    /// Lets the user pick jar files and copies them into "mods". Existing files with the same name
    /// are overwritten.
    /// </summary>
    private async void BtnAddModFile_Click(object? sender, RoutedEventArgs e)
    {
        var picker = StorageProvider;
        var files = await picker.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Добавить мод",
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType("Minecraft-мод (*.jar)") { Patterns = new[] { "*.jar" } }
            }
        });
        if (files.Count == 0) return;
        var modsDir = Path.Combine(_instDir, "mods");
        Directory.CreateDirectory(modsDir);
        foreach (var f in files)
        {
            try
            {
                var dest = Path.Combine(modsDir, Path.GetFileName(f.Name));
                File.Copy(f.Path.LocalPath, dest, overwrite: true);
            }
            catch (Exception ex) { LogService.Log("[Resources] copy: " + ex.Message); }
        }
        LoadCurrentTab();
    }

    /// <summary>
    /// Deletes the selected mods in both their enabled and ".disabled" forms, whichever exist, then
    /// drops both names from the index.
    /// </summary>
    private void BtnDeleteMod_Click(object? sender, RoutedEventArgs e)
    {
        if (_selectedKeys.Count == 0) return;
        var modsDir = Path.Combine(_instDir, "mods");
        var removedNames = new List<string>();
        foreach (var key in _selectedKeys.ToList())
        {
            var orig = Path.Combine(modsDir, key);
            var disabled = orig + ".disabled";
            try { if (File.Exists(orig)) File.Delete(orig); } catch { }
            try { if (File.Exists(disabled)) File.Delete(disabled); } catch { }
            // Both names are reported to the index whether or not each file existed, so no stale
            // entry remains for either form.
            removedNames.Add(Path.GetFileName(orig));
            removedNames.Add(Path.GetFileName(disabled));
        }
        _ = InstalledModsIndex.RemoveAsync(modsDir, removedNames);
        LoadCurrentTab();
    }

    private void BtnOpenModsFolder_Click(object? sender, RoutedEventArgs e) => OpenFolder("mods");

    /// <summary>
    /// Opens the catalogue search for the current tab's resource kind, then reloads the list once
    /// the dialog closes, so new downloads appear.
    /// </summary>
    private async void BtnDownloadMods_Click(object? sender, RoutedEventArgs e)
    {
        var kind = _currentTab switch
        {
            ResourceTab.ResourcePacks => "resourcepack",
            ResourceTab.Shaders => "shader",
            _ => "mod",
        };
        // The loader filter applies only to mods. Packs and shaders are searched without it.
        string? loader = kind == "mod" ? _loader : null;
        var dlg = new ModrinthSearchWindow(_instDir, _gameVersion, loader, kind, _serverMode);
        await dlg.ShowDialog(this);
        LoadCurrentTab();
    }

    /// <summary>
    /// Hashes every file in the current tab's folder, asks the catalogue which ones have newer
    /// versions, lists them, and on confirmation downloads each update.
    /// </summary>
    private async void BtnCheckModUpdates_Click(object? sender, RoutedEventArgs e)
    {
        var (subdir, pattern, label) = _currentTab switch
        {
            ResourceTab.ResourcePacks => ("resourcepacks", "*.zip", "ресурспаков"),
            ResourceTab.Shaders => ("shaderpacks", "*.zip", "шейдеров"),
            _ => ("mods", "*.jar", "модов"),
        };

        var dir = Path.Combine(_instDir, subdir);
        if (!Directory.Exists(dir))
        {
            await Dialogs.InfoAsync(this, "IxteBex", $"Папка {subdir} пуста.");
            return;
        }

        // Build filename -> sha512 map
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only enabled files are checked, because the pattern does not match ".disabled" names.
        // The map ignores case in its keys. A file that fails to hash is logged and left out.
        foreach (var f in new DirectoryInfo(dir).EnumerateFiles(pattern))
        {
            try { hashes[f.Name] = await HashUtil.ComputeAsync(f.FullName, "sha512"); }
            catch (Exception ex) { LogService.Log($"[Modrinth] hash {f.Name}: " + ex.Message); }
        }
        if (hashes.Count == 0)
        {
            await Dialogs.InfoAsync(this, "IxteBex", $"Нет {label} для проверки.");
            return;
        }

        // A status text is shown in the subtitle while the check runs; the reload at the end
        // restores the normal text.
        LblListSubtitle.Text = "Проверка обновлений...";

        try
        {
            // As in the catalogue window, the loader filters only mods.
            var updates = await ModrinthService.CheckUpdatesAsync(hashes, _gameVersion, subdir == "mods" ? _loader : null);
            if (updates.Count == 0)
            {
                await Dialogs.InfoAsync(this, "IxteBex", $"Все {label} актуальны.");
                LoadCurrentTab();
                return;
            }

            var msg = $"Доступны обновления для {updates.Count} {label}:\n\n";
            // The confirmation lists at most 15 updates, showing each old filename next to the new
            // one.
            foreach (var kv in updates.Take(15))
            {
                var filename = kv.Key;
                var v = kv.Value;
                var file = v.Files.FirstOrDefault(f => f.Primary) ?? v.Files.First();
                msg += $"• {filename}  →  {file.Filename}\n";
            }

            var confirm = await Dialogs.ConfirmAsync(this, "IxteBex", msg + "\nОбновить сейчас?");
            if (!confirm)
            {
                LoadCurrentTab();
                return;
            }

            int updated = 0, failed = 0;
            foreach (var kv in updates)
            {
                var oldFilename = kv.Key;
                var v = kv.Value;
                var newFile = v.Files.FirstOrDefault(f => f.Primary) ?? v.Files.First();
                // An update with no file to download counts as a failure, and the next update is
                // tried.
                if (newFile == null) { failed++; continue; }

                var oldPath = Path.Combine(dir, oldFilename);
                // The catalogue-provided filename must stay inside the folder; otherwise that
                // update is refused and counted as failed.
                var newPath = ResolveInside(dir, newFile.Filename);
                if (newPath == null)
                {
                    failed++;
                    LogService.Log("[Modrinth] update " + oldFilename + ": недопустимое имя файла " + newFile.Filename);
                    continue;
                }
                // The download goes to a ".tmp" file next to the final name, so a failure leaves
                // the installed file untouched.
                var tmpPath = newPath + ".tmp";

                // 1) download into temp file first
                try
                {
                    await ModrinthService.DownloadFileAsync(newFile, tmpPath);

                    // verify hash if provided
                    if (newFile.Hashes.TryGetValue("sha512", out var expected) && !string.IsNullOrEmpty(expected))
                    {
                        var actual = await HashUtil.ComputeAsync(tmpPath, "sha512");
                        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                            throw new Exception("Хеш не совпал после скачивания");
                    }

                    // 2) move temp into final place, then delete old. An old name that differs
                    // only in case may be the same file on disk, so that one goes before the move.
                    if (oldPath != newPath && string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
                        try { if (File.Exists(oldPath)) File.Delete(oldPath); } catch { }
                    // When the new name differs from the old one and a file with the new name
                    // already exists, that file is removed first.
                    if (!string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase) && File.Exists(newPath))
                    {
                        try { File.Delete(newPath); } catch { }
                    }
                    // The update is downloaded to newPath + ".tmp" and hash-checked before
                    // anything existing is touched. The temp file only replaces the target once
                    // those steps succeed, and the old file goes only after that.
                    File.Move(tmpPath, newPath, overwrite: true);
                    if (!string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
                        try { if (File.Exists(oldPath)) File.Delete(oldPath); } catch { }
                    updated++;
                }
                catch (Exception ex)
                {
                    // Any error in download, hash check or move counts as a failure for this file
                    // only, and the loop continues with the next update.
                    failed++;
                    // Clean up partial temp file — old file stays intact
                    try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
                    LogService.Log("[Modrinth] update " + oldFilename + ": " + ex.Message);
                }
            }

            // The final message shows updated against total, and adds a failure count when there
            // was one.
            var resultMsg = $"Обновлено {updated} из {updates.Count}.";
            if (failed > 0) resultMsg += $"\nОшибок: {failed} (старые файлы не тронуты).";
            await Dialogs.InfoAsync(this, "IxteBex", resultMsg);
        }
        catch (Exception ex)
        {
            await Dialogs.ErrorAsync(this, "IxteBex", "Не удалось проверить обновления:\n" + ex.Message);
        }
        LoadCurrentTab();
    }

    // ---------- Servers ----------

    private int SelectedServerIndex()
    {
        // Turns the single selected "srv:<n>" key back into an index into _servers. Returns -1 for
        // no single selection or an unparseable key.
        var key = SingleSelected();
        if (key == null || !key.StartsWith("srv:", StringComparison.Ordinal)) return -1;
        return int.TryParse(key.AsSpan(4), out var i) ? i : -1;
    }

    /// <summary>
    /// Writing is skipped when the list failed to load, so edits made after a failed read never
    /// overwrite the existing file.
    /// </summary>
    private void SaveServers() { if (!_serversUnread) ServersDat.Save(_instDir, _servers); }

    /// <summary>
    /// Adds the server from the edit dialog to the end of the list, saves, and reloads. A cancelled
    /// dialog leaves everything unchanged.
    /// </summary>
    private async void BtnAddServer_Click(object? sender, RoutedEventArgs e)
    {
        var dlg = new ServerEditDialog(null);
        await dlg.ShowDialog(this);
        if (dlg.Result == null) return;
        _servers.Add(dlg.Result);
        SaveServers();
        LoadCurrentTab();
    }

    private async void BtnEditServer_Click(object? sender, RoutedEventArgs e)
    {
        var idx = SelectedServerIndex();
        // The index is checked against the list again, because it comes from a parsed row key.
        if (idx < 0 || idx >= _servers.Count) return;
        var dlg = new ServerEditDialog(_servers[idx]);
        await dlg.ShowDialog(this);
        if (dlg.Result == null) return;
        // The edited entry replaces the old one at the same position, so the list order is kept.
        _servers[idx] = dlg.Result;
        SaveServers();
        LoadCurrentTab();
    }

    /// <summary>
    /// Requests a connection to the selected server, then closes this window.
    /// </summary>
    private void BtnConnectServer_Click(object? sender, RoutedEventArgs e)
    {
        var idx = SelectedServerIndex();
        if (idx < 0 || idx >= _servers.Count) return;
        PendingConnect.Request(_servers[idx].Ip);
        Close();
    }

    /// <summary>
    /// Removes every selected server after confirmation. Keys that do not parse or are out of range
    /// are dropped.
    /// </summary>
    private async void BtnDeleteServer_Click(object? sender, RoutedEventArgs e)
    {
        if (_selectedKeys.Count == 0) return;
        // Indices are sorted from high to low, so each RemoveAt leaves the lower indices still to
        // remove in place. For example, deleting 1 and 3 removes 3 first, then 1.
        var indices = _selectedKeys
            .Select(k => int.TryParse(k.AsSpan(4), out var i) ? i : -1)
            .Where(i => i >= 0 && i < _servers.Count)
            .OrderByDescending(i => i)
            .ToList();
        if (indices.Count == 0) return;
        // The confirmation lists names in ascending order, even though the removal runs in
        // descending order.
        var names = string.Join(", ", indices.OrderBy(i => i).Select(i => "«" + _servers[i].Name + "»"));
        var ok = await Dialogs.ConfirmAsync(this, "IxteBex", $"Удалить {indices.Count} сервер(ов): {names}?");
        if (!ok) return;
        foreach (var i in indices) _servers.RemoveAt(i);
        SaveServers();
        LoadCurrentTab();
    }

    /// <summary>
    /// Puts the selected screenshot on the clipboard as a decoded bitmap and, when the storage
    /// provider can resolve the path, as a file as well.
    /// </summary>
    private async void BtnCopyScreenshot_Click(object? sender, RoutedEventArgs e)
    {
        var key = SingleSelected();
        if (key == null) return;
        var path = Path.Combine(_instDir, "screenshots", key);
        if (!File.Exists(path)) { await Dialogs.WarnAsync(this, "IxteBex", "Файл не найден."); return; }
        try
        {
            using var fs = File.OpenRead(path);
            var bmp = new Bitmap(fs);
            var clip = Clipboard;
            // Some platforms offer no clipboard. That case gives a warning instead of an
            // exception.
            if (clip == null) { await Dialogs.WarnAsync(this, "IxteBex", "Буфер обмена недоступен."); return; }
            var item = new DataTransferItem();
            // The clipboard receives both the decoded bitmap and the file, so image targets
            // and file targets can each paste it.
            item.SetBitmap(bmp);
            var file = await StorageProvider.TryGetFileFromPathAsync(new Uri(path));
            if (file != null) item.SetFile(file);
            var data = new DataTransfer();
            data.Add(item);
            await clip.SetDataAsync(data);
            await Dialogs.InfoAsync(this, "IxteBex", "Скриншот скопирован в буфер обмена.");
        }
        catch (Exception ex) { await Dialogs.ErrorAsync(this, "IxteBex", "Не удалось скопировать:\n" + ex.Message); }
    }

    /// <summary>
    /// Screenshots reuse the shared file deletion, which also passes the removed names to the
    /// installed-files index for this folder.
    /// </summary>
    private void BtnDeleteScreenshot_Click(object? sender, RoutedEventArgs e) => DeleteSelectedFilesFrom("screenshots");
    private void BtnOpenScreenshotsFolder_Click(object? sender, RoutedEventArgs e) => OpenFolder("screenshots");
}
