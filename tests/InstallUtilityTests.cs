/*
 * Tests the install utility's frmMain by writing an UpdateInstall.XML into the program folder with
 * Support.WriteManifest and then invoking frmMain's private steps by reflection. CheckITWASVersion
 * and ReadXMLFile cover the product check and the queue of clsCommands steps, frmMain_Load and
 * btnInstall_Click cover a whole run, and the CommonOperation colouring helpers are called
 * directly. Message boxes, the licence form and the install log are answered by
 * Support.Answering's timer. Results are read from the queued steps, the form's text boxes and the
 * files left under the per-test windir, the product folders prepared once by Support, and the
 * registry.
 */
extern alias InstallUtility;

using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Xunit;
using clsCommands = InstallUtility::Updates_Install_Utility.clsCommands;
using CommonOperation = InstallUtility::Updates_Install_Utility.CommonOperation;
using frmInstallLog = InstallUtility::Updates_Install_Utility.frmInstallLog;
using frmLicense = InstallUtility::Updates_Install_Utility.frmLicense;
using frmMain = InstallUtility::Updates_Install_Utility.frmMain;

/// <summary>
/// The install utility as frmMain joins it: the manifest beside it, the stand-in products and
/// registry, the licence and the install log.
/// </summary>
public class InstallUtilityTests
{
    /// <summary>
    /// The product check confirms this name from the prepared registry and folders (bIsInstalled
    /// becomes true), while another name does not.
    /// </summary>
    const string Server = "Galleto Application Server";
    /// <summary>
    /// The manifest's GUID, which also names the update's backup folder under BackupLocation.
    /// </summary>
    const string Guid1 = "{AAAAAAAA-0000-0000-0000-000000000001}";

    /// <summary>
    /// The folder that WAS_INSTALL resolves to: "WAS_INSTALL\Bin" becomes Framework + "\Bin".
    /// </summary>
    static string Framework { get { return Path.Combine(Support.Products, "ArchestrA", "Framework"); } }

    /// <summary>
    /// The queue that ReadXMLFile fills, one clsCommands entry per step to run at install.
    /// </summary>
    static ArrayList Steps(frmMain form)
    {
        return Support.Get<ArrayList>(form, "m_arrCommands");
    }

    /// <summary>
    /// The product check, then the manifest read, as frmMain_Load runs them.
    /// </summary>
    static frmMain Read(string manifest)
    {
        frmMain form = new frmMain();
        // CheckITWASVersion runs first because it sets bIsInstalled, which ReadXMLFile consults:
        // with an unconfirmed product, GACUTIL and COMMONFILES_INSTALL queue nothing.
        Support.Call(form, "CheckITWASVersion", manifest);
        Support.Call(form, "ReadXMLFile", manifest);
        return form;
    }

    /// <summary>
    /// Loads frmMain, accepts or declines the licence and, when accepted, presses Install; returns
    /// the install log's text.
    /// </summary>
    static string Install(bool accept, Action<string> licence = null)
    {
        frmMain form = new frmMain();
        string log = null;
        // One answer function handles every modal window that opens during the load and the
        // install.
        Support.Answering(f =>
        {
            if (f is frmLicense)
            {
                // The licence text is captured before the click, while the dialog is still open.
                if (licence != null)
                    licence(Support.Get<RichTextBox>(f, "txtLicense").Text);
                return Support.Click(f, accept ? "I Accept" : "Cancel");
            }
            // The log is read on the tick where Close is enabled, which marks the end of the run,
            // and is then closed on that same tick.
            if (f is frmInstallLog && Support.Get<Button>(f, "btnClose").Enabled)
                log = Support.Get<RichTextBox>(f, "txtLog").Text;
            // Windows with a "Close" button get it; message boxes fall through to "OK".
            return Support.Click(f, "Close") || Support.Click(f, "OK");
        }, () =>
        {
            Support.Call(form, "frmMain_Load", null, EventArgs.Empty);
            // A declined licence skips btnInstall_Click, so no log window opens and the method
            // returns null.
            if (accept)
                Support.Call(form, "btnInstall_Click", null, EventArgs.Empty);
        });
        return log;
    }

