/*
 * Wraps a local web UI as a desktop app. It first checks that Start-GpmUI.ps1 sits beside the
 * executable and that Edge can be found. It then starts that script in a hidden PowerShell process
 * and polls port 8765 on the loopback address. Edge opens the page as an app window, and Main
 * blocks until that window closes, then kills the PowerShell process. If the port never answers
 * and index.html exists, the server is killed and the static page is opened instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GamingPostureManager {
    static class Program {
        [STAThread]
        static void Main(string[] args) {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string psPath = Path.Combine(appDir, "Start-GpmUI.ps1");

            if (!File.Exists(psPath)) {
                MessageBox.Show("Could not find Start-GpmUI.ps1 in: " + appDir, 
                    "Gaming Posture Manager - Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string edgePath = GetEdgePath();
            if (string.IsNullOrEmpty(edgePath) || !File.Exists(edgePath)) {
                MessageBox.Show("Microsoft Edge was not detected on this system.", 
                    "Gaming Posture Manager - Missing Dependency", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // 1. Start hidden PowerShell server
            Process psProcess = new Process();
            psProcess.StartInfo.FileName = "powershell.exe";
            // Arguments after -File go to the script itself, so -NoBrowser is passed to
            // Start-GpmUI.ps1 rather than to PowerShell.
            psProcess.StartInfo.Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + psPath + "\" -NoBrowser";
            psProcess.StartInfo.WorkingDirectory = appDir;
            psProcess.StartInfo.CreateNoWindow = true;
            // CreateNoWindow only takes effect when UseShellExecute is false.
            psProcess.StartInfo.UseShellExecute = false;
            try {
                psProcess.Start();
            } catch (Exception ex) {
                MessageBox.Show("Failed to launch background audit server: " + ex.Message, 
                    "Gaming Posture Manager - Launch Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // 2. Wait until HTTP listener is listening on port 8765
            bool isListening = false;
            // Up to 40 tries, each waiting at most 200 ms for the connect plus a 150 ms pause,
            // gives the server roughly 14 seconds to come up. Connect errors are swallowed so they
            // count as a failed try.
            for (int i = 0; i < 40; i++) {
                try {
                    using (System.Net.Sockets.TcpClient tcp = new System.Net.Sockets.TcpClient()) {
                        var ar = tcp.BeginConnect("127.0.0.1", 8765, null, null);
                        bool success = ar.AsyncWaitHandle.WaitOne(200);
                        // The wait handle also signals when a connect is refused, so Connected
                        // must be checked to confirm the port really answered.
                        if (success && tcp.Connected) {
                            isListening = true;
                            break;
                        }
                    }
                } catch { }
                System.Threading.Thread.Sleep(150);
            }

            // If index.html is missing, this falls through and Edge is still pointed at the port
            // even though nothing answered.
            if (!isListening) {
                // Fallback: if the server is not listening, end it and open index.html directly
                string indexPath = Path.Combine(appDir, "index.html");
                if (File.Exists(indexPath)) {
                    try { if (!psProcess.HasExited) psProcess.Kill(); } catch { }
                    Process.Start(indexPath);
                    return;
                }
            }

            // 3. Launch isolated Microsoft Edge monitor window and wait for it to close
            string userDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GamingPostureManager", "Profile");
            // CreateDirectory does nothing when the folder already exists, so repeat launches
            // reuse the same profile.
            Directory.CreateDirectory(userDataDir);

            Process edgeProcess = new Process();
            edgeProcess.StartInfo.FileName = edgePath;
            edgeProcess.StartInfo.Arguments = "--app=http://127.0.0.1:8765/ --window-size=1200,820 --user-data-dir=\"" + userDataDir + "\"";
            edgeProcess.StartInfo.UseShellExecute = false;
            
            try {
                edgeProcess.Start();
                // Main stays blocked here until the Edge process exits. The finally block then
                // kills the server whether the window launched or failed.
                edgeProcess.WaitForExit();
            } catch (Exception ex) {
                MessageBox.Show("Failed to launch application window: " + ex.Message, 
                    "Gaming Posture Manager - Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                // Cleanup background process on exit
                try {
                    if (!psProcess.HasExited) {
                        psProcess.Kill();
                    }
                } catch { }
            }
        }

        /// <summary>
        /// Returns the first existing msedge.exe, checking the x86 install path first, then the
        /// 64-bit path, then the App Paths registry entry. Returns null if none exist; registry
        /// errors are ignored.
        /// </summary>
        private static string GetEdgePath() {
            string[] commonPaths = new string[] {
                @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Microsoft\Edge\Application\msedge.exe"
            };

            foreach (string p in commonPaths) {
                if (File.Exists(p)) return p;
            }

            try {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe")) {
                    if (key != null) {
                        // An empty value name reads the key's default value.
                        object val = key.GetValue("");
                        if (val != null && File.Exists(val.ToString())) {
                            return val.ToString();
                        }
                    }
                }
            } catch { }

            return null;
        }
    }
}
