/*
 * Checks a remote text page for a newer release, then tells the user either with a toast shortly
 * after startup or with a dialog on demand. The same page's version list is parsed into
 * per-program rows. For each row, the exclusion code counts matching registry entries under the
 * current user, saves those counts to a file, and reports hits once per mark to a counter service.
 * Statistics are fetched as JSON and read with a small parser. Methods are static and share state
 * only through the registry, the counts file and the scale factor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

static class DwUpdate {
    /// <summary>
    /// An environment variable overrides each address; FetchLatest tries this one first.
    /// </summary>
    static readonly string VerUrl = Environment.GetEnvironmentVariable("DW_VER_URL") ?? "https://dwmaker.example/dW-series/stats/dw_version.txt";
    static readonly string FallbackVerUrl = Environment.GetEnvironmentVariable("DW_VER_FALLBACK_URL") ?? "https://drive.google.com/file/d/FILE_ID/view";
    const string Home = "https://dwmaker.example/dW-series/";
    const string Key = "users";

    /// <summary>
    /// Exceptions and a null result from the primary source both fall through to the fallback,
    /// whose exceptions reach the caller; Start and CheckNow catch them.
    /// </summary>
    public static string FetchLatest() {
        try {
            string v = FetchFrom(VerUrl);
            if (v != null) return v;
        } catch { }
        return FetchFrom(FallbackVerUrl);
    }

    static string FetchFrom(string url) {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = 15000;
        req.UserAgent = "Mozilla/5.0 dW_users/" + AppInfo.Version;
        string text;
        using (WebResponse resp = req.GetResponse())
        using (System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8)) {
            text = sr.ReadToEnd();
        }
        // Finds the marker, skips characters other than a quote or '<', and lazily takes the first
        // users= value; for "dW_version capture=1.2 users=1.4.5." the group is "1.4.5.", trimmed
        // below to "1.4.5".
        Match m = Regex.Match(text, "dW_version[^\"<]*?\\b" + Key + "=([0-9.]+)");
        if (!m.Success) return null;
        return m.Groups[1].Value.TrimEnd('.');
    }

    /// <summary>
    /// True only when a is strictly greater; parts compare as integers, and missing or non-numeric
    /// parts count as 0, so "1.4.10" beats "1.4.9" but "1.4" equals "1.4.0".
    /// </summary>
    public static bool Newer(string a, string b) {
        string[] pa = a.Split('.');
        string[] pb = b.Split('.');
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++) {
            int x = 0, y = 0;
            if (i < pa.Length) int.TryParse(pa[i], out x);
            if (i < pb.Length) int.TryParse(pb[i], out y);
            if (x != y) return x > y;
        }
        return false;
    }

    static void OpenHome() {
        try { System.Diagnostics.Process.Start(Home); } catch { }
    }

    /// <summary>
    /// The 4-second one-shot timer ticks on the UI thread, so the context captured there lets the
    /// worker thread post the toast back; without a context nothing is shown.
    /// </summary>
    public static void Start() {
        Timer t = new Timer();
        t.Interval = 4000;
        t.Tick += (s, e) => {
            // Stopping and disposing first makes the tick body run once.
            t.Stop();
            t.Dispose();
            System.Threading.SynchronizationContext ctx = System.Threading.SynchronizationContext.Current;
            var th = new System.Threading.Thread(() => {
                string v = null;
                try { v = FetchLatest(); } catch { }
                if (v != null && Newer(v, AppInfo.Version) && ctx != null)
                    ctx.Post(_ => ShowToast(v), null);
            });
            // A background thread does not keep the process alive if the app exits mid-request.
            th.IsBackground = true;
            th.Start();
        };
        t.Start();
    }

    static void ShowToast(string v) {
        Toast f = new Toast();
        f.FormBorderStyle = FormBorderStyle.None;
        f.TopMost = true;
        f.ShowInTaskbar = false;
        f.StartPosition = FormStartPosition.Manual;
        f.BackColor = Color.FromArgb(22, 38, 74);
        f.ForeColor = Color.White;
        f.Size = new Size(UiScale.S(320), UiScale.S(74));
        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        // Bottom-right of the primary work area; with F = 1 and a work area ending at 1920×1040,
        // the toast sits at (1588, 954).
        f.Location = new Point(wa.Right - f.Width - UiScale.S(12), wa.Bottom - f.Height - UiScale.S(12));
        Label lb = new Label();
        lb.Dock = DockStyle.Fill;
        lb.Cursor = Cursors.Hand;
        lb.Font = new Font("맑은 고딕", 10f);
        lb.Padding = new Padding(UiScale.S(12), UiScale.S(8), UiScale.S(8), UiScale.S(8));
        lb.Text = "dW_users 새 버전 v" + v + " 이 나왔습니다.\r\n누르면 홈피를 엽니다. (현재 v" + AppInfo.Version + ")";
        // Clicking anywhere on the filled label opens the home page and dismisses the toast.
        lb.Click += (s, e) => { OpenHome(); f.Close(); };
        f.Controls.Add(lb);
        Timer close = new Timer();
        close.Interval = 20000;
        close.Tick += (s, e) => {
            close.Stop();
            close.Dispose();
            // Guarded because a click may already have closed the form before the 20-second timer
            // fires.
            try { f.Close(); } catch { }
        };
        f.Show();
        close.Start();
    }

    /// <summary>
    /// Runs the fetch on the calling thread, so the window is blocked until both sources answer or
    /// time out.
    /// </summary>
    public static void CheckNow(IWin32Window owner) {
        string v = null;
        Exception err = null;
        Cursor.Current = Cursors.WaitCursor;
        try { v = FetchLatest(); } catch (Exception ex) { err = ex; }
        Cursor.Current = Cursors.Default;
        string title = AppInfo.Title("업데이트 확인");
        if (v == null) {
            // A null version with no exception means neither page contained the marker; otherwise
            // the exception message is appended.
            if (MessageBox.Show(owner, "버전 정보를 가져오지 못했습니다." + (err != null ? "\r\n(" + err.Message + ")" : "") + "\r\n\r\n홈피를 열까요?", title, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
                OpenHome();
        } else if (Newer(v, AppInfo.Version)) {
            if (MessageBox.Show(owner, "새 버전 v" + v + " 이 있습니다. (현재 v" + AppInfo.Version + ")\r\n\r\n홈피를 열까요?", title, MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
                OpenHome();
        } else {
            MessageBox.Show(owner, "최신 버전입니다. (v" + AppInfo.Version + ")", title, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
    }

    /// <summary>
    /// Shows without taking focus; the extended-style flags make it non-activating and keep it out
    /// of the task switcher.
    /// </summary>
    class Toast : Form {
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x08000000 | 0x80; // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
                return cp;
            }
        }
    }
}

static class AppInfo {
    public const string Name = "dW_users";
    public const string Version = "1.4.5";
    public const string Author = "한결";
    public static string Title(string s) {
        return s + " [제작자 한결]";
    }
    /// <summary>
    /// Release notes, one entry per version, newest first.
    /// </summary>
    public static readonly string[] History = new string[] {
        "v1.4.5 (2026-12-09)\r\n  - [방문·다운로드 통계] 탭: 홈페이지 방문 수·다운로드 클릭 요약과 최근 기록",
        "v1.4.4 (2026-12-08)\r\n  - 예전 피클(dW_Pickle) 항목을 목록에서 뺌",
        "v1.4.3 (2026-12-07)\r\n  - 업데이트 확인·새 버전 안내를 홈페이지(GitHub)로 (구글 드라이브는 예비)",
        "v1.4.2 (2026-12-02)\r\n  - 새로고침 속도 개선 (지난 결과 먼저 표시), 조회 중 꺼지는 오류 수정",
        "v1.4.1 (2026-12-02)\r\n  - 집계 제외를 여러 PC 가 공유 (어느 PC 에서 봐도 같은 값), 제외 PC 수 표시",
        "v1.4.0 (2026-12-02)\r\n  - [이 PC 집계 제외] 버튼: 켜면 이 PC 는 집계에서 빠지고, 이미 센 수는 여러 PC 공통으로 빼서 표시",
        "v1.3.2 (2026-12-02)\r\n  - 새 아이콘 (프로그램마다 다른 색·그림)",
        "v1.3.1 (2026-12-01)\r\n  - dW_pdf 수를 dW_hwPDF 줄에 합산, [의견함 열기] 버튼 (1.3.0 주소 오류 수정)",
        "v1.2.0 (2026-12-01)\r\n  - 지난번 조회보다 늘어난 수를 창으로 알림",
        "v1.1.0 (2026-12-01)\r\n  - 새 버전 알림, [업데이트 확인] 버튼",
        "v1.0.0 (2026-12-01)\r\n  - 처음 만듦: dW 시리즈 설치(누적)·최신 버전 사용 수를 표로 보기"
    };
}

static class UiScale {
    /// <summary>
    /// Shared scale factor, default 1; S rounds with Math.Round's to-even rule, so F = 1.25 gives
    /// S(74) = 92.
    /// </summary>
    public static float F = 1f;
    public static int S(int v) {
        return (int)Math.Round(v * F);
    }
}

class AppRow {
    public string Key;
    public string Ver;
    /// <summary>
    /// -1 marks a count not read; rows from Parse keep it, while LastRow overwrites it.
    /// </summary>
    public int Install = -1;
    public int Latest = -1;
}

static class AppList {
    /// <summary>
    /// Rejects null, blank, the "users" and "pdf" keys and any key containing "pickle", after
    /// trimming and lowercasing.
    /// </summary>
    public static bool Skip(string key) {
        if (key == null) return true;
        string k = key.Trim().ToLowerInvariant();
        if (k.Length == 0) return true;
        if (k == "users" || k == "pdf") return true;
        if (k.IndexOf("pickle", StringComparison.Ordinal) >= 0) return true;
        return false;
    }

    public static List<AppRow> Parse(string text) {
        var rows = new List<AppRow>();
        // Reads only the span after the first marker up to a quote or '<'; "dW_version
        // capture=1.2.0 users=1.4.5 pdf=1.0" yields a single capture row.
        Match m = Regex.Match(text ?? "", "dW_version([^\"<]*)");
        if (!m.Success) return rows;
        foreach (Match p in Regex.Matches(m.Groups[1].Value, "([a-z_]+)=([0-9.]+)")) {
            string key = p.Groups[1].Value;
            if (Skip(key)) continue;
            AppRow r = new AppRow();
            r.Key = key;
            r.Ver = p.Groups[2].Value.TrimEnd('.');
            rows.Add(r);
        }
        return rows;
    }

    /// <summary>
    /// Expects "key|version|install|latest"; '#' header lines and lines with fewer than four fields
    /// give null, and extra fields are ignored.
    /// </summary>
    public static AppRow LastRow(string line) {
        if (line == null) return null;
        string[] parts = line.Split('|');
        if (parts.Length < 4 || parts[0].StartsWith("#")) return null;
        if (Skip(parts[0])) return null;
        AppRow r = new AppRow();
        r.Key = parts[0];
        r.Ver = parts[1];
        // A field that fails to parse leaves 0, because TryParse writes its default.
        int.TryParse(parts[2], out r.Install);
        int.TryParse(parts[3], out r.Latest);
        return r;
    }
}

static class Exclusion {
    public const string KeyPath = "Software\\dW";
    public const string ValueName = "ExcludeCount";
    static readonly string HitApi = (Environment.GetEnvironmentVariable("DW_COUNT_API") ?? "https://countapi.mileshilliard.com/api/v1/") + "hit/";
    public const string PcKey = "selberio_dw_excl_pcs";

    static readonly string[] AllRegNames = new string[] { "dW_capture", "dW_hwPDF", "dW_pdf", "dW_trans", "dW_image_edit", "dW_viewer", "dW_zip", "dW_update" };

    /// <summary>
    /// True only for a trimmed value of "1" or "true" in any case; registry errors read as off.
    /// </summary>
    public static bool On() {
        try {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath)) {
                if (k == null) return false;
                object v = k.GetValue(ValueName);
                if (v == null) return false;
                string s = v.ToString().Trim();
                return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Turning off deletes the value and tolerates its absence; errors from CreateSubKey are not
    /// caught.
    /// </summary>
    public static void Set(bool on) {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KeyPath)) {
            if (k == null) return;
            if (on) {
                k.SetValue(ValueName, "1", RegistryValueKind.String);
                return;
            }
            try { k.DeleteValue(ValueName, false); } catch { }
        }
    }

    public static string FilePath() {
        // Creates the folder under roaming AppData on each call, so callers can write at once.
        string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "dW_users");
        System.IO.Directory.CreateDirectory(dir);
        return System.IO.Path.Combine(dir, "excluded_counts.txt");
    }

    /// <summary>
    /// hwpdf maps to two subkeys, so Compute adds their counts together.
    /// </summary>
    static string[] RegNames(string key) {
        if (key == "hwpdf") return new string[] { "dW_hwPDF", "dW_pdf" };
        if (key == "image_edit") return new string[] { "dW_image_edit" };
        return new string[] { "dW_" + key };
    }

    /// <summary>
    /// Per row, counts mapped subkeys under HKCU\Software that have CountInstall (install) and a
    /// CountVer equal to the row's version string exactly (latest); hwpdf with both subkeys
    /// installed gives install 2. A repeated row key overwrites the earlier entry.
    /// </summary>
    public static Dictionary<string, int[]> Compute(List<AppRow> rows) {
        var map = new Dictionary<string, int[]>();
        foreach (AppRow r in rows) {
            int install = 0, latest = 0;
            foreach (string name in RegNames(r.Key)) {
                try {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\" + name)) {
                        if (k == null) continue;
                        if (k.GetValue("CountInstall") != null) install++;
                        object ver = k.GetValue("CountVer");
                        if (ver != null && ver.ToString() == r.Ver) latest++;
                    }
                } catch { }
            }
            map[r.Key] = new int[] { install, latest };
        }
        return map;
    }

    public static void Save(Dictionary<string, int[]> map) {
        try {
            var lines = new List<string>();
            // Lines start with a timestamp header marked '#', then key|install|latest; failures
            // are ignored.
            lines.Add("#time|" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            foreach (KeyValuePair<string, int[]> kv in map)
                lines.Add(kv.Key + "|" + kv.Value[0].ToString() + "|" + kv.Value[1].ToString());
            System.IO.File.WriteAllLines(FilePath(), lines.ToArray(), System.Text.Encoding.UTF8);
        } catch { }
    }

    public static void Clear() {
        try { System.IO.File.Delete(FilePath()); } catch { }
    }

    /// <summary>
    /// Sends the per-PC mark first, then one install hit and one version hit for each listed
    /// program with registry data; dW_zip at CountVer "1.2.0" gives version part "v1_2_0" and
    /// counter key prefix "selberio_dw_zip_".
    /// </summary>
    public static void SendShared() {
        SendOnce("pc|on", PcKey);
        foreach (string name in AllRegNames) {
            string install = null;
            string ver = null;
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\" + name)) {
                    if (k == null) continue;
                    if (k.GetValue("CountInstall") != null) install = "install";
                    object v = k.GetValue("CountVer");
                    if (v != null && v.ToString().Trim().Length > 0)
                        ver = "v" + v.ToString().Trim().Replace('.', '_');
                }
            } catch {
                // A registry error skips that program only.
                continue;
            }
            string prefix = "selberio_" + name.ToLowerInvariant() + "_";
            if (install != null) SendOnce(name + "|" + install, prefix + install + "_excl");
            if (ver != null) SendOnce(name + "|" + ver, prefix + ver + "_excl");
        }
    }

    /// <summary>
    /// The mark is recorded under ExclSent only after a response containing a "value" property, so
    /// failed or unexpected replies are retried on the next call; already-recorded marks send
    /// nothing.
    /// </summary>
    static void SendOnce(string mark, string key) {
        try {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\dW\\ExclSent")) {
                if (k == null || k.GetValue(mark) != null) return;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(HitApi + key);
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;
                req.UserAgent = "Mozilla/5.0 dW_users/" + AppInfo.Version;
                using (WebResponse resp = req.GetResponse())
                using (System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8)) {
                    if (sr.ReadToEnd().IndexOf("\"value\"", StringComparison.Ordinal) < 0) return;
                }
                k.SetValue(mark, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
        } catch { }
    }
}

static class Stats {
    const string Base = "https://script.google.com/macros/s/SCRIPT_ID/exec?key=API_KEY";
    // 방문 수·다운로드 클릭 수를 홈피에서 받아온다 (SGAS 의 action=stats)
    public static readonly string Url = Environment.GetEnvironmentVariable("DW_STATS_URL") ?? "https://script.google.com/macros/s/SCRIPT_ID/exec?key=API_KEY&action=stats";
    public static readonly string Page = "https://script.google.com/macros/s/SCRIPT_ID/exec?key=API_KEY&view=stats";

    /// <summary>
    /// Network errors propagate; a response that is not an object containing "visit" throws.
    /// </summary>
    public static Dictionary<string, object> Fetch() {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url);
        req.Timeout = 15000;
        req.ReadWriteTimeout = 15000;
        req.UserAgent = "Mozilla/5.0 dW_users/" + AppInfo.Version;
        using (WebResponse resp = req.GetResponse())
        using (System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8)) {
            Dictionary<string, object> d = Json.Parse(sr.ReadToEnd()) as Dictionary<string, object>;
            if (d == null || !d.ContainsKey("visit")) throw new Exception("통계 형식이 아닙니다.");
            return d;
        }
    }
}

static class Json {
    /// <summary>
    /// Recursive descent over one shared index; objects become Dictionary, arrays
    /// List&lt;object&gt;, numbers double. Malformed input ends parsing early instead of throwing.
    /// </summary>
    public static object Parse(string s) {
        int i = 0;
        return Val(s, ref i);
    }
    static void Ws(string s, ref int i) {
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
    }
    static object Val(string s, ref int i) {
        Ws(s, ref i);
        if (i >= s.Length) return null;
        char c = s[i];
        // A key must start with a quote or the object ends; a missing colon is tolerated, and
        // duplicate keys keep the last value.
        if (c == '{') { var o = new Dictionary<string, object>(); i++; Ws(s, ref i); if (i < s.Length && s[i] == '}') { i++; return o; } while (i < s.Length) { Ws(s, ref i); if (i >= s.Length || s[i] != '"') break; string key = Str(s, ref i); Ws(s, ref i); if (i < s.Length && s[i] == ':') i++; o[key] = Val(s, ref i); Ws(s, ref i); if (i < s.Length && s[i] == ',') { i++; continue; } if (i < s.Length && s[i] == '}') i++; break; } return o; }
        if (c == '[') { var a = new List<object>(); i++; Ws(s, ref i); if (i < s.Length && s[i] == ']') { i++; return a; } while (i < s.Length) { a.Add(Val(s, ref i)); Ws(s, ref i); if (i < s.Length && s[i] == ',') { i++; continue; } if (i < s.Length && s[i] == ']') { i++; break; } break; } return a; }
        if (c == '"') return Str(s, ref i);
        // Literals are recognised by their first character alone and skipped by fixed length.
        if (c == 't') { i += 4; return true; }
        if (c == 'f') { i += 5; return false; }
        if (c == 'n') { i += 4; return null; }
        // Consumes number characters; "12.5e1" parses to 125, and an unparseable run yields 0.
        int j = i; while (i < s.Length && "-+.eE0123456789".IndexOf(s[i]) >= 0) i++;
        double d; double.TryParse(s.Substring(j, i - j), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d); return d;
    }
    static string Str(string s, ref int i) {
        var sb = new System.Text.StringBuilder();
        i++;
        while (i < s.Length && s[i] != '"') {
            if (s[i] == '\\' && i + 1 < s.Length) {
                i++;
                char e = s[i];
                if (e == 'n') sb.Append('\n');
                else if (e == 't') sb.Append('\t');
                else if (e == 'r') sb.Append('\r');
                else if (e == 'b') sb.Append('\b');
                else if (e == 'f') sb.Append('\f');
                else if (e == 'u' && i + 4 < s.Length) { sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; }
                else sb.Append(e);
            } else sb.Append(s[i]);
            i++;
        }
        i++;
        return sb.ToString();
    }
}