    [Fact]
    public void WithoutAManifestItSaysSoAndCloses()
    {
        Support.NewTestFolder();
        frmMain form = new frmMain();

        var messages = Support.Answering(f => Support.Click(f, "OK"), () => Support.Call(form, "frmMain_Load", null, EventArgs.Empty));

        Assert.Equal(new[] { "Cannot find the UpdateInstall.XML file, installation cannot proceed." }, messages);
    }

    [Fact]
    public void AnotherInstalledVersionStopsTheInstall()
    {
        Support.NewTestFolder();
        // The prepared product is at 3.5.000, so asking for 3.5.001 fails the check before
        // anything is written under windir.
        Support.WriteManifest(Server, "3.5.001", Guid1, "<FILE COMMAND=\"WAS_INSTALL\">SampleLibrary.dll</FILE>");
        frmMain form = new frmMain();

        var messages = Support.Answering(f => Support.Click(f, "OK"), () => Support.Call(form, "frmMain_Load", null, EventArgs.Empty));

        Assert.Equal(new[] { Server + " 3.5.001 is not installed on this system, installation cannot proceed." }, messages);
        Assert.False(Directory.Exists(Support.BackupLocation));
    }

    /// <summary>
    /// An unrecognised product still passes the check and leaves bIsInstalled false: for example,
    /// ("Some Other Product", true, false).
    /// </summary>
    [Theory]
    [InlineData(Server, true, true)]
    [InlineData("Some Other Product", true, false)]
    public void ProductCheckConfirmsOnlyAProductItNames(string product, bool passes, bool confirmed)
    {
        Support.NewTestFolder();
        string manifest = Support.WriteManifest(product, "3.5.000", Guid1, "");
        frmMain form = new frmMain();

        Assert.Equal(passes, Support.Call(form, "CheckITWASVersion", manifest));
        Assert.Equal(confirmed, Support.Get<bool>(form, "bIsInstalled"));
    }

    [Fact]
    public void InTouchIsConfirmedOnlyWithItsInstallFolder()
    {
        Support.NewTestFolder();
        string manifest = Support.WriteManifest("InTouch", "10.5.000", Guid1, "");
        string folder = Path.Combine(Support.TestFolder, "InTouch");
        // This key goes into the registry folder that Support set up; the finally block removes it
        // so that later tests do not see it.
        Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Galleto\InTouch\Installation");
        key.SetValue("Version", "10.5.000");
        key.SetValue("InstallPath", folder);
        key.Close();
        try
        {
            // A fresh frmMain is used for each check, so the second result depends only on the
            // install folder now existing.
            Assert.False((bool)Support.Call(new frmMain(), "CheckITWASVersion", manifest));
            Directory.CreateDirectory(folder);
            Assert.True((bool)Support.Call(new frmMain(), "CheckITWASVersion", manifest));
        }
        finally
        {
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Galleto\InTouch");
        }
    }

    [Fact]
    public void InBatchVersionMatchesTheInstalledVersionByPrefix()
    {
        // The installed DisplayVersion is "9.0.100.1234"; "9.0.100" is a prefix of it and passes,
        // while "9.0.101" is not and fails.
        Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{5BD3FC58-64AE-4797-9AD3-3CBD168B8E6D}");
        key.SetValue("DisplayVersion", "9.0.100.1234");
        key.Close();
        frmMain form = new frmMain();

        Assert.True((bool)Support.Call(form, "CheckIBVer", "9.0.100"));
        Assert.False((bool)Support.Call(form, "CheckIBVer", "9.0.101"));
    }

