/*
 * Sets up process-wide DPI awareness, TLS, connection and thread-pool limits, then installs
 * handlers that log exceptions and show them in a message box. After that it sets the global UI
 * scale, starts auto-update and runs the main form.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

static class Program {
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();   // 모니터마다 배율(DPI) 불일치 시 블러 방지
    /// <summary>
    /// Appends a timestamped exception to error.log in a dW_users folder under local app data,
    /// creating the folder first. Any I/O failure is swallowed, so logging never throws.
    /// </summary>
    internal static void Log(Exception ex) {
        try {
            string d = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dW_users");
            System.IO.Directory.CreateDirectory(d);
            System.IO.File.AppendAllText(System.IO.Path.Combine(d, "error.log"), System.DateTime.Now.ToString() + "\r\n" + ex + "\r\n\r\n");
        } catch { }
    }
    [STAThread]
    static void Main() {
        try {
            try { SetProcessDPIAware(); } catch { }
            try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; } catch { }
            System.Net.ServicePointManager.DefaultConnectionLimit = 48;
            System.Net.ServicePointManager.Expect100Continue = false;
            // Raising the thread minimum to 48 matches the connection limit.
            System.Threading.ThreadPool.SetMinThreads(48, 48);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AppDomain.CurrentDomain.UnhandledException += (s2, e2) => {
                var x = e2.ExceptionObject as Exception;
                if (x != null) { Log(x); MessageBox.Show("오류: " + x.Message, AppInfo.Title("dW_users")); }
            };
            Application.ThreadException += (s, e) => { Log(e.Exception); MessageBox.Show(e.Exception.Message, AppInfo.Title("오류")); };
            // UI 배율 전역 초기화 (디자이너 레이아웃을 OS 배율(DPI)에 맞춰 스케일)
            using (var g = Graphics.FromHwnd(IntPtr.Zero)) UiScale.F = g.DpiX / 96.0f;
            DwUpdate.Start();   // 자동 업데이트 시작
            Application.Run(new MainForm());
        } catch (Exception ex) { Log(ex); MessageBox.Show("오류: " + ex.Message, AppInfo.Title("dW_users")); }
    }
}
