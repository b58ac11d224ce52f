using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// What the tests share: the stand-in products and registry (made once by stubs/install-products.sh),
/// a fresh windir and program folder for each test, calls to the forms' private members, and
/// a timer that answers the modal windows that the programs open.
/// </summary>
static class Support
{
    public static readonly string Root;
    public static readonly string Products;
    public static string TestFolder;

    [DllImport("__Internal")]
    static extern int mono_runtime_set_main_args(int argc, string[] argv);

    static Support()
    {
        Root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(Root, "stubs", "install-products.sh")))
            Root = Path.GetDirectoryName(Root.TrimEnd('/'));
        string shared = Path.Combine(Path.GetTempPath(), "updates-tests-" + Guid.NewGuid().ToString("N"));
        // Mono keeps HKLM here; it must be set before this process first reads the registry.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(shared, "registry"));
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Products = Path.Combine(shared, "products");
        Process script = Process.Start(new ProcessStartInfo("sh", "\"" + Path.Combine(Root, "stubs", "install-products.sh") + "\" \"" + Products + "\"") { UseShellExecute = false });
        script.WaitForExit();
        if (script.ExitCode != 0)
            throw new InvalidOperationException("stubs/install-products.sh failed");
    }

    /// <summary>
    /// A new folder for one test, with windir pointed at its windir/ and the program's own folder
    /// (Application.StartupPath, where the manifest and package files lie) at its package/.
    /// </summary>
    public static string NewTestFolder()
    {
        TestFolder = Path.Combine(Path.GetTempPath(), "updates-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(TestFolder, "windir"));
        Directory.CreateDirectory(Package);
        // The trailing slash keeps the backslash before "$IxvotoUpdates$": Mono's start of a
        // managed exe would read "\$" as an escaped "$".
        Environment.SetEnvironmentVariable("windir", Path.Combine(TestFolder, "windir") + "/");
        mono_runtime_set_main_args(1, new[] { Path.Combine(Package, "Updates Install Utility.exe") });
        return TestFolder;
    }

    public static string Package { get { return Path.Combine(TestFolder, "package"); } }

    public static string BackupLocation { get { return Path.Combine(TestFolder, "windir", "$IxvotoUpdates$"); } }

    /// <summary>
    /// Writes UpdateInstall.XML into the program's folder; its root is ROOT, with nothing before it.
    /// </summary>
    public static string WriteManifest(string product, string version, string guid, string files)
    {
        string path = Path.Combine(Package, "UpdateInstall.XML");
        File.WriteAllText(path, "<ROOT><NUMBER>Test Update</NUMBER><PRODUCT>" + product + "</PRODUCT><VERSION>" + version +
            "</VERSION><GUID>" + guid + "</GUID><PREREQUISITES>Test prerequisites</PREREQUISITES><README>Test licence</README>" + files + "</ROOT>");
        return path;
    }

    public static object Call(object target, string method, params object[] args)
    {
        try
        {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, args);
        }
        catch (TargetInvocationException ex)
        {
            throw ex.InnerException;
        }
    }

    public static T Get<T>(object target, string field)
    {
        return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
    }

    /// <summary>
    /// Runs the action while a timer hands the topmost modal window to answer, and returns the
    /// text of every message box that opened.
    /// </summary>
    public static List<string> Answering(Func<Form, bool> answer, Action action)
    {
        List<string> messages = new List<string>();
        Timer timer = new Timer();
        timer.Interval = 100;
        timer.Tick += delegate
        {
            Form top = null;
            foreach (Form form in new ArrayList(Application.OpenForms))
                if (form.Modal && form.Visible)
                    top = form;
            if (top == null)
                return;
            FieldInfo text = top.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            if (text != null && !messages.Contains((string)text.GetValue(top)))
                messages.Add((string)text.GetValue(top));
            answer(top);
        };
        timer.Start();
        try
        {
            action();
        }
        finally
        {
            timer.Stop();
            timer.Dispose();
        }
        return messages;
    }

    /// <summary>
    /// Clicks the window's enabled button whose text, without its '&amp;', is the one given.
    /// </summary>
    public static bool Click(Form form, string text)
    {
        foreach (Control control in form.Controls)
        {
            Button button = control as Button;
            if (button != null && button.Enabled && button.Text.Replace("&", "") == text)
            {
                button.PerformClick();
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A managed exe standing in for the control panel: started, it writes its own path to marker.
    /// </summary>
    public static void FakeControlPanel(string folder, string marker)
    {
        Directory.CreateDirectory(folder);
        System.CodeDom.Compiler.CompilerParameters options = new System.CodeDom.Compiler.CompilerParameters();
        options.GenerateExecutable = true;
        options.OutputAssembly = Path.Combine(folder, "Updates Control Panel.exe");
        var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(options,
            "class ControlPanel { static void Main() { System.IO.File.WriteAllText(@\"" + marker + "\", System.Environment.GetCommandLineArgs()[0]); } }");
        if (result.Errors.HasErrors)
            throw new InvalidOperationException(result.Errors[0].ToString());
    }

    public static void WaitFor(string file)
    {
        for (int i = 0; i < 100 && !File.Exists(file); i++)
            System.Threading.Thread.Sleep(100);
    }
}