    [Fact]
    public void RegistryKeywordsResolveToTheProductsFolders()
    {
        Support.NewTestFolder();
        frmMain form = Read(Support.WriteManifest(Server, "3.5.000", Guid1,
            "<FILE COMMAND=\"WAS_INSTALL\\Bin\">SampleLibrary.dll</FILE><FILE COMMAND=\"COMMONFILES_INSTALL\">SampleLibrary.dll</FILE>"));

        // WAS_INSTALL\Bin resolves with no trailing separator, while COMMONFILES_INSTALL gains
        // one; the expected strings mix Path.Combine's '/' with the backslashes that the code
        // joins.
        Assert.Equal(new[] { Framework + "\\Bin", Path.Combine(Support.Products, "ArchestrA", "Common Files") + "\\" },
            Steps(form).Cast<clsCommands>().Select(c => c.m_OldFilePath));
        Assert.All(Steps(form).Cast<clsCommands>(), c => Assert.Equal("COPY_FILE", c.m_CommandType));
        Assert.True(Support.Get<Button>(form, "btnInstall").Enabled);
    }

    [Fact]
    public void FileRepositoryGetsOneStepPerGalaxy()
    {
        Support.NewTestFolder();
        // FILEREPOSITORY_GALAXY expands to one step for each galaxy folder under FileRepository;
        // the paths are sorted so the assertion does not depend on the order in which the steps
        // are queued.
        frmMain form = Read(Support.WriteManifest(Server, "3.5.000", Guid1, "<FILE COMMAND=\"FILEREPOSITORY_GALAXY\\Bin\">SampleLibrary.dll</FILE>"));

        string repository = Path.Combine(Support.Products, "FileRepository");
        Assert.Equal(new[] { Path.Combine(repository, "Galaxy1") + "\\Bin\\", Path.Combine(repository, "Galaxy2") + "\\Bin\\" },
            Steps(form).Cast<clsCommands>().Select(c => c.m_OldFilePath).OrderBy(p => p));
    }

    [Fact]
    public void CommandIsQueuedWithItsName()
    {
        Support.NewTestFolder();
        frmMain form = Read(Support.WriteManifest("None", "1.0", Guid1, "<FILE COMMAND=\"COMMAND\" NAME=\"Say\">echo hi</FILE>"));

        clsCommands step = Steps(form).Cast<clsCommands>().Single();
        // For a COMMAND step, NAME becomes m_CommandName and the element text, the command line
        // itself, becomes m_FileName.
        Assert.Equal(new[] { "COMMAND", "Say", "echo hi" }, new[] { step.m_CommandType, step.m_CommandName, step.m_FileName });
    }

    [Theory]
    [InlineData(Server, 2)]
    [InlineData("Some Other Product", 0)]
    public void GacUtilAndCommonFilesWaitForAConfirmedProduct(string product, int steps)
    {
        Support.NewTestFolder();
        // With a confirmed product, both lines queue one step each (2); with an unconfirmed one
        // they queue none, Install stays disabled and no warning is shown.
        frmMain form = Read(Support.WriteManifest(product, "3.5.000", Guid1,
            "<FILE COMMAND=\"GACUTIL\">SampleLibrary.dll</FILE><FILE COMMAND=\"COMMONFILES_INSTALL\">SampleLibrary.dll</FILE>"));

        Assert.Equal(steps, Steps(form).Count);
        Assert.Equal(steps > 0, Support.Get<Button>(form, "btnInstall").Enabled);
        Assert.DoesNotContain("Warning", Support.Get<RichTextBox>(form, "txtPreReq").Text);
    }

    [Fact]
    public void MissingProductFolderWarnsAndQueuesNothing()
    {
        Support.NewTestFolder();
        // INTOUCH_INSTALL needs a product folder that the prepared products lack, so the file is
        // only warned about.
        frmMain form = Read(Support.WriteManifest(Server, "3.5.000", Guid1, "<FILE COMMAND=\"INTOUCH_INSTALL\">a.dll</FILE>"));

        Assert.Empty(Steps(form));
        Assert.Contains("Warning: InTouch is not installed on this system.  'a.dll' will not be installed on this system.",
            Support.Get<RichTextBox>(form, "txtPreReq").Text);
        Assert.False(Support.Get<Button>(form, "btnInstall").Enabled);
    }

