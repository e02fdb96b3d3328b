/*
 * Shows per-program install counts read from a remote count service, and on a second tab visit and
 * download statistics. A count refresh runs on a background thread in Work. Work reads the saved
 * previous table and, at the same time, a version list. It then queries every counter key in
 * parallel through FetchAll and subtracts the counters of excluded PCs. It posts the rows back to
 * the UI thread, where Show fills the table and CompareLast compares the result with the saved
 * file, rewrites that file and reports any changes. The busy and busySt flags let only one count
 * refresh and one stats load run at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal class MainForm : Form
{
    /// <summary>
    /// Each endpoint can be overridden by an environment variable, and the default applies only
    /// when the variable is unset (null), not when it is set to an empty string.
    /// </summary>
    private static readonly string VerUrl = Environment.GetEnvironmentVariable("DW_VER_URL") ?? "https://dw-series.example/stats/dw_version.txt";
    private static readonly string FallbackVerUrl = Environment.GetEnvironmentVariable("DW_VER_FALLBACK_URL") ?? "https://drive.google.com/file/d/YOUR_FILE_ID/view";
    /// <summary>
    /// The suffix "get/" lets GetCount append a counter key directly to this base.
    /// </summary>
    private static readonly string Api = (Environment.GetEnvironmentVariable("DW_COUNT_API") ?? "https://countapi.mileshilliard.com/api/v1/") + "get/";
    /// <summary>
    /// Pairs of program key and version, used when neither the saved table nor the network version
    /// list yields any rows; KeysFor builds the counter key names from these.
    /// </summary>
    private static readonly string[][] Fallback = new string[][] {
        new string[] { "capture", "1.13.0" },
        new string[] { "hwpdf", "2.4.0" },
        new string[] { "trans", "1.9.0" },
        new string[] { "image_edit", "1.4" },
        new string[] { "viewer", "1.5" },
        new string[] { "zip", "1.8.0" }
    };
    private ListView lv;
    private Button btnRef, btnInfo, btnExcl;
    private Font exclFont;
    private Label lblStat, lblExcl;
    private TabControl tc;
    private ListView lvStat;
    private Button btnStat, btnPage;
    private Label lblSt;
    /// <summary>
    /// busySt blocks a second stats load while one runs; statsLoaded stays false until a load
    /// succeeds, so a failed load is retried the next time the tab is selected.
    /// </summary>
    private bool busySt, statsLoaded;
    private bool busy, exclOn;
    /// <summary>
    /// Work sets these on its background thread, and Show reads them on the UI thread after
    /// BeginInvoke; they hold the summed excluded counters and the excluded-PC count.
    /// </summary>
    private int exclIns, exclLat, exclPcs;

    public MainForm()
    {
        Text = AppInfo.Title("dW_users v" + AppInfo.Version + " - 설치 수");
        try { Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico")); } catch { }
        Font = new Font("맑은 고딕", 10f);
        ClientSize = new Size(UiScale.S(700), UiScale.S(392));
        MinimumSize = new Size(UiScale.S(660), UiScale.S(392));
        StartPosition = FormStartPosition.CenterScreen;
        lv = new ListView(); lv.View = View.Details; lv.FullRowSelect = true; lv.GridLines = true; lv.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        lv.Columns.Add("프로그램", UiScale.S(130)); lv.Columns.Add("설치(누적)", UiScale.S(110), HorizontalAlignment.Right); lv.Columns.Add("최신 버전 사용", UiScale.S(130), HorizontalAlignment.Right); lv.Columns.Add("최신 버전", UiScale.S(110));
        lv.Dock = DockStyle.Fill;
        Panel pn = new Panel(); pn.Dock = DockStyle.Bottom; pn.Height = UiScale.S(104);
        lblStat = new Label(); lblStat.AutoSize = false; lblStat.SetBounds(UiScale.S(8), UiScale.S(4), UiScale.S(680), UiScale.S(28)); lblStat.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; lblStat.ForeColor = Color.DimGray;
        lblStat.Text = "설치(누적) = 처음 실행한 PC 수 / 최신 버전 사용 = 최신 버전을 한 번이라도 실행한 PC 수";
        btnRef = new Button(); btnRef.Text = "새로고침 (F5)"; btnRef.SetBounds(UiScale.S(8), UiScale.S(34), UiScale.S(130), UiScale.S(30)); btnRef.Click += delegate { RefreshCounts(); };
        btnInfo = new Button(); btnInfo.Text = "버전정보"; btnInfo.SetBounds(UiScale.S(146), UiScale.S(34), UiScale.S(100), UiScale.S(30));
        btnInfo.Click += delegate { ShowAbout(); };
        Button btnUp = new Button(); btnUp.Text = "업데이트 확인"; btnUp.SetBounds(UiScale.S(254), UiScale.S(34), UiScale.S(120), UiScale.S(30));
        btnUp.Click += delegate { DwUpdate.CheckNow(this); };
        pn.Controls.Add(btnUp);
        Button btnFb = new Button(); btnFb.Text = "의견함 열기"; btnFb.SetBounds(UiScale.S(382), UiScale.S(34), UiScale.S(110), UiScale.S(30));
        btnFb.Click += delegate { try { Process.Start("https://script.google.com/macros/s/YOUR_SCRIPT_ID/exec?key=YOUR_KEY"); } catch { } };
        pn.Controls.Add(btnFb);
        btnExcl = new Button();
        btnExcl.SetBounds(UiScale.S(8), UiScale.S(70), UiScale.S(230), UiScale.S(30));
        btnExcl.Click += delegate { ToggleExcl(); };
        lblExcl = new Label();
        lblExcl.AutoSize = false;
        lblExcl.SetBounds(UiScale.S(246), UiScale.S(70), UiScale.S(442), UiScale.S(30));
        lblExcl.ForeColor = Color.DimGray;
        lblExcl.TextAlign = ContentAlignment.MiddleLeft;
        pn.Controls.Add(btnExcl);
        pn.Controls.Add(lblExcl);
        pn.Controls.Add(lblStat); pn.Controls.Add(btnRef); pn.Controls.Add(btnInfo);
        UpdateExclUi();
        TabPage tabC = new TabPage("설치 수");
        tabC.UseVisualStyleBackColor = true;
        tabC.Controls.Add(lv); tabC.Controls.Add(pn);
        TabPage tabS = new TabPage("방문·다운로드 통계");
        tabS.UseVisualStyleBackColor = true;
        Panel tb = new Panel(); tb.Dock = DockStyle.Top; tb.Height = UiScale.S(38);
        btnStat = new Button(); btnStat.Text = "통계 새로고침"; btnStat.SetBounds(UiScale.S(6), UiScale.S(4), UiScale.S(130), UiScale.S(28)); btnStat.Click += delegate { LoadStats(); };
        btnPage = new Button(); btnPage.Text = "통계 페이지 열기"; btnPage.SetBounds(UiScale.S(144), UiScale.S(4), UiScale.S(150), UiScale.S(28)); btnPage.Click += delegate { try { Process.Start(Stats.Page); } catch { } };
        tb.Controls.Add(btnStat); tb.Controls.Add(btnPage);
        lblSt = new Label(); lblSt.AutoSize = false; lblSt.Dock = DockStyle.Bottom; lblSt.Height = UiScale.S(24); lblSt.TextAlign = ContentAlignment.MiddleLeft; lblSt.ForeColor = Color.DimGray;
        lblSt.Text = "탭을 열면 저절로 조회합니다. (의견함의 [방문·다운로드 통계]와 같은 값)";
        lvStat = new ListView(); lvStat.View = View.Details; lvStat.FullRowSelect = true; lvStat.GridLines = true; lvStat.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        lvStat.Columns.Add("항목", UiScale.S(430)); lvStat.Columns.Add("값", UiScale.S(210));
        lvStat.Dock = DockStyle.Fill;
        tabS.Controls.Add(lvStat); tabS.Controls.Add(lblSt); tabS.Controls.Add(tb);
        tc = new TabControl();
        tc.Dock = DockStyle.Fill;
        tc.TabPages.Add(tabC); tc.TabPages.Add(tabS);
        // Loads statistics automatically only when the second tab is selected and no load has
        // succeeded yet.
        tc.SelectedIndexChanged += delegate { if (tc.SelectedIndex == 1 && !statsLoaded) LoadStats(); };
        Controls.Add(tc);
        KeyPreview = true;
        // KeyPreview lets the form see F5 before the focused control does; F5 refreshes whichever
        // tab is current.
        KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.F5) { if (tc.SelectedIndex == 1) LoadStats(); else RefreshCounts(); } };
        // The saved table is shown first, so the user sees the last values while the fresh query
        // runs.
        Shown += delegate { ShowLast(); RefreshCounts(); };
    }

    private void ShowAbout()
    {
        string text = "dW_users v" + AppInfo.Version + "\r\n\r\n[갱신 내역]\r\n" + string.Join("\r\n", AppInfo.History) + "\r\n\r\n제작자 norvatro";
        MessageBox.Show(this, text, AppInfo.Title("버전정보"), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void LoadStats()
    {
        // Returns at once if a load is already in progress; the flag and the button are restored
        // only in the posted callback.
        if (busySt) return;
        busySt = true;
        btnStat.Enabled = false;
        lblSt.Text = "통계 조회 중...";
        new Thread(delegate()
        {
            Dictionary<string, object> d = null;
            Exception err = null;
            // A failure is captured rather than thrown, so the UI callback can show its message.
            try { d = Stats.Fetch(); } catch (Exception e) { err = e; }
            try {
                // The empty catch swallows a failure to post back, for example once the form's
                // window is gone.
                BeginInvoke((MethodInvoker)delegate
                {
                    busySt = false;
                    btnStat.Enabled = true;
                    // If Fetch returns null without throwing, the message carries no detail, and
                    // statsLoaded stays false.
                    if (d == null) { lblSt.Text = "통계를 가져오지 못했습니다." + (err != null ? " (" + err.Message + ")" : ""); return; }
                    statsLoaded = true;
                    FillStats(d);
                    lblSt.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 조회 · 의견함의 [방문·다운로드 통계]와 같은 값";
                });
            } catch { }
        }) { IsBackground = true }.Start();
    }

    private static string Txt(object o)
    {
        // Invariant culture makes numbers print with a dot decimal separator whatever the system
        // locale is.
        return o == null ? "" : Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string G(Dictionary<string, object> o, string k)
    {
        return o != null && o.ContainsKey(k) ? Txt(o[k]) : "";
    }

    private static int Num(Dictionary<string, object> o, string k)
    {
        object v = o != null && o.ContainsKey(k) ? o[k] : null;
        // Only a value boxed as double is converted, truncating toward zero (12.9 becomes 12); a
        // missing key, null dictionary or any other type gives 0.
        return v is double ? (int)(double)v : 0;
    }

    private void Section(string t)
    {
        ListViewItem it = new ListViewItem(t);
        // Each section row gets its own bold copy of the list font, with a pale blue background.
        it.Font = new Font(lvStat.Font, FontStyle.Bold);
        it.BackColor = Color.FromArgb(238, 242, 250);
        lvStat.Items.Add(it);
    }

    private void Head(string t)
    {
        ListViewItem it = new ListViewItem(t);
        it.ForeColor = Color.DimGray;
        lvStat.Items.Add(it);
    }

    private void Row(string k, string v)
    {
        ListViewItem it = new ListViewItem(k);
        it.SubItems.Add(v);
        lvStat.Items.Add(it);
    }

    private void Pairs(string title, Dictionary<string, object> o, string key)
    {
        // The value under key must be a list of lists, each holding a label and a value, such as
        // [label, 12]; a missing, wrongly typed or empty list produces one placeholder row.
        List<object> rows = o != null && o.ContainsKey(key) ? o[key] as List<object> : null;
        if (rows == null || rows.Count == 0) { Row("  " + title, "(없음)"); return; }
        foreach (object r in rows)
        {
            List<object> p = r as List<object>;
            // Entries with fewer than two elements are skipped silently.
            if (p != null && p.Count >= 2) Row("  " + title + " · " + Txt(p[0]), Txt(p[1]));
        }
    }

    private void Recent(Dictionary<string, object> o, bool visit)
    {
        // Each element of "recent" must be a dictionary; any other element is skipped.
        List<object> rows = o != null && o.ContainsKey("recent") ? o["recent"] as List<object> : null;
        if (rows == null || rows.Count == 0) { Row("(기록 없음)", ""); return; }
        foreach (object r in rows)
        {
            Dictionary<string, object> e = r as Dictionary<string, object>;
            if (e == null) continue;
            // Visit rows show time, site and path; download rows show time, site and app.
            string k = G(e, "t") + "  " + G(e, "site") + (visit ? "  " + G(e, "path") : "  " + G(e, "app"));
            string v = G(e, "dev") + " / " + G(e, "os");
            // Visits add the browser and, only if present, the "nw" field; downloads add "act"
            // only when it is non-empty.
            if (visit) v += " / " + G(e, "br") + (G(e, "nw") != "" ? " · " + G(e, "nw") : "");
            else if (G(e, "act") != "") v += " · " + G(e, "act");
            Row(k, v);
        }
    }

    private void FillStats(Dictionary<string, object> d)
    {
        // A missing or wrongly typed section is replaced by an empty dictionary, so every row
        // still appears, with 0 counts and placeholder rows.
        Dictionary<string, object> v = d.ContainsKey("visit") ? d["visit"] as Dictionary<string, object> : null;
        Dictionary<string, object> x = d.ContainsKey("down") ? d["down"] as Dictionary<string, object> : null;
        if (v == null) v = new Dictionary<string, object>();
        if (x == null) x = new Dictionary<string, object>();
        // BeginUpdate and EndUpdate suspend repainting while the list is cleared and refilled.
        lvStat.BeginUpdate();
        lvStat.Items.Clear();
        Head("조회 기준  " + G(d, "at"));
        Section("페이지 방문");
        Row("전체", Txt(Num(v, "total")));
        Row("오늘", Txt(Num(v, "today")));
        Row("어제", Txt(Num(v, "yday")));
        Row("최근 7일", Txt(Num(v, "d7")));
        Row("오늘 방문자 (고유)", Txt(Num(v, "uniqT")));
        Row("7일 방문자 (고유)", Txt(Num(v, "uniq7")));
        Row("신규", Txt(Num(v, "nw")));
        Row("재방문", Txt(Num(v, "rt")));
        Pairs("사이트별", v, "site");
        Pairs("유입경로별", v, "src");
        Pairs("경로별", v, "path");
        Pairs("기기별", v, "dev");
        Pairs("OS별", v, "os");
        Pairs("브라우저별", v, "br");
        Section("홈페이지 다운로드");
        Row("전체", Txt(Num(x, "total")));
        Row("오늘", Txt(Num(x, "today")));
        Row("어제", Txt(Num(x, "yday")));
        Row("최근 7일", Txt(Num(x, "d7")));
        Pairs("앱별", x, "app");
        Pairs("동작별", x, "act");
        Pairs("사이트별", x, "site");
        Pairs("유입경로별", x, "src");
        Section("최근 방문 (최신 30건)");
        Recent(v, true);
        Section("최근 다운로드 (최신 30건)");
        Recent(x, false);
        lvStat.EndUpdate();
    }

    private void UpdateExclUi()
    {
        bool on = Exclusion.On();
        btnExcl.Text = "이 PC 집계 제외: " + (on ? "ON" : "OFF");
        Font old = exclFont;
        // The new font is assigned before the old one is disposed, so the button never holds a
        // disposed font.
        btnExcl.Font = exclFont = new Font(Font, on ? FontStyle.Bold : FontStyle.Regular);
        if (old != null) old.Dispose();
        btnExcl.ForeColor = on ? Color.FromArgb(0, 120, 60) : SystemColors.ControlText;
        // When exclusion is on, the label is left as it is; Show writes the exclusion figures
        // after each refresh.
        if (!on) lblExcl.Text = "켜면 이 PC 는 집계에서 빠지고, 이미 센 수는 모든 PC 의 표에서 빠집니다.";
    }

    private void ToggleExcl()
    {
        bool v = !Exclusion.On();
        // If saving the setting throws, a warning is shown and the UI and counts are not
        // refreshed.
        try { Exclusion.Set(v); }
        catch (Exception ex) { MessageBox.Show(this, "레지스트리에 기록하지 못했습니다.\r\n(" + ex.Message + ")", AppInfo.Title("이 PC 집계 제외"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        UpdateExclUi();
        // The counts are refreshed because exclusion changes what Work subtracts.
        RefreshCounts();
    }

    private void RefreshCounts()
    {
        if (busy) return;
        busy = true;
        btnRef.Enabled = false;
        // The exclusion button stays disabled during a refresh, so the setting cannot change while
        // counts are being combined.
        btnExcl.Enabled = false;
        lblStat.Text = "조회 중...";
        new Thread(Work) { IsBackground = true }.Start();
    }

    private static string Get(string url)
    {
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
        // Connect and read each time out after 8 seconds; every error propagates to the caller.
        r.Timeout = 8000; r.ReadWriteTimeout = 8000;
        r.UserAgent = "Mozilla/5.0 dW_users/" + AppInfo.Version;
        using (WebResponse s = r.GetResponse())
        using (StreamReader rd = new StreamReader(s.GetResponseStream(), Encoding.UTF8)) return rd.ReadToEnd();
    }

    private static int GetCount(string key)
    {
        try
        {
            string body = Get(Api + key);
            // Takes the first "value": digits pair in the body, so {"value": 42} gives 42; a body
            // without a match gives 0.
            Match m = Regex.Match(body, "\"value\"\\s*:\\s*(\\d+)");
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }
        catch (WebException we)
        {
            HttpWebResponse resp = we.Response as HttpWebResponse;
            // A 404 means the counter has never been created, so it counts as 0; every other
            // failure, including an int.Parse overflow, returns -1, which marks a failed count.
            if (resp != null && resp.StatusCode == HttpStatusCode.NotFound) return 0;
            return -1;
        }
        catch { return -1; }
    }

    private static List<AppRow> LoadVersions(out bool fromNet)
    {
        List<AppRow> list = new List<AppRow>();
        fromNet = false;
        try
        {
            string txt = null;
            // The fallback URL is tried only if the primary request failed or returned an empty
            // body.
            try { txt = Get(VerUrl); } catch { }
            if (string.IsNullOrEmpty(txt))
                try { txt = Get(FallbackVerUrl); } catch { }
            // An exception from Parse is swallowed, and list stays empty.
            list = AppList.Parse(txt);
        }
        catch { }
        // fromNet is true only when a non-empty list was parsed; otherwise the built-in Fallback
        // table is returned.
        if (list.Count > 0) { fromNet = true; return list; }
        foreach (string[] a in Fallback)
        {
            AppRow r = new AppRow();
            r.Key = a[0];
            r.Ver = a[1];
            list.Add(r);
        }
        return list;
    }

    private static List<string> KeysFor(AppRow r)
    {
        // The order of the keys matters: index 0 is the install count, 1 the current-version
        // count, 2 and 3 their exclusion counters, and Work reads them by these indexes. For key
        // "zip" and version "1.8.0", the current-version key ends in "_v1_8_0".
        string keyVer = "selberio_dw_" + r.Key;
        string cur = "_v" + r.Ver.Replace('.', '_');
        List<string> keys = new List<string>(new string[] {
            keyVer + "_install",
            keyVer + cur,
            keyVer + "_install_excl",
            keyVer + cur + "_excl"
        });
        // For hwpdf, four more keys in the same order occupy indexes 4 to 7.
        if (r.Key == "hwpdf")
        {
            // 분리 전 PDF 만 따로 쓰던 시절의 count 도 합산한다.
            keys.AddRange(new string[] {
                "selberio_dw_pdf_install",
                "selberio_dw_pdf" + cur,
                "selberio_dw_pdf_install_excl",
                "selberio_dw_pdf" + cur + "_excl"
            });
        }
        return keys;
    }

    /// <summary>count API 를 모두 병렬로 호출한다.</summary>
    private static void FetchAll(List<string> keys, Dictionary<string, int> into)
    {
        // Skips keys already in into and duplicates within the batch, so a second call queries
        // only new keys.
        List<string> todo = new List<string>();
        foreach (string k in keys)
            if (!into.ContainsKey(k) && !todo.Contains(k)) todo.Add(k);
        if (todo.Count == 0) return;

        int left = todo.Count;
        // The last worker to finish decrements left to zero and sets the event.
        ManualResetEvent done = new ManualResetEvent(false);
        foreach (string k in todo)
        {
            string key = k;
            ThreadPool.QueueUserWorkItem(delegate
            {
                int v = -1;
                try { v = GetCount(key); }
                catch { }
                finally
                {
                    // Workers write concurrently, so the dictionary is locked; any failure is
                    // stored as -1.
                    lock (into) into[key] = v;
                    if (Interlocked.Decrement(ref left) == 0) done.Set();
                }
            });
        }
        // Waits at most 30 seconds and then returns regardless; keys not yet stored read as -1
        // through C.
        done.WaitOne(30000);
    }

    private static int C(Dictionary<string, int> d, string k)
    {
        int v;
        // A missing key returns -1 and is therefore treated as a failed count.
        lock (d) return d.TryGetValue(k, out v) ? v : -1;
    }

    private static List<AppRow> LoadLast(out string time)
    {
        time = null;
        List<AppRow> list = new List<AppRow>();
        // A missing file gives an empty list; any exception ends the read and returns the rows
        // collected so far.
        try
        {
            string p = LastPath();
            if (!File.Exists(p)) return list;
            foreach (string ln in File.ReadAllLines(p, Encoding.UTF8))
            {
                string[] f = ln.Split('|');
                // The "#time" line gives the timestamp of the saved table; every other line goes
                // to AppList.LastRow, and lines it rejects (null) are dropped.
                if (f.Length == 2 && f[0] == "#time") { time = f[1]; continue; }
                AppRow r = AppList.LastRow(ln);
                if (r != null) list.Add(r);
            }
        }
        catch { }
        return list;
    }

    private void ShowLast()
    {
        string t;
        List<AppRow> list = LoadLast(out t);
        // Does nothing when there is no saved table, leaving the list empty until Work finishes.
        if (list.Count == 0) return;
        FillTable(list);
        lblStat.Text = "지난 조회 결과" + (t != null ? " (" + t + ")" : "") + " · 새로 조회 중...";
    }

    private void Work()
    {
        bool fromNet = false;
        List<AppRow> netRows = null;
        // The version list is fetched on its own thread, so counting can start from the saved rows
        // without waiting for the network.
        Thread fetch = new Thread(delegate()
        {
            bool net;
            List<AppRow> v = LoadVersions(out net);
            if (net) { netRows = v; fromNet = true; }
        });
        fetch.IsBackground = true;
        fetch.Start();
        string lastTime;
        List<AppRow> rows = LoadLast(out lastTime);
        bool cached = rows.Count > 0;
        // With no saved table, waits up to 20 seconds for the version list; if it failed or timed
        // out, netRows is still null and the Fallback table is used.
        if (!cached)
        {
            fetch.Join(20000);
            rows = netRows;
        }
        if (rows == null || rows.Count == 0)
        {
            rows = new List<AppRow>();
            foreach (string[] a in Fallback)
            {
                AppRow r = new AppRow();
                r.Key = a[0];
                r.Ver = a[1];
                rows.Add(r);
            }
        }
        exclOn = Exclusion.On();
        // When this PC is excluded, SendShared runs first; its errors are logged, not shown.
        if (exclOn)
            try { Exclusion.SendShared(); }
            catch (Exception ex) { Program.Log(ex); }
        Dictionary<string, int> c = new Dictionary<string, int>();
        List<string> keys = new List<string>();
        // The excluded-PC counter is queried in the same batch; its value becomes exclPcs.
        keys.Add(Exclusion.PcKey);
        foreach (AppRow r in rows) keys.AddRange(KeysFor(r));
        FetchAll(keys, c);
        // With a saved table, the join comes only after the first batch, so the version fetch and
        // the counting overlap.
        if (cached) fetch.Join(20000);
        // A network version list replaces the rows. The second FetchAll queries only keys missing
        // from c, for example the new "_v1_9_0" keys after a version moves from 1.8.0 to 1.9.0.
        if (fromNet && netRows != null && netRows.Count > 0)
        {
            rows = netRows;
            // 갱신된 버전표의 키로 배치에서 빠진 것만 한 번 더 채운다.
            List<string> keys2 = new List<string>();
            foreach (AppRow r in rows) keys2.AddRange(KeysFor(r));
            FetchAll(keys2, c);
        }
        int excI = 0, excL = 0;
        foreach (AppRow a in rows)
        {
            List<string> k = KeysFor(a);
            int rawInstall = C(c, k[0]);
            int rawLatest = C(c, k[1]);
            // A failed exclusion counter (-1) is treated as 0, so it never raises the displayed
            // count.
            int counterInstall = Math.Max(0, C(c, k[2]));
            int counterLatest = Math.Max(0, C(c, k[3]));
            if (k.Count > 4)
            {
                int oldCI = C(c, k[4]), oldCL = C(c, k[5]);
                // For hwpdf, the old counts are added, so 100 plus 40 gives 140; if either part
                // failed, the total is -1.
                rawInstall = (rawInstall < 0 || oldCI < 0) ? -1 : rawInstall + oldCI;
                rawLatest = (rawLatest < 0 || oldCL < 0) ? -1 : rawLatest + oldCL;
                counterInstall += Math.Max(0, C(c, k[6]));
                counterLatest += Math.Max(0, C(c, k[7]));
            }
            excI += counterInstall;
            excL += counterLatest;
            // Subtracts excluded installs and clamps at 0: raw 120 with 5 excluded shows 115. A
            // failed raw count stays -1 and displays as a failure.
            a.Install = rawInstall < 0 ? -1 : Math.Max(0, rawInstall - counterInstall);
            a.Latest = rawLatest < 0 ? -1 : Math.Max(0, rawLatest - counterLatest);
        }
        // The exclusion totals sum over all rows, including rows whose raw count failed.
        exclIns = excI; exclLat = excL; exclPcs = Math.Max(0, C(c, Exclusion.PcKey));
        try
        {
            // Show must run on the UI thread; if the form is gone, the empty catch drops the
            // result.
            BeginInvoke((MethodInvoker)delegate
            {
                Show(rows, fromNet);
            });
        }
        catch { }
    }

    /// <summary>
    /// Returns the number of failed cells, up to two per row; failed cells are left out of the
    /// totals. A row with Install -1 and Latest 3 adds 1 failure and 3 to the latest total.
    /// </summary>
    private int FillTable(List<AppRow> rows)
    {
        lv.BeginUpdate();
        lv.Items.Clear();
        int ti = 0, tl = 0, fail = 0;
        foreach (AppRow a in rows)
        {
            ListViewItem it = new ListViewItem(a.Key);
            it.SubItems.Add(N(a.Install));
            it.SubItems.Add(N(a.Latest));
            it.SubItems.Add("v" + a.Ver);
            lv.Items.Add(it);
            if (a.Install >= 0) ti += a.Install; else fail++;
            if (a.Latest >= 0) tl += a.Latest; else fail++;
        }
        ListViewItem tot = new ListViewItem("합계");
        tot.SubItems.Add(ti.ToString());
        tot.SubItems.Add(tl.ToString());
        tot.SubItems.Add("");
        tot.Font = new Font(lv.Font, FontStyle.Bold);
        tot.BackColor = Color.FromArgb(235, 240, 250);
        lv.Items.Add(tot);
        lv.EndUpdate();
        return fail;
    }

    private static string N(int v) { return v < 0 ? "실패" : v.ToString(); }

    private static string LastPath()
    {
        // Creates the per-user application-data folder on every call, so writers and readers never
        // meet a missing directory.
        string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "dW_users");
        Directory.CreateDirectory(d);
        return Path.Combine(d, "last.txt");
    }

    /// <summary>이전 조회 결과와 비교해 바뀐 수만 안내한다.</summary>
    private void CompareLast(List<AppRow> rows)
    {
        // prev maps each program key to its saved fields Key|Ver|Install|Latest; first stays true
        // when no saved file exists.
        Dictionary<string, string[]> prev = new Dictionary<string, string[]>();
        bool first = true;
        DateTime prevAt = DateTime.MinValue;
        string curExcl = Exclusion.On() ? "1" : "0";
        string prevExcl = null;
        try
        {
            string p = LastPath();
            if (File.Exists(p))
            {
                first = false;
                foreach (string ln in File.ReadAllLines(p, Encoding.UTF8))
                {
                    string[] f = ln.Split('|');
                    if (f.Length == 2 && f[0] == "#time") DateTime.TryParse(f[1], out prevAt);
                    else if (f.Length == 2 && f[0] == "#excl") prevExcl = f[1];
                    else if (f.Length >= 4) prev[f[0]] = f;
                }
            }
        }
        catch { }
        // 기준선 PC 제외 상태가 바뀌면 설치/최신 버전 사용의 뜻이 달라진다.
        if (!first && prevExcl != curExcl) first = true;
        // first only suppresses the "newly added" lines; keys found in prev are still compared
        // even after the exclusion state changes.
        StringBuilder sb = new StringBuilder();
        foreach (AppRow a in rows)
        {
            string[] o;
            if (!prev.TryGetValue(a.Key, out o))
            {
                if (!first && a.Install > 0) sb.AppendLine(a.Key + " : 새로 추가 (설치 " + a.Install + ")");
                continue;
            }
            int oi, ol;
            // An unparsable saved number counts as 0.
            int.TryParse(o[2], out oi);
            int.TryParse(o[3], out ol);
            List<string> d = new List<string>();
            // A failed install (-1) is never reported; 100 becoming 103 is reported as "+3
            // (100→103)".
            if (a.Install >= 0 && a.Install != oi) d.Add("설치 " + Sign(a.Install - oi) + " (" + oi + "→" + a.Install + ")");
            if (a.Latest >= 0)
            {
                // When the version changed, the usage of the new version is reported instead of a
                // difference, since the two counters differ.
                if (o[1] != a.Ver) d.Add("새 버전 v" + a.Ver + " 사용 " + a.Latest + " (이전 v" + o[1] + " " + ol + ")");
                else if (a.Latest != ol) d.Add("최신 버전 사용 " + Sign(a.Latest - ol) + " (" + ol + "→" + a.Latest + ")");
            }
            if (d.Count > 0) sb.AppendLine(a.Key + " : " + string.Join(", ", d.ToArray()));
        }
        try
        {
            List<string> lines = new List<string>();
            lines.Add("#time|" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            lines.Add("#excl|" + curExcl);
            foreach (AppRow a in rows)
            {
                string[] o;
                prev.TryGetValue(a.Key, out o);
                // A failed install is saved as the previous value, or "0" without one; a failed
                // latest value reuses the previous one only when the version is unchanged.
                string vi = a.Install >= 0 ? a.Install.ToString() : (o != null ? o[2] : "0");
                // 이번에 실패한 항목은 이전 실측값으로 메운다 (가짜 증가 방지).
                string vl = a.Latest >= 0 ? a.Latest.ToString() : (o != null && o[1] == a.Ver ? o[3] : "0");
                lines.Add(a.Key + "|" + a.Ver + "|" + vi + "|" + vl);
            }
            // The file is rewritten on every refresh, so the next comparison is made against this
            // result.
            File.WriteAllLines(LastPath(), lines.ToArray(), Encoding.UTF8);
        }
        catch { }
        if (sb.Length > 0)
        {
            // If the saved time was missing or could not be parsed, prevAt stays at MinValue and a
            // generic header is used.
            string head = prevAt > DateTime.MinValue ? prevAt.ToString("yyyy-MM-dd HH:mm") + " 조회 이후" : "지난번 조회 이후";
            MessageBox.Show(this, head + " 바뀐 내용\r\n\r\n" + sb.ToString().TrimEnd(), AppInfo.Title("변경 알림"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Only positive differences get an explicit plus sign; negative values keep their own minus
    /// sign, and zero prints as "0".
    /// </summary>
    private static string Sign(int d) { return (d > 0 ? "+" : "") + d; }

    private void Show(List<AppRow> rows, bool fromNet)
    {
        int fail = FillTable(rows);
        // fromNet false means the version list could not be read and the saved or built-in
        // versions were used.
        lblStat.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 조회" + (fromNet ? "" : " (버전표 못 읽음 → 지난 버전표 사용)") + (fail > 0 ? " / 실패 " + fail + "건" : "");
        // busy is cleared and the buttons are re-enabled only here, which ends the refresh that
        // RefreshCounts started.
        busy = false;
        btnRef.Enabled = true;
        btnExcl.Enabled = true;
        UpdateExclUi();
        string ex = "제외 PC " + exclPcs + "대 (설치 -" + exclIns + " · 최신 -" + exclLat + " 반영)";
        // The label is overwritten only when this PC is excluded or some exclusion exists;
        // otherwise the hint set by UpdateExclUi remains.
        if (exclOn) lblExcl.Text = ex + " · 이 PC 제외 중";
        else if (exclPcs > 0 || exclIns + exclLat > 0) lblExcl.Text = ex + " · 이 PC 는 집계 중";
        // Runs last, so any change message box appears over a table that is already filled.
        CompareLast(rows);
    }
}
