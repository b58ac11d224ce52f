/*
 * Drives the control panel's Form1 against an UpdateList.xml and one Details.XML written into a
 * fresh per-test windir. Each test writes the files, opens the form with Show, selects tree nodes
 * by index, and reads the tree, the details box and any message boxes through Support's reflection
 * and timer helpers. The extern alias keeps the control panel's assembly apart from the install
 * utility's, which the other test class references under its own alias. The tree is asserted right
 * after the form opens, so the files are always written before Open.
 */
extern alias ControlPanel;

using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Xunit;
using Form1 = ControlPanel::UpdatesControlPanel.Form1;

/// <summary>
/// The control panel over an UpdateList.xml and Details.XML made in the test's windir.
/// </summary>
public class ControlPanelTests
{
    /// <summary>
    /// This GUID names Fix A's entry and also its backup folder under BackupLocation; the "{2}" and
    /// "{3}" entries get no folder.
    /// </summary>
    const string Guid1 = "{11111111-1111-1111-1111-111111111111}";

    /// <summary>
    /// Fix A and Fix B differ only in the case of the product ("Server" and "server"), and the
    /// listing test expects both under one "Server (3.5)" node.
    /// </summary>
    static void WriteUpdateList()
    {
        // NewTestFolder makes only windir, so the update folder inside it is created here.
        Directory.CreateDirectory(Support.BackupLocation);
        File.WriteAllText(Path.Combine(Support.BackupLocation, "UpdateList.xml"),
            "<ROOT>" +
            "<Update GUID=\"" + Guid1 + "\"><Name>Fix A</Name><Product>Server</Product><Version>3.5</Version><InstallDate>d1</InstallDate></Update>" +
            "<Update GUID=\"{2}\"><Name>Fix B</Name><Product>server</Product><Version>3.5</Version><InstallDate>d2</InstallDate></Update>" +
            "<Update GUID=\"{3}\"><Name>Fix C</Name><Product>Client</Product><Version>1.0</Version><InstallDate>d3</InstallDate></Update>" +
            "</ROOT>");
    }

    /// <summary>
    /// Fix A has one backed-up file: the installed copy holds "new", the backup "old".
    /// </summary>
    static string WriteDetails(string installedVersion)
    {
        // The installed copy lies outside windir; Details.XML records this full path as the
        // Install location.
        string installed = Path.Combine(Support.TestFolder, "installed");
        Directory.CreateDirectory(installed);
        File.WriteAllText(Path.Combine(installed, "a.txt"), "new");
        string update = Path.Combine(Support.BackupLocation, Guid1);
        Directory.CreateDirectory(Path.Combine(update, "g1"));
        File.WriteAllText(Path.Combine(update, "g1", "a.txt"), "old");
        // The Install TimeStamp is the live file's own last-write time in the same ToString form,
        // so the details show no timestamp conflict.
        string stamp = new FileInfo(Path.Combine(installed, "a.txt")).LastWriteTimeUtc.ToString();
        File.WriteAllText(Path.Combine(update, "Details.XML"),
            "<Updates><File FileName=\"a.txt\"><Backup Version=\"\" TimeStamp=\"t\" ProductVersion=\"\">g1</Backup>" +
            "<Install Version=\"" + installedVersion + "\" TimeStamp=\"" + stamp + "\" ProductVersion=\"\">" + installed + "</Install></File></Updates>");
        return installed;
    }

    /// <summary>
    /// Show returns at once, unlike ShowDialog, so the test keeps driving the open form; each test
    /// closes it at the end.
    /// </summary>
    static Form1 Open()
    {
        Form1 form = new Form1();
        form.Show();
        return form;
    }

    /// <summary>
    /// The control panel with Fix A selected, its file recorded as installed at that version.
    /// </summary>
    static Form1 OpenFixA(string installedVersion, out string installed)
    {
        // NewTestFolder comes first because it points windir at the new folder that the files and
        // the form both use.
        Support.NewTestFolder();
        WriteUpdateList();
        installed = WriteDetails(installedVersion);
        Form1 form = Open();
        // Nodes[0] is the "Updates" root, its first child the "Server (3.5)" group, and that
        // group's first child Fix A; setting SelectedNode fills the details box.
        Tree(form).SelectedNode = Tree(form).Nodes[0].Nodes[0].Nodes[0];
        return form;
    }

    /// <summary>
    /// Both helpers read private fields by name, so they must match Form1's field names.
    /// </summary>
    static TreeView Tree(Form1 form)
    {
        return Support.Get<TreeView>(form, "treeView1");
    }

    static RichTextBox Details(Form1 form)
    {
        return Support.Get<RichTextBox>(form, "txtDetails");
    }