    [Fact]
    public void PrerequisitesAndWarningsAreColoured()
    {
        Support.NewTestFolder();
        string manifest = Support.WriteManifest(Server, "3.5.000", Guid1, "<FILE COMMAND=\"INTOUCH_INSTALL\">a.dll</FILE>");
        // A prerequisite line prefixed "RED**" is shown red without the prefix, the following line
        // stays black, and the "Warning:" label turns blue.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("Test prerequisites", "RED**Stop the server\r\nThen install"));
        frmMain form = new frmMain();

        Support.Answering(f => Support.Click(f, "I Accept"), () => Support.Call(form, "frmMain_Load", null, EventArgs.Empty));

        RichTextBox box = Support.Get<RichTextBox>(form, "txtPreReq");
        Assert.Equal("Stop the server", box.Lines[0]);
        box.Select(0, box.Lines[0].Length);
        Assert.Equal(System.Drawing.Color.Red.ToArgb(), box.SelectionColor.ToArgb());
        box.Select(box.Text.IndexOf("Warning: InTouch"), "Warning:".Length);
        Assert.Equal(System.Drawing.Color.Blue.ToArgb(), box.SelectionColor.ToArgb());
        box.Select(box.Text.IndexOf("Then install"), "Then install".Length);
        Assert.Equal(System.Drawing.Color.Black.ToArgb(), box.SelectionColor.ToArgb());
    }

    [Fact]
    public void ALeadingCommandIsColouredOverItsOwnLengthBesideAMiddleCommand()
    {
        RichTextBox box = new RichTextBox();
        box.Text = "Backup Successful: From 'a.dll' to folder 'b'";

        // The fourth argument is coloured blue over its own length at the start of the text, the
        // fifth green where it appears later, and false keeps the text unchanged.
        CommonOperation.ColorTextBox("", "", "", "Backup Successful:", "to folder", ref box, false);

        // Length - 1 selects the colon, the command's last character; the character after it must
        // already be black.
        box.Select("Backup Successful:".Length - 1, 1);
        Assert.Equal(System.Drawing.Color.Blue.ToArgb(), box.SelectionColor.ToArgb());
        box.Select("Backup Successful:".Length, 1);
        Assert.Equal(System.Drawing.Color.Black.ToArgb(), box.SelectionColor.ToArgb());
        box.Select(box.Text.IndexOf("to folder"), "to folder".Length);
        Assert.Equal(System.Drawing.Color.Green.ToArgb(), box.SelectionColor.ToArgb());
    }

    [Fact]
    public void StrippingRemovesAColouredCommandOnce()
    {
        RichTextBox box = new RichTextBox();
        box.Text = "Backup Successful: a.dll\nCopied a.dll to folder b";

        // With stripping on, each command is removed once: "Backup Successful: a.dll" leaves "
        // a.dll", and removing "to folder" leaves a double space in "Copied a.dll  b".
        CommonOperation.ColorTextBox("", "", "", "Backup Successful:", "to folder", ref box, true);

        Assert.Equal(new[] { " a.dll", "Copied a.dll  b" }, box.Lines);
        box.Text = "ERR:Disk full";
        // ColorTextBoxEx takes pipe-separated rules; only the removal of the "ERR:" prefix is
        // asserted here.
        ArrayList rules = new ArrayList { "ERR:|RED|FALSE|TRUE|TRUE" };
        CommonOperation.ColorTextBoxEx(ref rules, ref box);
        Assert.Equal("Disk full", box.Text);
    }

