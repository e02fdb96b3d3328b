// Test harness: runs the program as a user does (Program.Main on a thread of its own) and drives
// it from the test: clicks, reads controls, and closes message boxes, keeping their text.
// AppData points at a temporary folder that each test removes when it ends.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

sealed class App : IDisposable {
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "dW_users.tests." + Process.GetCurrentProcess().Id);
    public static string LastTxt { get { return Path.Combine(Home, "config", "dW_users", "last.txt"); } }
    static App() {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
    }

    public readonly List<string> Boxes = new List<string>();
    public MainForm Form;
    readonly Thread thread;

    public App() {
        thread = new Thread(() => typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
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
        Ui(() => { CloseBoxes(); foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.Close(); return 0; });
        thread.Join(10000);
        if (Directory.Exists(Home)) Directory.Delete(Home, true);
    }
}