    [Fact]
    public void ListsInstalledUpdatesGroupedByProductAndVersion()
    {
        Support.NewTestFolder();
        WriteUpdateList();
        Form1 form = Open();

        TreeNode root = Tree(form).Nodes[0];
        Assert.Equal("Updates", root.Text);
        // Groups appear in the order of first appearance in UpdateList.xml: Server before Client.
        Assert.Equal(new[] { "Server (3.5)", "Client (1.0)" }, root.Nodes.Cast<TreeNode>().Select(n => n.Text));
        Assert.Equal(new[] { "Fix A", "Fix B" }, root.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
        form.Close();
    }

    [Fact]
    public void ProductNodeListsItsUpdatesWithInstallDates()
    {
        Support.NewTestFolder();
        WriteUpdateList();
        Form1 form = Open();

        // Selecting a group rather than a single update lists its updates, ending in an empty
        // line, and leaves Uninstall disabled.
        Tree(form).SelectedNode = Tree(form).Nodes[0].Nodes[0];

        Assert.Equal(new[] { "Name = Fix A (Installed on d1)", "Name = Fix B (Installed on d2)", "" }, Details(form).Lines);
        Assert.False(Support.Get<Button>(form, "btnUninstall").Enabled);
        form.Close();
    }

    [Fact]
    public void UpdateDetailsMarkAVersionConflictAndAMissingFileInRed()
    {
        string installed;
        Form1 form = OpenFixA("9.9.9.9", out installed);

        RichTextBox details = Details(form);
        Assert.Contains("\t\tInstall location: " + installed, details.Lines);
        Assert.Contains("\t\tBackup location: g1", details.Lines);
        // Single also asserts that exactly one line carries the version conflict.
        string conflict = details.Lines.Single(l => l.EndsWith("(Version conflict)"));
        Assert.StartsWith("\t\tVersion: ", conflict);
        Assert.DoesNotContain(details.Lines, l => l.EndsWith("(Timestamp conflict)") || l.EndsWith("(Product version conflict)"));
        // Selecting the line's text makes SelectionColor report its colour.
        details.Select(details.Text.IndexOf(conflict), conflict.Length);
        Assert.Equal(Color.Red.ToArgb(), details.SelectionColor.ToArgb());
        Assert.True(Support.Get<Button>(form, "btnUninstall").Enabled);
        File.Delete(Path.Combine(installed, "a.txt"));
        // Selecting the root and then Fix A again forces a fresh selection, since reassigning the
        // node that is already selected raises no AfterSelect and the details would stay stale.
        Tree(form).SelectedNode = Tree(form).Nodes[0];
        Tree(form).SelectedNode = Tree(form).Nodes[0].Nodes[0].Nodes[0];
        string missing = details.Lines.Single(l => l.StartsWith("\t\tCannot find the file."));
        details.Select(details.Text.IndexOf(missing), missing.Length);
        Assert.Equal(Color.Red.ToArgb(), details.SelectionColor.ToArgb());
        form.Close();
    }

    [Fact]
    public void UninstallRestoresTheBackupAndForgetsTheUpdate()
    {
        string installed;
        Form1 form = OpenFixA("", out installed);

        // The one answer serves both boxes: "Yes" for the confirmation, then "OK" for the
        // completion notice.
        var messages = Support.Answering(f => Support.Click(f, "Yes") || Support.Click(f, "OK"),
            () => Support.Get<Button>(form, "btnUninstall").PerformClick());

        Assert.Equal(new[] { "Are sure want to uninstall this update?", "Uninstall completed" }, messages);
        Assert.Equal("old", File.ReadAllText(Path.Combine(installed, "a.txt")));
        // A finished uninstall removes the update's backup folder, its UpdateList entry and its
        // tree node.
        Assert.False(Directory.Exists(Path.Combine(Support.BackupLocation, Guid1)));
        XmlDocument list = new XmlDocument();
        list.Load(Path.Combine(Support.BackupLocation, "UpdateList.xml"));
        Assert.Equal(new[] { "{2}", "{3}" }, list.SelectNodes("/ROOT/Update/@GUID").Cast<XmlNode>().Select(n => n.Value));
        Assert.Equal(new[] { "Fix B" }, Tree(form).Nodes[0].Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
        form.Close();
    }

    [Fact]
    public void UninstallStopsWhereTheBackupIsMissingAndTheUserSaysNo()
    {
        string installed;
        Form1 form = OpenFixA("", out installed);
        string backup = Path.Combine(Support.BackupLocation, Guid1, "g1");
        File.Delete(Path.Combine(backup, "a.txt"));

        // Only the box titled "Uninstall" gets "Yes"; the missing-backup question gets "No", which
        // must leave everything as it was.
        var messages = Support.Answering(f => Support.Click(f, f.Text == "Uninstall" ? "Yes" : "No"),
            () => Support.Get<Button>(form, "btnUninstall").PerformClick());

        // The expected text joins m_BackupLocation directly to the GUID, so that field is expected
        // to end with a separator.
        Assert.Equal(new[] { "Are sure want to uninstall this update?", "Cannot find backup file 'a.txt' at '" + Support.Get<string>(form, "m_BackupLocation") + Guid1 + "\\g1' location.\r\nDo you want to continue?" }, messages);
        Assert.Equal("new", File.ReadAllText(Path.Combine(installed, "a.txt")));
        Assert.True(Directory.Exists(Path.Combine(Support.BackupLocation, Guid1)));
        Assert.Equal(new[] { "Fix A", "Fix B" }, Tree(form).Nodes[0].Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
        form.Close();
    }

    [Fact]
    public void UninstallWithNoUpdateSelectedReportsNothing()
    {
        Support.NewTestFolder();
        WriteUpdateList();
        Form1 form = Open();
        // The handler is called by reflection, which runs it whatever the button's Enabled state;
        // with nothing selected, the test expects only the confirmation and no completion message.
        Tree(form).SelectedNode = null;

        var messages = Support.Answering(f => Support.Click(f, "Yes") || Support.Click(f, "OK"),
            () => Support.Call(form, "btnUninstall_Click", null, System.EventArgs.Empty));

        Assert.Equal(new[] { "Are sure want to uninstall this update?" }, messages);
        form.Close();
    }
}