    [Fact]
    public void InstallReplacesTheFileKeepsItsBackupAndRecordsTheUpdate()
    {
        Support.NewTestFolder();
        string folder = Path.Combine(Framework, "Bin");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleLibrary.dll"), Path.Combine(Support.Package, "SampleLibrary.dll"));
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updates Control Panel.exe"), Path.Combine(Support.Package, "Updates Control Panel.exe"));
        Support.WriteManifest(Server, "3.5.000", Guid1, "<FILE COMMAND=\"WAS_INSTALL\\Bin\">SampleLibrary.dll</FILE>");

        string log = Install(true);

        Assert.Equal("3.5.1.0", FileVersionInfo.GetVersionInfo(Path.Combine(folder, "SampleLibrary.dll")).FileVersion);
        string update = Path.Combine(Support.BackupLocation, Guid1);
        // Each backed-up file goes into a subfolder of the update's folder, and that subfolder's
        // name is recorded as the Backup text in Details.XML.
        string backup = Directory.GetDirectories(update).Single();
        Assert.Equal("3.5.0.0", FileVersionInfo.GetVersionInfo(Path.Combine(backup, "SampleLibrary.dll")).FileVersion);
        XmlDocument details = new XmlDocument();
        details.Load(Path.Combine(update, "Details.XML"));
        Assert.Equal(Path.GetFileName(backup), details.SelectSingleNode("/Updates/File[@FileName='SampleLibrary.dll']/Backup").InnerText);
        // The stored path mixes separators, so it is normalised to '/' before comparing.
        Assert.Equal(folder, details.SelectSingleNode("/Updates/File/Install").InnerText.Replace('\\', '/'));
        XmlDocument list = new XmlDocument();
        list.Load(Path.Combine(Support.BackupLocation, "UpdateList.xml"));
        Assert.Equal("Test Update", list.SelectSingleNode("/ROOT/Update[@GUID='" + Guid1 + "']/Name").InnerText);
        Assert.True(File.Exists(Path.Combine(Support.BackupLocation, "Updates Control Panel.exe")));
        // The leading "\n" asserts that each result starts its own log line.
        Assert.Contains("\nBackup Successful: ", log);
        Assert.Contains("\nInstall Successful: 'SampleLibrary.dll' copied successfully to folder ", log);
    }

    [Fact]
    public void FileNotInstalledBeforeIsNeitherBackedUpNorCopied()
    {
        Support.NewTestFolder();
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleLibrary.dll"), Path.Combine(Support.Package, "SampleLibrary.dll"));
        // Plain WAS_INSTALL points at Framework itself, which has no SampleLibrary.dll, so the
        // backup fails and the copy is skipped with a warning.
        Support.WriteManifest(Server, "3.5.000", Guid1, "<FILE COMMAND=\"WAS_INSTALL\">SampleLibrary.dll</FILE>");

        string log = Install(true);

        Assert.False(File.Exists(Path.Combine(Framework, "SampleLibrary.dll")));
        Assert.Contains("\nBackup Failed: Failed to make backup of file ", log);
        Assert.Contains("\nInstall Warning: 'SampleLibrary.dll' does not exist in ", log);
        // Only Details.XML is left under the update's folder: no backup subfolder holds a file.
        Assert.Equal(new[] { "Details.XML" }, Directory.GetFiles(Path.Combine(Support.BackupLocation, Guid1), "*", SearchOption.AllDirectories).Select(Path.GetFileName));
    }

    [Fact]
    public void AGacUtilStepThatFailsIsReportedAsFailed()
    {
        Support.NewTestFolder();
        File.WriteAllText(Path.Combine(Support.Package, "NotAnAssembly.dll"), "text");
        // gacutil.exe is placed beside the package files for the GACUTIL step, which must then
        // reject a file that is not an assembly.
        File.Copy("/usr/lib/mono/4.5/gacutil.exe", Path.Combine(Support.Package, "gacutil.exe"));
        Support.WriteManifest(Server, "3.5.000", Guid1, "<FILE COMMAND=\"GACUTIL\">NotAnAssembly.dll</FILE>");

        string log = Install(true);

        Assert.Contains("\nBackup Failed: Failed to make backup file ", log);
        Assert.Contains("\nInstall Failed: Cannot install file 'NotAnAssembly.dll' to GAC.", log);
    }

    [Fact]
    public void CommandStepRunsThroughTheCommandInterpreter()
    {
        Support.NewTestFolder();
        string marker = Path.Combine(Support.TestFolder, "marker.txt");
        // The "&gt;" in the XML reaches the command as ">", so the command writes to the marker
        // file, and the log echoes it unescaped.
        Support.WriteManifest("None", "1.0", Guid1, "<FILE COMMAND=\"COMMAND\" NAME=\"Mark\">echo ran &gt; " + marker + "</FILE>");

        string log = Install(true);

        // Trim removes the newline that echo adds.
        Assert.Equal("ran", File.ReadAllText(marker).Trim());
        Assert.Contains("\nInstall Successful: Mark (Executed command: echo ran > " + marker + ")", log);
    }

