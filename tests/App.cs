// Test harness: runs the program as a user does, Program.Main on the tests' one UI thread (Mono's
// WinForms posts to the first thread that made a control), and drives it from the test: clicks,
// reads controls, and closes message boxes, keeping their text. Its web addresses point at the
// stand-in in stubs/, run as its own process on a copy of stubs/sample, and AppData at a temporary
// folder: each test starts from both afresh and removes them, and the registry, when it ends.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class Isolated : IDisposable {
    protected Isolated() { App.Reset(); }
    public void Dispose() {
        App.StopWeb();
        Directory.Delete(App.Home, true);
        if (!App.HadMono && Directory.Exists(App.Mono)) Directory.Delete(App.Mono, true);   // the registry
    }
}

sealed class App : IDisposable {
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "dW_users.tests." + Process.GetCurrentProcess().Id);
    public static readonly int Port;
    public static readonly string Mono = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mono");
    public static readonly bool HadMono = Directory.Exists(Mono);
    static Process web;
    static readonly BlockingCollection<Action> runs = new BlockingCollection<Action>();
    public static string LastTxt { get { return Path.Combine(Home, "config", "dW_users", "last.txt"); } }
    public static string WebFile(string name) { return Path.Combine(Home, "web", name); }
    static App() {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        string root = "http://127.0.0.1:" + Port + "/";
        Environment.SetEnvironmentVariable("DW_VER_URL", root + "dw_version.txt");
        Environment.SetEnvironmentVariable("DW_VER_FALLBACK_URL", root + "fallback.txt");
        Environment.SetEnvironmentVariable("DW_COUNT_API", root + "api/v1/");
        Environment.SetEnvironmentVariable("DW_STATS_URL", root + "stats.json");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        var ui = new Thread(() => { foreach (Action run in runs.GetConsumingEnumerable()) run(); }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
    }

    /// <summary>A fresh copy of stubs/sample served by a fresh stand-in, and no AppData files.</summary>
    public static void Reset() {
        string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample");
        Directory.CreateDirectory(WebFile(""));
        foreach (string f in Directory.GetFiles(sample)) File.Copy(f, WebFile(Path.GetFileName(f)), true);
        Serve();
    }

    /// <summary>(Re)starts the stand-in, with the counts now in the copy of counts.txt.</summary>
    public static void Serve() {
        StopWeb();
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Stub.exe");
        web = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + Port + " \"" + WebFile("") + "\" \"" + WebFile("counts.txt") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        web.StandardOutput.ReadLine();   // it is listening
    }

    public static void StopWeb() { if (web != null && !web.HasExited) { web.Kill(); web.WaitForExit(); } }

    public readonly List<string> Boxes = new List<string>();
    public MainForm Form;
    readonly ManualResetEvent ended = new ManualResetEvent(false);

    public App() {
        runs.Add(() => { typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); ended.Set(); });
        for (int i = 0; i < 300 && (Form == null || !Form.IsHandleCreated); i++) {
            Thread.Sleep(100);
            Form = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
        }
    }

    public T Ui<T>(Func<T> f) { return (T)Form.Invoke(f); }
    public T Get<T>(string field) { return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form); }
    public static IEnumerable<Control> All(Control c) { foreach (Control x in c.Controls) { yield return x; foreach (Control y in All(x)) yield return y; } }
    public void Click(string text) { Form.BeginInvoke((MethodInvoker)delegate { All(Form).OfType<Button>().First(b => b.Text.StartsWith(text)).PerformClick(); }); }

    /// <summary>Waits up to 30 s for cond, read on the UI thread, closing message boxes meanwhile.</summary>
    public void Wait(Func<bool> cond) {
        for (var sw = Stopwatch.StartNew(); sw.Elapsed.TotalSeconds < 30; Thread.Sleep(100))
            if (Ui(() => { CloseBoxes(); return cond(); })) return;
        throw new TimeoutException();
    }

    /// <summary>Waits until a query has filled the table and the status line.</summary>
    public string Queried() {
        Wait(() => Get<Button>("btnRef").Enabled && Regex.IsMatch(Get<Label>("lblStat").Text, @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d 조회"));
        return Get<Label>("lblStat").Text;
    }

    public List<string[]> Table() { return Ui(() => Get<ListView>("lv").Items.Cast<ListViewItem>().Select(it => it.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).ToList()); }

    void CloseBoxes() {
        foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
            if (f.GetType().Name == "MessageBoxForm") {
                Boxes.Add(f.Text + "|" + f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                f.Close();
            }
    }

    public void Dispose() {
        // Boxes are closed until two rounds find none: a closed box's loop ends on the next message,
        // and the quit meant for the program would be lost in it.
        for (int quiet = 0; quiet < 2; Thread.Sleep(100))
            quiet = Ui(() => { int n = Boxes.Count; CloseBoxes(); return Boxes.Count > n; }) ? 0 : quiet + 1;
        Ui(() => { Application.ExitThread(); return 0; });
        if (!ended.WaitOne(10000)) throw new TimeoutException("the program did not end");
    }
}
