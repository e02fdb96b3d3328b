using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class JobTests : Isolated {
    /// <summary>
    /// Joins the cells of the first row whose first cell equals key, separated by single spaces;
    /// First throws when no row matches, which fails the test.
    /// </summary>
    static string Row(App app, string key) { return string.Join(" ", app.Table().First(r => r[0] == key)); }

    [Fact]
    public void InstallCounts_ReadsEveryRowLessTheExclusionCountersWithATotal() {
        using (var app = new App()) {
            string stat = app.Queried();
            // These are the status-line markers that appear when the version table can't be read
            // and when counts fail, as the next test shows.
            Assert.DoesNotContain("버전표 못 읽음", stat);
            Assert.DoesNotContain("실패", stat);
            Assert.Equal(new[] { "capture 118 79 v1.13.0", "hwpdf 80 25 v2.4.1", "trans 40 25 v1.9.0", "image_edit 15 10 v1.4", "viewer 12 9 v1.5", "zip 60 33 v1.8.0", "합계 325 181 " },
                app.Table().Select(r => string.Join(" ", r)));
        }
    }

    [Fact]
    public void InstallCounts_UseTheBuiltInTableWithoutAVersionTable_AndShowFailuresWhileTheLastResultStays() {
        // With no version table, the program uses its built-in list, whose hwpdf version differs
        // from the one the sample serves.
        File.Delete(App.WebFile("dw_version.txt"));
        using (var app = new App()) {
            Assert.Contains("버전표 못 읽음", app.Queried());
            Assert.Equal("hwpdf 80 0 v2.4.0", Row(app, "hwpdf"));   // no counter for v2.4.0 yet: 404 counts as 0
        }
        // The first run has written last.txt; now the port is held by a listener that accepts
        // connections and never replies, so every request of the second run hangs until it fails.
        App.StopWeb();
        var silent = new TcpListener(IPAddress.Loopback, App.Port);   // takes connections, never answers
        silent.Start();
        try {
            using (var app = new App()) {
                // Seven rows (six apps and the total) come from last.txt while the query is still
                // running.
                app.Wait(() => app.Get<Label>("lblStat").Text == "조회 중..." && app.Table().Count == 7);
                Assert.Equal("capture 118 79 v1.13.0", Row(app, "capture"));   // the last result, shown at once
                // The count is 12, the same as six rows with two count cells each.
                Assert.Contains("실패 12건", app.Queried());
                Assert.Equal("capture 실패 실패 v1.13.0", Row(app, "capture"));
                Assert.Empty(app.Boxes);
            }
            // A failed query leaves the saved counts in last.txt untouched; the line format is
            // key|version|install|latest.
            Assert.Contains("capture|1.13.0|118|79", File.ReadAllLines(App.LastTxt));
        } finally { silent.Stop(); }
    }

    [Fact]
    public void ChangeNotice_ListsWhatChangedSinceTheLastQuery() {
        using (var app = new App()) {
            // The first run only records a baseline, so it shows no change notice.
            app.Queried();
            Assert.Empty(app.Boxes);
        }
        File.AppendAllText(App.WebFile("counts.txt"), "selberio_dw_capture_install 123\nselberio_dw_trans_v2_0_0 4\nselberio_dw_new_install 7\n");
        App.Serve();
        // Compared with the sample, trans moves to 2.0.0 and an app named new is added, while zip
        // stays the same.
        File.WriteAllText(App.WebFile("dw_version.txt"), "dW_version capture=1.13.0 hwpdf=2.4.1 trans=2.0.0 image_edit=1.4 viewer=1.5 zip=1.8.0 new=1.0 users=1.4.5");
        using (var app = new App()) {
            app.Queried();
            string box = Assert.Single(app.Boxes);
            Assert.StartsWith("변경 알림 [제작자 한결]|", box);
            Assert.Contains("capture : 설치 +3 (118→121)", box);
            Assert.Contains("trans : 새 버전 v2.0.0 사용 4 (이전 v1.9.0 25)", box);
            Assert.Contains("new : 새로 추가 (설치 7)", box);
            // Apps whose version and counts did not change are left out of the notice.
            Assert.DoesNotContain("zip", box);
        }
        Assert.Contains("trans|2.0.0|40|4", File.ReadAllLines(App.LastTxt));
    }

    [Fact]
    public void ExcludeThisPc_SendsEachMarkOnce_AndTheTableSubtractsIt() {
        // Records which keys already existed, so the finally block deletes only the keys this test
        // created.
        bool hadDw = Registry.CurrentUser.OpenSubKey(@"Software\dW") != null, hadCapture = Registry.CurrentUser.OpenSubKey(@"Software\dW_capture") != null;
        try {
            // These are the capture values this PC's exclusion sends marks for.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\dW_capture")) { k.SetValue("CountInstall", "1"); k.SetValue("CountVer", "1.13.0"); }
            using (var app = new App()) {
                app.Queried();
                app.Click("이 PC 집계 제외");
                app.Queried();
                // Once the marks are sent, capture drops by one in both count columns.
                Assert.Equal("capture 117 78 v1.13.0", Row(app, "capture"));
                Assert.Equal("제외 PC 1대 (설치 -3 · 최신 -2 반영) · 이 PC 제외 중", app.Ui(() => app.Get<Label>("lblExcl").Text));
                app.Click("새로고침");
                app.Queried();
                Assert.Equal("capture 117 78 v1.13.0", Row(app, "capture"));   // nothing sent twice
                // A second click turns exclusion off again and removes ExcludeCount from
                // Software\dW.
                app.Click("이 PC 집계 제외");
                app.Queried();
                Assert.Equal("이 PC 집계 제외: OFF", app.Ui(() => app.Get<Button>("btnExcl").Text));
                Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\dW").GetValue("ExcludeCount"));
            }
        } finally {
            // Passing false means a missing key does not throw.
            if (!hadDw) Registry.CurrentUser.DeleteSubKeyTree(@"Software\dW", false);
            if (!hadCapture) Registry.CurrentUser.DeleteSubKeyTree(@"Software\dW_capture", false);
        }
    }

    [Fact]
    public void VersionInfo_ShowsTheVersionAndTheHistory() {
        using (var app = new App()) {
            app.Click("버전정보");
            app.Wait(() => app.Boxes.Count == 1);
            Assert.StartsWith("버전정보 [제작자 한결]|dW_users v1.4.5", app.Boxes[0]);
            Assert.Contains("v1.0.0 (2026-12-01)", app.Boxes[0]);
        }
    }

    [Fact]
    public void UpdateCheck_SaysNewerUpToDateOrCouldNotRead_TryingTheFallback() {
        using (var app = new App()) {
            // Each check clears the boxes, clicks, waits for exactly one box and returns its
            // "title|text".
            Func<string> check = () => { app.Boxes.Clear(); app.Click("업데이트 확인"); app.Wait(() => app.Boxes.Count == 1); return app.Boxes[0]; };
            Assert.Contains("새 버전 v1.4.6 이 있습니다. (현재 v1.4.5)", check());
            File.WriteAllText(App.WebFile("dw_version.txt"), "dW_version capture=1.13.0 users=1.4.5");
            Assert.Contains("최신 버전입니다. (v1.4.5)", check());
            // With no users= entry in the main table, the fallback address is read.
            File.WriteAllText(App.WebFile("dw_version.txt"), "dW_version capture=1.13.0");   // no users=: the fallback is read
            File.WriteAllText(App.WebFile("fallback.txt"), "dW_version users=1.4.7");
            Assert.Contains("새 버전 v1.4.7 이 있습니다.", check());
            File.Delete(App.WebFile("fallback.txt"));
            // With neither source giving a version, the box reports failure, and the reason
            // follows in parentheses after a CRLF.
            Assert.Contains("버전 정보를 가져오지 못했습니다.\r\n(", check());
        }
    }

    [Fact]
    public void Toast_ShowsANewerVersionAtTheBottomRight() {
        using (var app = new App()) {
            Form toast = null;
            // No click is needed: the toast opens on its own because the served version is newer
            // than the running one.
            app.Wait(() => (toast = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "Toast")) != null);
            Assert.Contains("새 버전 v1.4.6 이 나왔습니다.", app.Ui(() => toast.Controls[0].Text));
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // The toast's bottom-right corner is inset from the working area by UiScale.S(12) on
            // both axes, so the check holds at any scale.
            Assert.Equal(new Point(wa.Right - UiScale.S(12), wa.Bottom - UiScale.S(12)), app.Ui(() => new Point(toast.Right, toast.Bottom)));
        }
    }

    [Fact]
    public void Stats_LoadWhenTheTabOpens_AndAReplyWithoutVisitShowsWhy() {
        using (var app = new App()) {
            // Selecting the second tab is what starts the stats load.
            app.Ui(() => app.Get<TabControl>("tc").SelectedIndex = 1);
            app.Wait(() => app.Get<Label>("lblSt").Text.Contains(" 조회 · "));
            // Each row becomes "first cell=second cell", with an empty right side when the row has
            // only one cell.
            var rows = app.Ui(() => app.Get<ListView>("lvStat").Items.Cast<ListViewItem>().Select(it => it.Text + "=" + (it.SubItems.Count > 1 ? it.SubItems[1].Text : "")).ToList());
            Assert.Equal("조회 기준  2026-12-14 09:00=", rows[0]);
            Assert.Contains("전체=1234", rows);
            Assert.Contains("  사이트별 · github=800", rows);
            Assert.Contains("12-14 08:59  github  /=PC / Windows / Chrome · 신규", rows);
            Assert.Contains("12-14 08:30  github  capture=PC / Windows · zip", rows);
            // The reply is valid JSON without the fields a stats reply needs, so the label shows
            // the error instead of rows.
            File.WriteAllText(App.WebFile("stats.json"), "{\"error\": \"bad key\"}");
            app.Click("통계 새로고침");
            app.Wait(() => app.Get<Label>("lblSt").Text == "통계를 가져오지 못했습니다. (통계 형식이 아닙니다.)");
        }
    }
}
