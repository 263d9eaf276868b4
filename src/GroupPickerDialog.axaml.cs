using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using IxteBex.Core;

namespace IxteBex;

/// <summary>
/// Диалог назначения группы сборке и управления группами.
/// <para>
/// КАК ПОЛЬЗОВАТЬСЯ (для начинающего): сверху список — группы, под ним —
/// поле создания и кнопки «Создать», «Переименовать» и «Удалить». Над полем
/// создания есть выпадающий список «куда»: можно вложить новую группу в другую
/// прямо сейчас. «Удалить» доступно только для ваших групп — системные
/// подразделы «Серверные»/«Личные» использовать можно, но удалить нельзя.
/// </para>
/// </summary>
public partial class GroupPickerDialog : Window
{
    private readonly string _itemKey;

    /// <summary>Выбранный id группы (или "" — без группы). Читайте после
    /// того как диалог закрылся по «OK»; иначе значение не задано.</summary>
    public string? SelectedGroupId { get; private set; }

    public GroupPickerDialog() : this("", "") { }

    public GroupPickerDialog(string itemKey, string itemName)
    {
        InitializeComponent();
        WindowChrome.EnableResize(this);
        _itemKey = itemKey;
        LblItemName.Text = itemName;

        LstGroups.SelectionChanged += (_, _) => UpdateDeleteButton();
        Reload();
    }

    // ------------------------------------------------------------------
    // ЗАГРУЗКА И ОТРИСОВКА
    // ------------------------------------------------------------------
    private void Reload()
    {
        string current = GroupsService.GetGroupId(_itemKey);

        LstGroups.Items.Clear();
        // Index 0 is always the "no group" row, so if the current group is not found the selection
        // falls back to it.
        int selectedIdx = 0;

        // Первая строка — явный «без группы», чтобы любой пользователь
        // мог отменить предыдущее назначение без перехода в менеджер.
        var noGroup = new GroupDefinition { Id = "", Name = "Без группы (раздел по умолчанию)" };
        var entries = new List<(GroupDefinition g, int depth)> { (noGroup, 0) };
        entries.AddRange(Flatten(GroupsService.All));

        for (int i = 0; i < entries.Count; i++)
        {
            var (g, depth) = entries[i];
            LstGroups.Items.Add(new GroupEntry(g, depth));
            // Если текущая группа — системный подраздел, подсвечиваем
            // строку «без группы».
            if (g.Id == current || (g.Id.Length == 0 && GroupsService.IsVirtual(current)))
            {
                selectedIdx = i;
            }
        }

        if (LstGroups.ItemCount > 0)
        {
            LstGroups.SelectedIndex = selectedIdx;
        }

        ReloadParents();
        UpdateDeleteButton();
    }

    private void ReloadParents()
    {
        CmbParent.Items.Clear();
        CmbParent.Items.Add(new ParentEntry(null, "— верхний уровень —"));

        // Подразделы: можно вложить и в собственный, и в системный.
        CmbParent.Items.Add(new ParentEntry(GroupsService.ServerDefaultId, "Подраздел «Серверные»"));
        CmbParent.Items.Add(new ParentEntry(GroupsService.LocalDefaultId, "Подраздел «Личные»"));

        // Only root-level groups are offered as parents. A null Id in the first entry means a new
        // group goes to the top level.
        foreach (var g in GroupsService.ChildrenOf(null))
        {
            CmbParent.Items.Add(new ParentEntry(g.Id, $"В группе «{g.Name}»"));
        }

        CmbParent.SelectedIndex = 0;
    }

    private void UpdateDeleteButton()
    {
        var sel = (LstGroups.SelectedItem as GroupEntry)?.Group;
        // «Без группы» (Id=="") и подразделы сюда не попадают.
        bool canDelete = sel is { Id.Length: > 0 } && !GroupsService.IsVirtual(sel.Id);
        BtnDelete.IsEnabled = canDelete;
        BtnRename.IsEnabled = canDelete;
    }

