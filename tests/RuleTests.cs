/*
 * Calls the program's pure helpers directly (version comparison, the version-table and last.txt
 * parsers, and the JSON reader), and goes through App only to check the main form's layout and
 * what an unhandled error in an event handler produces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class RuleTests : Isolated {
    [Fact]
    public void Start_OpensMainFormWithItsTabsAndButtons() {
        using (var app = new App()) {
            Assert.Equal(new[] { "설치 수", "방문·다운로드 통계" }, app.Ui(() => app.Get<TabControl>("tc").TabPages.Cast<TabPage>().Select(t => t.Text).ToArray()));
            string[] buttons = app.Ui(() => App.All(app.Form).OfType<Button>().Select(b => b.Text).ToArray());
            // Uses Contains, so button order and any extra buttons do not matter.
            foreach (string b in new[] { "새로고침 (F5)", "버전정보", "업데이트 확인", "의견함 열기", "이 PC 집계 제외: OFF", "통계 새로고침", "통계 페이지 열기" })
                Assert.Contains(b, buttons);
        }
    }

    [Fact]
    public void Newer_ComparesPartsAsNumbers() {
        // Parts are compared as numbers, so 10 beats 9 where a string comparison would not.
        Assert.True(DwUpdate.Newer("1.10", "1.9"));
        Assert.True(DwUpdate.Newer("1.4.6", "1.4.5"));
        Assert.False(DwUpdate.Newer("1.4.5", "1.4.6"));
        // A missing trailing part is not treated as newer, and the non-numeric part in the next
        // case also gives false.
        Assert.False(DwUpdate.Newer("1.4", "1.4.0"));
        Assert.False(DwUpdate.Newer("1.4.x", "1.4.0"));
    }

    [Fact]
    public void AppList_ParsesTheFirstBlockAndSkipsUsersPdfAndPickle() {
        // Only the first dW_version block is read, so zip=9 is ignored; the period after 1.13.0 is
        // dropped, and users, pdf and dw_pickle are skipped.
        var rows = AppList.Parse("<p>dW_version capture=1.13.0. users=1.4.5 pdf=1.0 dw_pickle=2.0 hwpdf=2.4.0</p> dW_version zip=9");
        Assert.Equal(new[] { "capture:1.13.0", "hwpdf:2.4.0" }, rows.Select(r => r.Key + ":" + r.Ver));
        Assert.Empty(AppList.Parse(null));
        // Skip trims and ignores case, and it also skips an empty key.
        Assert.True(AppList.Skip(" PDF "));
        Assert.True(AppList.Skip(""));
        Assert.False(AppList.Skip("zip"));
    }

    [Fact]
    public void AppList_LastRowReadsKeyVersionAndCounts() {
        // A non-numeric count reads as 0. Lines starting with #, lines with fewer than four
        // fields, and the users key all give null.
        AppRow r = AppList.LastRow("capture|1.13.0|x|7");
        Assert.Equal(new object[] { "capture", "1.13.0", 0, 7 }, new object[] { r.Key, r.Ver, r.Install, r.Latest });
        Assert.Null(AppList.LastRow("#time|2026-12-01|1|2"));
        Assert.Null(AppList.LastRow("capture|1.13.0|3"));
        Assert.Null(AppList.LastRow("users|1.4.5|3|4"));
    }

    [Fact]
    public void Json_ParsesObjectsArraysStringsAndLiterals() {
        var d = (Dictionary<string, object>)Json.Parse(" {\"a\": [1, -2.5e1, \"x\\\"\\u00e9\\n\"], \"b\": {}, \"c\": true, \"d\": null, \"e\": false, \"a2\": []} ");
        var a = (List<object>)d["a"];
        Assert.Equal(new object[] { 1.0, -25.0, "x\"é\n" }, a.ToArray());
        Assert.Empty((Dictionary<string, object>)d["b"]);
        Assert.Equal(true, d["c"]);
        Assert.Null(d["d"]);
        Assert.Equal(false, d["e"]);
        Assert.Empty((List<object>)d["a2"]);
    }

    [Fact]
    public void UnhandledError_IsLoggedToErrorLogAndShownInABox() {
        using (var app = new App()) {
            app.Ui(() => {   // a paint handler fails once, as any event handler of the form can
                Label l = app.Get<Label>("lblStat");
                PaintEventHandler fail = null;
                // The handler removes itself before throwing, so it fails only once and the
                // repaint that follows the box does not fail again.
                fail = (s, e) => { l.Paint -= fail; throw new InvalidOperationException("boom"); };
                l.Paint += fail;
                l.Invalidate();
                return 0;
            });
            app.Wait(() => app.Boxes.Count > 0);
            Assert.Contains("오류 [제작자 한결]|boom", app.Boxes);
            // The log is written under XDG_DATA_HOME, which App points at its temporary folder.
            Assert.Contains("InvalidOperationException: boom", File.ReadAllText(Path.Combine(App.Home, "data", "dW_users", "error.log")));
        }
    }
}
