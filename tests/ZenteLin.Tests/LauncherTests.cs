/*
 * Tests the launcher end to end by running it as its own mono process against a config.ini written
 * per test, then judging it by launcher.log, the palemoon.args file the runtime writes, and
 * sockets on loopback ports. The constructor builds a fresh directory for each test instance, and
 * Start writes the config and launches. The launcher runs asynchronously, so helpers poll files
 * with fixed retry counts instead of waiting on events. Dispose kills the browser whose PID the
 * log reports, then the launcher, then removes the temporary tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ZenteLin.Client.Tests
{
    // Runs the built ZenteLin.exe with mono, on the Xvfb display of the test command, in a temporary
    // copy of the build output (its path has a space) with the stand-in browser as runtime/palemoon.exe.
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// Found once per test run by walking up from the test binary directory to the first
        /// directory that contains stubs.
        /// </summary>
        static readonly string Root = FindRoot(AppContext.BaseDirectory);
        /// <summary>
        /// The unique parent folder name contains a space, and Dispose deletes that whole parent,
        /// not just bin.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "zentelin test-" + Guid.NewGuid().ToString("N"), "bin");
        string Profile => Path.Combine(dir, "profile");
        /// <summary>
        /// Reread on every access, so polling sees new log lines; a missing or locked file reads as
        /// "".
        /// </summary>
        string LogText => Read(Path.Combine(dir, "launcher.log"));
        /// <summary>
        /// Stays null when a test fails before Start, which Dispose checks.
        /// </summary>
        Process launcher;

        public LauncherTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "runtime"));
            Directory.CreateDirectory(Profile);
            foreach (string f in new[] { "ZenteLin.exe", "ZenteLin.exe.config" })
            {
                File.Copy(Path.Combine(Root, "src", "LORLEFEN_MicroClient", "bin", f), Path.Combine(dir, f));
            }
            File.Copy(Path.Combine(Root, "stubs", "palemoon.exe"), Path.Combine(dir, "runtime", "palemoon.exe"));
        }

        [Fact]
        public void LocalModeStartsBrowserWithoutBridge()
        {
            // The comment lines and the lowercase key must be handled, since the asserted URL
            // takes its host, port 8080 and s=3 from this config.
            Start("; launcher settings\n# local test server\nserverhost=http://localhost\nWebPort=8080\nZoneId=3\n");
            Assert.True(launcher.WaitForExit(20000));
            Assert.Contains("LocalHost mode detected", LogText);
            Assert.DoesNotContain("WebSocketBridge", LogText);
            Assert.Equal(new[] { "-no-remote", "-profile", Profile, "http://localhost:8080/client/game.php?s=3" }, BrowserArgs());
        }

        [Fact]
        public void NoConfigUsesDefaultsInOnlineMode()
        {
            Start(null);
            // In online mode the launcher keeps running, so the test waits for the watchdog line
            // instead of for exit.
            WaitFor("Keeping launcher background watchdog alive");
            Assert.Contains("config.ini not found, using default configuration", LogText);
            Assert.Contains("WebSocketBridge listening on 127.0.0.1:8011 -> wss://ws.game.example/", LogText);
            Assert.Equal("https://game.example/client/game.php?s=1", BrowserArgs().Last());
        }

        [Fact]
        public void OnlineModeRelaysThroughWssAndStopsBridgeWhenBrowserCloses()
        {
            // Kill(true) in the finally block ends this server's whole process tree.
            Process server = Process.Start(Path.Combine(Root, "stubs", "game-server"), "19443");
            try
            {
                // Polls up to 60 times at 500 ms, about 30 s; if the server never listens, the
                // later asserts fail instead.
                for (int i = 0; i < 60 && !Listening(19443); i++) Thread.Sleep(500);
                Start("ServerHost=https://localhost:19443\nWebPort=443\nGamePort=18011\nZoneId=2\n");
                WaitFor("Keeping launcher background watchdog alive");
                Assert.Equal("https://localhost:19443/client/game.php?s=2", BrowserArgs().Last());
                // Each message written to GamePort 18011 must come back byte for byte after the
                // round trip through the wss server.
                using (TcpClient client = new TcpClient("127.0.0.1", 18011))
                {
                    NetworkStream stream = client.GetStream();
                    stream.ReadTimeout = 20000;
                    foreach (string message in new[] { "first message", "second" })
                    {
                        byte[] sent = Encoding.ASCII.GetBytes(message);
                        stream.Write(sent, 0, sent.Length);
                        byte[] received = new byte[sent.Length];
                        // ReadExactly keeps reading until all bytes arrive, since one Read can
                        // return a partial chunk; ReadTimeout bounds each wait.
                        stream.ReadExactly(received, 0, received.Length);
                        Assert.Equal(message, Encoding.ASCII.GetString(received));
                    }
                }
                Assert.Contains("WebSocket connected successfully to wss://", LogText);
                // Closing the browser is what should make the launcher stop the bridge and exit.
                KillBrowser();
                Assert.True(launcher.WaitForExit(20000));
                Assert.Contains("Game window closed by user. Terminating WebSocket bridge.", LogText);
                Assert.Contains("WebSocketBridge stopped.", LogText);
            }
            finally
            {
                server.Kill(true);
            }
        }

        [Fact]
        public void BridgeClosesConnectionWhenNoServerAnswers()
        {
            // Nothing listens on 19445, so the bridge accepts the local client but cannot reach
            // upstream.
            Start("ServerHost=https://localhost:19445\nGamePort=18013\n");
            WaitFor("Keeping launcher background watchdog alive");
            using (TcpClient client = new TcpClient("127.0.0.1", 18013))
            {
                client.GetStream().ReadTimeout = 30000;
                // A read of 0 bytes means the bridge closed the socket; the 30 s timeout turns a
                // hang into a failure.
                Assert.Equal(0, client.GetStream().Read(new byte[16], 0, 16));
            }
            WaitFor("ERROR: Could not establish WebSocket bridge connection");
        }

        [Fact]
        public void LoopGuardStartsNoBridgeAndDoesNotWaitForBrowser()
        {
            // Holding GamePort 18012 before the launcher starts is what the launcher must detect
            // to disable the bridge.
            TcpListener gateway = new TcpListener(IPAddress.Loopback, 18012);
            gateway.Start();
            try
            {
                Start("ServerHost=https://localhost:19444\nGamePort=18012\n");
                Assert.True(launcher.WaitForExit(20000));
                Assert.Contains("Loop guard: bridge disabled", LogText);
                Assert.DoesNotContain("WebSocketBridge listening", LogText);
                Assert.Contains("Client process started successfully", LogText);
            }
            finally
            {
                gateway.Stop();
            }
        }

        [Fact]
        public void StaleProfileFilesAreRemovedBeforeBrowserStarts()
        {
            foreach (string f in new[] { "parent.lock", "sessionCheckpoints.json", "sessionstore.jsonlz4", "sessionstore.bak", "prefs.js" })
            {
                File.WriteAllText(Path.Combine(Profile, f), "x");
            }
            Start("ServerHost=127.0.0.1\n");
            Assert.True(launcher.WaitForExit(20000));
            // Only prefs.js may survive the cleanup.
            Assert.Equal(new[] { "prefs.js" }, Directory.GetFiles(Profile).Select(Path.GetFileName));
            string log = LogText;
            // Cleaning must come before the browser start; if either line is missing, IndexOf
            // gives -1 and the range check fails.
            Assert.InRange(log.IndexOf("Cleaned parent.lock"), 0, log.IndexOf("Starting Process"));
        }

        [Fact]
        public void MissingRuntimeIsLoggedAndNoBrowserStarts()
        {
            File.Delete(Path.Combine(dir, "runtime", "palemoon.exe"));
            Start("ServerHost=localhost\n");
            WaitFor("ERROR: runtime/palemoon.exe not found anywhere!");
            Assert.DoesNotContain("Starting Process", LogText);
        }

        public void Dispose()
        {
            KillBrowser();
            // The launcher gets 5 s to exit after its browser dies before it is killed.
            if (launcher != null && !launcher.WaitForExit(5000)) launcher.Kill();
            Directory.Delete(Path.GetDirectoryName(dir), true);
        }

        void Start(string config)
        {
            if (config != null) File.WriteAllText(Path.Combine(dir, "config.ini"), config);
            // The quotes keep the path, which contains a space, as one argument.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "ZenteLin.exe") + "\"");
            psi.Environment["PALEMOON_SECONDS"] = "60";
            launcher = Process.Start(psi);
        }

        void KillBrowser()
        {
            Match pid = Regex.Match(LogText, @"started successfully with PID: (\d+)");
            // ArgumentException means the process has already exited.
            if (pid.Success) try { Process.GetProcessById(int.Parse(pid.Groups[1].Value)).Kill(); } catch (ArgumentException) { }
        }

        void WaitFor(string text)
        {
            // Waits up to 100 × 200 ms, about 20 s; the assert then fails with the log text if the
            // line never appeared.
            for (int i = 0; i < 100 && !LogText.Contains(text); i++) Thread.Sleep(200);
            Assert.Contains(text, LogText);
        }

        string[] BrowserArgs()
        {
            string path = Path.Combine(dir, "runtime", "palemoon.args");
            // A trailing newline marks the file as complete; the loop waits up to 50 × 200 ms, and
            // each line becomes one argument.
            for (int i = 0; i < 50 && !Read(path).EndsWith("\n"); i++) Thread.Sleep(200);
            return Read(path).TrimEnd('\n').Split('\n');
        }

        static bool Listening(int port)
        {
            // A successful connect means something is listening; the connection closes at once.
            try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; }
        }

        static string Read(string path)
        {
            try { return File.ReadAllText(path); } catch (IOException) { return ""; }
        }

        static string FindRoot(string from)
        {
            // TrimEnd matters because BaseDirectory ends in '/': "/a/b/" would give "/a/b", while
            // "/a/b" gives "/a".
            return Directory.Exists(Path.Combine(from, "stubs")) ? from : FindRoot(Path.GetDirectoryName(from.TrimEnd('/')));
        }
    }
}
