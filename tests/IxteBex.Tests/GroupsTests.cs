/*
 * Drives the group picker dialog and GroupsService together. Groups are created through the
 * dialog's parent combo box and name box, renamed through a text prompt, picked and assigned, then
 * deleted, and each step is checked against the service. The helpers find controls by name and
 * list entries by their displayed text, so the checks follow the dialog's Russian labels. A second
 * test uses the service alone to check that no group can sit under a subgroup.
 */
using Avalonia.Controls;
using IxteBex.Core;
using Xunit;

namespace IxteBex.Tests;

public class GroupsTests
{
    static GroupPickerDialog Open(string key)
    {
        var d = new GroupPickerDialog(key, "Сборка");
        d.Show();
        return d;
    }

    static void Create(GroupPickerDialog d, string name, string parentText)
    {
        var parent = d.FindControl<ComboBox>("CmbParent")!;
        // Parent choices are matched by their exact displayed text, such as the top-level entry or
        // «В группе «name»».
        parent.SelectedItem = parent.Items.First(i => i!.ToString() == parentText);
        d.FindControl<TextBox>("TxtNewName")!.Text = name;
        Ui.Click(Ui.Btn(d, "+ Создать"));
    }

    static void Select(GroupPickerDialog d, string name)
    {
        var list = d.FindControl<ListBox>("LstGroups")!;
        // EndsWith lets a list entry carry text before the group's name.
        list.SelectedItem = list.Items.First(i => i!.ToString()!.EndsWith(name));
    }

    static GroupDefinition Group(string name) => GroupsService.All.Single(g => g.Name == name);

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void GroupPickerCreatesNestsRenamesAssignsDeletes()
    {
        // Six hex digits keep the names and the key unique, since the groups file persists across
        // tests.
        var n = Guid.NewGuid().ToString("N")[..6];
        var key = GroupsService.MakeKey("local", "pack-" + n);
        var d = Open(key);
        Create(d, "Top " + n, "— верхний уровень —");
        Create(d, "Sub " + n, $"В группе «Top {n}»");
        var top = Group("Top " + n);
        var sub = Group("Sub " + n);
        Assert.Equal((null, top.Id), (top.ParentId, sub.ParentId));

        // Rename acts on the dialog's current group, which after the last create is Sub, as the
        // name check below confirms.
        Ui.Click(d.FindControl<Button>("BtnRename")!);
        var prompt = Ui.Dialog<TextPromptDialog>(d);
        prompt.FindControl<TextBox>("TxtValue")!.Text = "Renamed " + n;
        Ui.Click(Ui.Btn(prompt, "OK"));
        Assert.Equal("Renamed " + n, GroupsService.Get(sub.Id)!.Name);

        // OK hands back the selected group, which the caller assigns.
        Select(d, "Renamed " + n);
        Ui.Click(Ui.Btn(d, "OK"));
        // The dialog only reports SelectedGroupId, and the assignment is stored here by hand, as a
        // caller would do it.
        GroupsService.Assign(key, d.SelectedGroupId!);
        Assert.Equal(sub.Id, GroupsService.GetGroupId(key));

        // Deleting the parent lifts the subgroup to the top; deleting that clears the assignment.
        d = Open(key);
        // Reopening the dialog preselects the group the key is assigned to.
        Assert.EndsWith("Renamed " + n, d.FindControl<ListBox>("LstGroups")!.SelectedItem!.ToString());
        Select(d, "Top " + n);
        Ui.Click(d.FindControl<Button>("BtnDelete")!);
        Assert.Null(GroupsService.Get(top.Id));
        // Deleting a parent keeps its child and sets the child's ParentId to null.
        Assert.Null(GroupsService.Get(sub.Id)!.ParentId);
        Select(d, "Renamed " + n);
        Ui.Click(d.FindControl<Button>("BtnDelete")!);
        // Once the assigned group is gone, the key falls back to the local default group.
        Assert.Equal(GroupsService.LocalDefaultId, GroupsService.GetGroupId(key));

        // A server item moved into the personal section stays there.
        var server = GroupsService.MakeKey("server", "srv-" + n);
        // A server key assigned to the local default keeps it instead of returning to the server
        // default.
        GroupsService.Assign(server, GroupsService.LocalDefaultId);
        Assert.Equal(GroupsService.LocalDefaultId, GroupsService.GetGroupId(server));

        // A groups file that does not read is left as it is (it is read once a run; the test reads it again).
        var path = Path.Combine(Constants.LauncherDir, "groups.json");
        var cache = typeof(GroupsService).GetField("_cache", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        // A trailing x makes the JSON unreadable.
        File.AppendAllText(path, "x");
        var damaged = File.ReadAllText(path);
        // Clearing the private static cache makes the next call read the file again.
        cache.SetValue(null, null);
        GroupsService.Assign(key, GroupsService.ServerDefaultId);
        Assert.Equal(damaged, File.ReadAllText(path));
        // The file is restored by dropping the added x, and the cache is cleared again so later
        // tests read a good file.
        File.WriteAllText(path, damaged[..^1]);
        cache.SetValue(null, null);
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void NestingStopsAtTwoLevels()
    {
        var top = GroupsService.Create("Top")!;
        var sub = GroupsService.Create("Sub", top.Id)!;
        // The server default group counts as top level, so a group under it is allowed.
        var sub2 = GroupsService.Create("Sub2", GroupsService.ServerDefaultId)!;
        // A group under a subgroup would be a third level, so Create returns null.
        Assert.Null(GroupsService.Create("Deep", sub.Id));
        // Subgroups are deleted before their parent to remove every group this test made.
        foreach (var g in new[] { sub, sub2, top }) GroupsService.Delete(g.Id);
    }
}