    /// <summary>
    /// Превращает дерево групп (родители по ParentId) в упорядоченный
    /// плоский список с отступом глубины для рисования в ListBox.
    /// Защищена от циклов: группа, которая уже где-то встречалась,
    /// второй раз не выводится (покрывает редкие вырожденные сохранения).
    /// </summary>
    private static List<(GroupDefinition g, int depth)> Flatten(IReadOnlyList<GroupDefinition> groups)
    {
        var result = new List<(GroupDefinition, int)>();
        var guard = new HashSet<string>(StringComparer.Ordinal);

        void walk(string? parent, int depth)
        {
            foreach (var g in groups.Where(x => string.Equals(x.ParentId, parent, StringComparison.Ordinal)))
            {
                // Add returns false for an Id already seen, so a cycle stops here and a duplicate
                // Id is shown only once.
                if (!guard.Add(g.Id))
                {
                    continue;
                }
                result.Add((g, depth));
                // Children are inserted right after their parent, depth first, so indentation
                // alone shows the tree.
                walk(g.Id, depth + 1);
            }
        }

        walk(null, 0);

        // Хвост — группы, чей родитель куда-то "потерялся" (например,
        // удалён вместе с веткой). Не теряем их: показываем в корне.
        foreach (var g in groups)
        {
            // The same guard is shared with the walk, so only groups the walk never reached are
            // added here, each at depth 0. For example, if A's parent is B and B's parent is A,
            // neither can be reached from the root, so both land in this tail.
            if (guard.Add(g.Id))
            {
                result.Add((g, 0));
            }
        }

        return result;
    }

    // ------------------------------------------------------------------
    // ДЕЙСТВИЯ
    // ------------------------------------------------------------------
    private async void BtnRename_Click(object? sender, RoutedEventArgs e)
    {
        var sel = (LstGroups.SelectedItem as GroupEntry)?.Group;
        if (sel is null || sel.Id.Length == 0 || GroupsService.IsVirtual(sel.Id))
        {
            return;
        }

        var dlg = new TextPromptDialog(
            "Переименовать группу", "Название группы", sel.Name);
        await dlg.ShowDialog(this);

        // A null or blank result counts as cancel, so Rename never receives an empty name.
        if (string.IsNullOrWhiteSpace(dlg.Result))
        {
            return; // пользователь отменил
        }
        GroupsService.Rename(sel.Id, dlg.Result);
        Reload();
    }

    // Окно без системной рамки: перетаскивание за заголовок запускаем
    // вручную по нажатию левой кнопки мыши.
    private void TitleBar_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            // Any exception from starting the drag is discarded inside the handler.
            try { BeginMoveDrag(e); } catch { }
        }
    }

    private void BtnMinimize_Click(object? sender, RoutedEventArgs e)
        => WindowState = WindowState.Minimized;

    private void BtnClose_Click(object? sender, RoutedEventArgs e) => Close();

    private void BtnCancel_Click(object? sender, RoutedEventArgs e) => Close();

    private void BtnCreate_Click(object? sender, RoutedEventArgs e)
    {
        string name = (TxtNewName.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }
        string? parent = (CmbParent.SelectedItem as ParentEntry)?.Id;
        var created = GroupsService.Create(name, parent);
        // When Create refuses, the typed name stays in the box so it can be edited. It is cleared
        // only on success.
        if (created is null)
        {
            return;
        }
        TxtNewName.Text = "";
        // Reload rebuilds the list and selects the item's current group. The loop below then
        // overrides that selection with the new group.
        Reload();

        // Выделяем только что созданную группу, чтобы было видно,
        // куда она встала (особенно при вложении в подгруппу).
        for (int i = 0; i < LstGroups.ItemCount; i++)
        {
            if (LstGroups.Items[i] is GroupEntry ge && ge.Group.Id == created.Id)
            {
                LstGroups.SelectedIndex = i;
                break;
            }
        }
    }

    private void BtnDelete_Click(object? sender, RoutedEventArgs e)
    {
        var sel = (LstGroups.SelectedItem as GroupEntry)?.Group;
        if (sel is null || sel.Id.Length == 0 || GroupsService.IsVirtual(sel.Id))
        {
            return;
        }
        GroupsService.Delete(sel.Id);
        Reload();
    }

    private void BtnOk_Click(object? sender, RoutedEventArgs e)
    {
        var sel = (LstGroups.SelectedItem as GroupEntry)?.Group;
        // With nothing selected, SelectedGroupId stays null, just as on Cancel. This differs from
        // "", which means "no group".
        if (sel is null)
        {
            Close();
            return;
        }
        SelectedGroupId = sel.Id; // "" — без группы
        Close();
    }

    // Пункт выпадающего списка выбора родительской группы.
    private sealed class ParentEntry
    {
        public string? Id { get; }
        public ParentEntry(string? id, string name) { Id = id; _name = name; }
        private readonly string _name;
        public override string ToString() => _name;
    }

    // Строка списка групп с визуальным отступом-глубиной.
    private sealed class GroupEntry
    {
        public GroupDefinition Group { get; }
        private readonly int _depth;
        public GroupEntry(GroupDefinition g, int depth) { Group = g; _depth = depth; }
        public override string ToString()
            => (_depth > 0 ? new string(' ', _depth * 3) + "↳ " : "") + Group.Name;
    }
}