    [Fact]
    public void DeclinedLicenceInstallsNothing()
    {
        Support.NewTestFolder();
        string marker = Path.Combine(Support.TestFolder, "marker.txt");
        Support.WriteManifest("None", "1.0", Guid1, "<FILE COMMAND=\"COMMAND\">echo ran &gt; " + marker + "</FILE>");
        string shown = null;

        // The callback captures the README text that the licence form showed; declining must run
        // no command and create no backup folder.
        Assert.Null(Install(false, text => shown = text));

        Assert.Equal("Test licence", shown);
        Assert.False(File.Exists(marker));
        Assert.False(Directory.Exists(Support.BackupLocation));
    }

    [Fact]
    public void AlreadyInstalledUpdateOpensTheControlPanelFromTheWindirFolder()
    {
        Support.NewTestFolder();
        Support.WriteManifest("None", "1.0", Guid1, "<FILE COMMAND=\"COMMAND\">echo</FILE>");
        // An existing folder named by the GUID under BackupLocation makes the load report the
        // update as already installed.
        Directory.CreateDirectory(Path.Combine(Support.BackupLocation, Guid1));
        string marker = Path.Combine(Support.TestFolder, "started.txt");
        // This compiles a small exe into BackupLocation that writes its own path to the marker
        // when started.
        Support.FakeControlPanel(Support.BackupLocation, marker);
        frmMain form = new frmMain();

        var messages = Support.Answering(f => Support.Click(f, "OK"), () => Support.Call(form, "frmMain_Load", null, EventArgs.Empty));

        Assert.Equal(new[] { "Test Update is already installed on this system." }, messages);
        // The process starts asynchronously, so the test polls for the marker for up to about ten
        // seconds.
        Support.WaitFor(marker);
        Assert.Equal(Path.Combine(Support.BackupLocation, "Updates Control Panel.exe"), Path.GetFullPath(File.ReadAllText(marker)));
    }

    [Fact]
    public void ViewUpdatesCopiesTheControlPanelToTheBackupFolderAndStartsIt()
    {
        Support.NewTestFolder();
        Support.WriteManifest("None", "1.0", Guid1, "<FILE COMMAND=\"COMMAND\">echo</FILE>");
        string marker = Path.Combine(Support.TestFolder, "started.txt");
        // Here the exe sits only in the package folder; the marker must still show the copy under
        // BackupLocation, proving that View Updates copies it before starting it.
        Support.FakeControlPanel(Support.Package, marker);
        frmMain form = new frmMain();

        Support.Answering(f => Support.Click(f, "I Accept"), () => Support.Call(form, "frmMain_Load", null, EventArgs.Empty));
        Support.Call(form, "btnViewUpdates_Click", null, EventArgs.Empty);

        Support.WaitFor(marker);
        Assert.Equal(Path.Combine(Support.BackupLocation, "Updates Control Panel.exe"), Path.GetFullPath(File.ReadAllText(marker)));
    }

    [Fact]
    public void ClosingAsksForConfirmation()
    {
        frmMain form = new frmMain();
        // Separate event args show each answer's effect: "No" sets Cancel and "Yes" leaves it
        // false.
        CancelEventArgs no = new CancelEventArgs();
        CancelEventArgs yes = new CancelEventArgs();

        // Only the first call's messages are kept; the second call re-asks the same question.
        var messages = Support.Answering(f => Support.Click(f, "No"), () => Support.Call(form, "frmMain_Closing", null, no));
        Support.Answering(f => Support.Click(f, "Yes"), () => Support.Call(form, "frmMain_Closing", null, yes));

        Assert.Equal(new[] { "Are you sure you want to cancel installing updates?" }, messages);
        Assert.True(no.Cancel);
        Assert.False(yes.Cancel);
    }
}
