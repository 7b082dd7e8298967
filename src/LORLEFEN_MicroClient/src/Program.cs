/*
 * Reads optional key=value settings from config.ini next to the executable, decides whether the
 * server is this machine, and starts an in-process WebSocketBridge for remote hosts unless
 * something already listens on the game port locally. It then looks for the runtime executable and
 * its profile folder in several places, clears leftover lock and session files from the profile,
 * builds the game page URL and starts the runtime with it. When a bridge is running, the launcher
 * blocks until the runtime exits and then stops the bridge. Every step is written to launcher.log
 * through Log.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;

namespace ZenteLin.Client
{
    static class Program
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetProcessWorkingSetSize(IntPtr proc, int min, int max);

        /// <summary>
        /// Stays empty until Main sets it, so any Log call made before that writes nothing.
        /// </summary>
        private static string logFile = "";

        /// <summary>
        /// Appends one timestamped line per call and swallows every I/O error, so logging can never
        /// abort the launch.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                if (!string.IsNullOrEmpty(logFile))
                {
                    File.AppendAllText(logFile, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "] " + msg + "\r\n");
                }
            }
            catch { }
        }

        // ===================================================================
        // Local TCP probe.
        // Uses BeginConnect + WaitOne to bound the wait to 800 ms.
        // ===================================================================
        private static bool ProbeLocalPort(int port)
        {
            // Returns true only when the connect completed within the wait and EndConnect did not
            // throw; a refused port makes EndConnect throw, which turns the result false.
            bool ok = false;
            TcpClient tc = null;
            try
            {
                tc = new TcpClient();
                IAsyncResult ar = tc.BeginConnect(IPAddress.Loopback, port, null, null);
                bool signaled = ar.AsyncWaitHandle.WaitOne(800);
                ok = signaled && tc.Connected;
                try { tc.EndConnect(ar); } catch { ok = false; }
            }
            catch { ok = false; }
            finally
            {
                // The client is closed whatever the outcome, so a probe never leaves a socket
                // open.
                if (tc != null) { try { tc.Close(); } catch { } }
            }
            return ok;
        }


        [STAThread]
        static void Main(string[] args)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            logFile = Path.Combine(baseDir, "launcher.log");

            try
            {
                Log("==================================================");
                Log("นครนิรันดร์ Online (The Empire of Eternity) Launcher v1.0.3");
                Log("BaseDirectory: " + baseDir);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // 1. อ่านไฟล์ config.ini
                string configPath = Path.Combine(baseDir, "config.ini");
                // Defaults used when config.ini is missing or lacks a key.
                string serverHost = "https://game.example";
                string webPort = "80";
                string gamePort = "8011";
                string zoneId = "1";
                string gameTitle = "นครนิรันดร์ Online (The Empire of Eternity)";

                if (File.Exists(configPath))
                {
                    Log("Parsing config.ini: " + configPath);
                    string[] lines = File.ReadAllLines(configPath);
                    foreach (string line in lines)
                    {
                        string trimmed = line.Trim();
                        // Blank lines, lines starting with ';' or '#', and lines without '=' are
                        // skipped. An unknown key is ignored, and a repeated key keeps its last
                        // value.
                        if (trimmed.StartsWith(";") || trimmed.StartsWith("#") || !trimmed.Contains("=")) continue;
                        // The limit of 2 splits only at the first '=', so a value may itself
                        // contain '='; for example "GameTitle=a=b" gives key "GameTitle" and value
                        // "a=b".
                        string[] parts = trimmed.Split(new char[] { '=' }, 2);
                        string key = parts[0].Trim();
                        string val = parts[1].Trim();

                        // Key names match case-insensitively, while values are kept exactly as
                        // written after trimming.
                        if (key.Equals("ServerHost", StringComparison.OrdinalIgnoreCase)) serverHost = val;
                        else if (key.Equals("WebPort", StringComparison.OrdinalIgnoreCase)) webPort = val;
                        else if (key.Equals("GamePort", StringComparison.OrdinalIgnoreCase)) gamePort = val;
                        else if (key.Equals("ZoneId", StringComparison.OrdinalIgnoreCase)) zoneId = val;
                        else if (key.Equals("GameTitle", StringComparison.OrdinalIgnoreCase)) gameTitle = val;
                    }
                }
                else
                {
                    Log("config.ini not found, using default configuration");
                }

                // 2. ตรวจสอบว่าเชื่อมต่อที่เครื่อง Localhost หรือ Remote
                string hostNameOnly = serverHost.Replace("https://", "").Replace("http://", "").TrimEnd('/');
                bool isLocal = hostNameOnly.Equals("127.0.0.1") || hostNameOnly.Equals("localhost", StringComparison.OrdinalIgnoreCase);

                // 3. เริ่มสตาร์ท WebSocket-to-TCP Bridge เพื่อให้ Pale Moon ที่เป็น WebSocket ต่อเข้าเซิร์ฟเกมดิบ TCP ได้
                WebSocketBridge bridge = null;
                int bridgePort = 8011;
                // A GamePort that is not a number leaves the port at 8011.
                if (int.TryParse(gamePort, out int parsedPort)) bridgePort = parsedPort;

                // Loop guard: if a gateway is already listening on 127.0.0.1:<GamePort>,
                // a bridge is already running. Starting another one would forward
                // requests back into itself, so no bridge is started in that case.
                bool existingGateway = !isLocal && ProbeLocalPort(bridgePort);
                if (existingGateway)
                {
                    Log("Local game gateway detected on 127.0.0.1:" + bridgePort + " (server host). " +
                        "Loop guard: bridge disabled, direct socket mode active.");
                }

                // Exactly one of three paths follows: a remote host with no listener starts the
                // bridge, a local host only logs, and a remote host with a listener was already
                // logged above and starts nothing.
                if (!isLocal && !existingGateway)
                {
                    // Connecting to a remote/online domain, spin up local WebSocket<->Raw TCP bridge
                    bridge = new WebSocketBridge(bridgePort, hostNameOnly, Log);
                    bridge.Start();
                }
                else if (isLocal)
                {
                    Log("LocalHost mode detected. Native direct socket mode active.");
                }

                // 4. เรียกใช้งาน Pale Moon Runtime (Auto-detect local or default paths)
                string runtimePath = Path.Combine(baseDir, "runtime", "palemoon.exe");
                Log("Checking local runtimePath: " + runtimePath + " (Exists: " + File.Exists(runtimePath) + ")");
                // Each fallback is checked only when every earlier location is missing. The order
                // is the runtime folder under the base directory, then the development layout two
                // levels up, then the standard install path.
                if (!File.Exists(runtimePath))
                {
                    // Fallback 1: สำหรับนักพัฒนาที่เปิดรันจาก bin/ZenteLin.exe ของโฟลเดอร์ LORLEFEN_Launcher
                    string devPath = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "LORLEFEN_MicroClient", "runtime", "palemoon.exe"));
                    Log("Checking dev runtimePath: " + devPath + " (Exists: " + File.Exists(devPath) + ")");
                    if (File.Exists(devPath))
                    {
                        runtimePath = devPath;
                    }
                }
                if (!File.Exists(runtimePath))
                {
                    // Fallback 2: ตำแหน่งติดตั้งหลักบนระบบปฏิบัติการ Windows มาตรฐาน
                    string sysPath = @"C:\Program Files\Pale Moon\palemoon.exe";
                    Log("Checking sys runtimePath: " + sysPath + " (Exists: " + File.Exists(sysPath) + ")");
                    if (File.Exists(sysPath))
                    {
                        runtimePath = sysPath;
                    }
                }

                if (!File.Exists(runtimePath))
                {
                    Log("ERROR: runtime/palemoon.exe not found anywhere!");
                    MessageBox.Show("ไม่พบไฟล์แกนหลักไมโครไคลเอนต์ (runtime/palemoon.exe)!\n\nกรุณาตรวจสอบว่าได้ทำการแตกไฟล์ ZIP ทั้งหมดเรียบร้อยแล้ว หรือดาวน์โหลดตัวเกมเวอร์ชันสมบูรณ์จาก:\nhttps://" + hostNameOnly + "/download/", gameTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // The bridge was already started above, so it is stopped before this early
                    // return.
                    if (bridge != null) bridge.Stop();
                    return;
                }

                // ตำแหน่งโปรไฟล์ปกติ
                string profilePath = Path.Combine(baseDir, "profile");
                Log("Checking local profilePath: " + profilePath + " (Exists: " + Directory.Exists(profilePath) + ")");
                
                // Fallback 1 for profile in dev bin directory
                if (!Directory.Exists(profilePath))
                {
                    string devProfile = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "LORLEFEN_MicroClient", "profile"));
                    Log("Checking dev profilePath: " + devProfile + " (Exists: " + Directory.Exists(devProfile) + ")");
                    // If neither profile folder exists, cleanup is skipped and the runtime is
                    // started without -profile.
                    if (Directory.Exists(devProfile)) profilePath = devProfile;
                }

                // 🧹 Clear existing ghost lock and session-store files (Fix orange-lock after crash / kill)
                if (Directory.Exists(profilePath))
                {
                    try
                    {
                        string parentLock = Path.Combine(profilePath, "parent.lock");
                        if (File.Exists(parentLock))
                        {
                            File.Delete(parentLock);
                            Log("Cleaned parent.lock");
                        }
                        string checkpointFile = Path.Combine(profilePath, "sessionCheckpoints.json");
                        if (File.Exists(checkpointFile))
                        {
                            File.Delete(checkpointFile);
                            Log("Cleaned sessionCheckpoints.json");
                        }
                        string[] files = Directory.GetFiles(profilePath, "sessionstore*");
                        foreach (string f in files)
                        {
                            // Each sessionstore file has its own try, so one file that cannot be
                            // deleted does not stop the rest. The outer catch only logs failures
                            // from the earlier steps.
                            try { File.Delete(f); Log("Cleaned " + Path.GetFileName(f)); } catch { }
                        }
                    }
                    catch (Exception ex) { Log("Lock cleanup note: " + ex.Message); }
                }

                // ประกอบ URL เข้าหน้าเว็บหน้า Client
                string targetUrl;
                if (webPort == "80" || webPort == "443" || serverHost.Contains("online"))
                {
                    targetUrl = string.Format("https://{0}/client/game.php?s={1}", hostNameOnly, zoneId);
                }
                else
                {
                    targetUrl = string.Format("http://{0}:{1}/client/game.php?s={2}", hostNameOnly, webPort, zoneId);
                }

                Log("Target Game URL: " + targetUrl);

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = runtimePath;

                if (Directory.Exists(profilePath))
                {
                    // The profile path and URL are quoted so paths with spaces stay single
                    // arguments; -no-remote is passed in both branches.
                    psi.Arguments = string.Format("-no-remote -profile \"{0}\" \"{1}\"", profilePath, targetUrl);
                }
                else
                {
                    psi.Arguments = string.Format("-no-remote \"{0}\"", targetUrl);
                }

                // The working directory is the folder the chosen executable was found in,
                // whichever fallback supplied it.
                psi.WorkingDirectory = Path.GetDirectoryName(runtimePath);
                psi.UseShellExecute = true;

                Log("Starting Process: " + psi.FileName + " " + psi.Arguments);
                Process p = Process.Start(psi);
                if (p != null)
                {
                    Log("Client process started successfully with PID: " + p.Id);
                    // Raising the priority can fail, for example if the process has already
                    // exited, and that failure is ignored so the launch still counts as started.
                    try
                    {
                        // ตั้งค่าระดับความสำคัญของ CPU ให้สูงสุด (High Priority) เพื่อความลื่นไหล
                        p.PriorityClass = ProcessPriorityClass.High;
                    }
                    catch { }

                    // ถ้าเปิดสร้าง WebSocket Bridge อยู่ ต้องรอจนกว่าหน้าต่างเกมจะปิดตัวลง
                    if (bridge != null && bridge.IsActive)
                    {
                        // The bridge lives inside this process, so the launcher has to stay alive
                        // until the game exits. Without a bridge the launcher returns right after
                        // starting the runtime.
                        Log("WebSocket Bridge active. Keeping launcher background watchdog alive...");
                        p.WaitForExit();
                        Log("Game window closed by user. Terminating WebSocket bridge.");
                        bridge.Stop();
                    }
                }
                else
                {
                    Log("Process.Start returned null!");
                    if (bridge != null) bridge.Stop();
                }
                Log("Launcher finished successfully.");
            }
            catch (Exception ex)
            {
                // The full exception, including the stack trace, goes to the log, while the dialog
                // shows only the message.
                Log("CRITICAL ERROR: " + ex.ToString());
                MessageBox.Show("เกิดข้อผิดพลาดในการเปิดตัวเกม:\n" + ex.Message + "\n\nกรุณาตรวจสอบว่ามีโปรแกรม Pale Moon เปิดค้างอยู่หรือไม่", "นครนิรันดร์ Online (The Empire of Eternity)", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
