/*
 * Starts and supervises the local services behind a WinForms desktop shell. Main first probes a
 * loopback HTTP service on port 8765 and, if it is down, launches the bundled pythonw runtime and
 * polls until it answers. It then does the same for a Python web bridge on port 8766, which gets
 * its tokens and settings through environment variables set only around its Process.Start call. A
 * ready bridge also opens a browser workspace URL that carries the pairing token. The process
 * handles this launcher started are passed to DesktopShell, and TryStopRuntime kills them on
 * failure.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PhaseXDesktop
{
    internal static class Program
    {
        internal const string AppTitle = "PHASE X Desktop";
        internal const string WebViewProfile = "WebView2";
        const string Host = "127.0.0.1";
        const int WebBridgePort = 8766;
        /// <summary>
        /// Comma-separated list that reaches the bridge unchanged as PHASEX_ALLOWED_ORIGINS; spaces
        /// added here would become part of an origin.
        /// </summary>
        const string AllowedWebOrigins = "https://staging.example,https://workspace.example,https://www.workspace.example";
        const int Port = 8765;
        const string DefaultWebWorkspaceUrl = "https://workspace.example/platform";
        /// <summary>
        /// Serializes the set-start-restore sequence on the process-wide environment, so two
        /// overlapping launches cannot pass each other's variables to a child.
        /// </summary>
        static readonly object ChildEnvironmentLock = new object();

        [STAThread]
        static void Main()
        {
            Log("Launcher starting.");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string url = "http://" + Host + ":" + Port + "/";
            // These stay null when a service was already running, so the shell gets a handle only
            // for a process this launcher started itself.
            Process runtimeProcess = null;
            Process bridgeProcess = null;

            if (!ServerResponding(url))
            {
                Log("Local PHASE X service is not responding; attempting bundled runtime startup.");
                runtimeProcess = StartRuntime(baseDir);
                // StartRuntime has already shown an error dialog, so the launcher just exits
                // without trying the bridge.
                if (runtimeProcess == null) return;

                if (!WaitForServer(url, 20000))
                {
                    MessageBox.Show("PHASE X Desktop was started, but the local service did not become ready in time.\n\nPlease try launching PHASE X Desktop again.",
                        AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Kills the runtime that was started but never answered, so no hidden pythonw
                    // is left running.
                    TryStopRuntime(runtimeProcess);
                    return;
                }
            }

            string bridgeStatusUrl = "http://" + Host + ":" + WebBridgePort + "/api/status";
            // The bridge is optional: if it fails to start or never answers, the shell still
            // opens, just without the browser workspace.
            if (!ServerResponding(bridgeStatusUrl))
            {
                string webWorkspaceUrl;
                bridgeProcess = StartWebBridge(baseDir, out webWorkspaceUrl);
                if (bridgeProcess != null && WaitForServer(bridgeStatusUrl, 20000))
                    OpenWebWorkspace(webWorkspaceUrl);
                else if (bridgeProcess != null)
                {
                    Log("PHASE X Web Bridge did not become ready; Desktop will continue without browser workspace integration.");
                    // TryStopRuntime works on any Process, so it also stops a bridge that started
                    // but never became ready.
                    TryStopRuntime(bridgeProcess);
                    bridgeProcess = null;
                }
            }
            else
                Log("PHASE X Web Bridge is already running on port " + WebBridgePort + ".");

            Log("Opening desktop shell at " + url);
            Application.Run(new DesktopShell(url, baseDir, runtimeProcess, bridgeProcess));
            Log("Desktop shell closed.");
        }

        /// <summary>
        /// Appends timestamped lines to desktop-launcher.log under LocalApplicationData; the "s"
        /// format gives local sortable times such as 2024-01-31T09:05:00. All failures are
        /// swallowed so logging can never stop startup.
        /// </summary>
        internal static void Log(string message)
        {
            try
            {
                string logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PHASEX", "logs");
                Directory.CreateDirectory(logDir);
                string logPath = Path.Combine(logDir, "desktop-launcher.log");
                File.AppendAllText(logPath, DateTime.Now.ToString("s") + " " + message + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null after showing an error dialog if pythonw.exe or the entry script is missing
        /// or the start throws; otherwise returns the hidden, windowless child process.
        /// </summary>
        static Process StartRuntime(string baseDir)
        {
            string python = Path.Combine(baseDir, "runtime", "pythonw.exe");
            string entry = Path.Combine(baseDir, "app", "phase_x_runtime.py");

            if (!File.Exists(python))
            {
                MessageBox.Show("PHASE X runtime was not found:\n" + python,
                    AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            if (!File.Exists(entry))
            {
                MessageBox.Show("PHASE X application entrypoint was not found:\n" + entry,
                    AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            try
            {
                var startInfo = new ProcessStartInfo();
                startInfo.FileName = python;
                // The entry path is quoted so an install folder with spaces still reaches Python
                // as one argument.
                startInfo.Arguments = "\"" + entry + "\" --host " + Host + " --port " + Port + " --no-browser";
                startInfo.WorkingDirectory = baseDir;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                return Process.Start(startInfo);
            }
            catch (Exception exc)
            {
                MessageBox.Show("Could not start PHASE X Desktop:\n" + exc.Message,
                    AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        /// <summary>
        /// Returns null and leaves webWorkspaceUrl null if the interpreter, the bridge package or
        /// the studio sources are missing, or if starting throws.
        /// </summary>
        static Process StartWebBridge(string baseDir, out string webWorkspaceUrl)
        {
            webWorkspaceUrl = null;
            string python = Path.Combine(baseDir, "runtime", "pythonw.exe");
            string appDir = Path.Combine(baseDir, "app");
            string bridgeDir = Path.Combine(appDir, "web_bridge");
            string bridgePackage = Path.Combine(bridgeDir, "phasex_local_bridge");
            string studioSourceDir = Path.Combine(appDir, "apps", "phase-x-chart-studio", "src");

            if (!File.Exists(python) || !Directory.Exists(bridgePackage) || !Directory.Exists(studioSourceDir))
            {
                Log("PHASE X Web Bridge runtime files were not found in the desktop payload.");
                return null;
            }

            // A fresh pair token (24 bytes, 32 characters) and trading token (9 bytes, 12
            // characters) are made on every bridge start.
            string pairToken = GenerateUrlToken(24);
            string tradingToken = GenerateUrlToken(9);
            string targetUrl = Environment.GetEnvironmentVariable("PHASEX_WEB_WORKSPACE_URL");
            if (String.IsNullOrWhiteSpace(targetUrl)) targetUrl = DefaultWebWorkspaceUrl;
            targetUrl = targetUrl.Trim();
            webWorkspaceUrl = targetUrl + (targetUrl.Contains("#") ? "&" : "#") + "pair=" + pairToken;

            string dataDir = Environment.GetEnvironmentVariable("PHASEX_WEB_DATA_DIR");
            if (String.IsNullOrWhiteSpace(dataDir)) dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PHASEX", "web-bridge");
            dataDir = dataDir.Trim();

            try
            {
                Directory.CreateDirectory(dataDir);
                var startInfo = new ProcessStartInfo();
                startInfo.FileName = python;
                startInfo.Arguments = "-m phasex_local_bridge";
                startInfo.WorkingDirectory = appDir;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                var environment = new Dictionary<string, string>();
                // Path.PathSeparator is ';' on Windows, so Python searches both the bridge folder
                // and the studio source folder.
                environment["PYTHONPATH"] = bridgeDir + Path.PathSeparator + studioSourceDir;
                environment["PYTHONDONTWRITEBYTECODE"] = "1";
                environment["PHASEX_PAIR_TOKEN"] = pairToken;
                environment["PHASEX_TRADING_TOKEN"] = tradingToken;
                environment["PHASEX_BRIDGE_PORT"] = WebBridgePort.ToString();
                environment["PHASEX_WEB_ENTITLEMENT"] = "1";
                environment["PHASEX_ALLOWED_ORIGINS"] = AllowedWebOrigins;
                environment["PHASEX_WEB_DATA_DIR"] = dataDir;
                var process = StartWithTemporaryEnvironment(startInfo, environment);
                Log("PHASE X Web Bridge startup requested on port " + WebBridgePort + ".");
                return process;
            }
            catch (Exception exc)
            {
                Log("Could not start PHASE X Web Bridge: " + exc.ToString());
                webWorkspaceUrl = null;
                return null;
            }
        }

        /// <summary>
        /// Encodes random bytes as URL-safe base64: padding removed and '+' and '/' replaced by '-'
        /// and '_', so the token needs no escaping in a URL. Every 3 bytes give 4 characters.
        /// </summary>
        static string GenerateUrlToken(int byteCount)
        {
            var bytes = new byte[byteCount];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+','-').Replace('/','_');
        }

        static Process StartWithTemporaryEnvironment(ProcessStartInfo startInfo, IDictionary<string, string> childEnvironment)
        {
            lock (ChildEnvironmentLock)
            {
                // Keep secrets out of process-visible arguments by using an inheritable environment block
                // only for the exact Process.Start call, then restore the Desktop process immediately.
                var previous = new Dictionary<string, string>();
                try
                {
                    foreach (var item in childEnvironment)
                    {
                        // Saves the value before overwriting it; a variable that was unset is
                        // saved as null.
                        previous[item.Key] = Environment.GetEnvironmentVariable(item.Key, EnvironmentVariableTarget.Process);
                        Environment.SetEnvironmentVariable(item.Key, item.Value, EnvironmentVariableTarget.Process);
                    }
                    return Process.Start(startInfo);
                }
                finally
                {
                    // Runs even if Process.Start throws; restoring a saved null removes the
                    // variable again, so the launcher ends with its original environment.
                    foreach (var item in previous) Environment.SetEnvironmentVariable(item.Key, item.Value, EnvironmentVariableTarget.Process);
                }
            }
        }

        /// <summary>
        /// Hands the URL to the shell so the default browser opens it; failures are only logged.
        /// </summary>
        static void OpenWebWorkspace(string url)
        {
            if (String.IsNullOrWhiteSpace(url)) return;
            try
            {
                var startInfo = new ProcessStartInfo();
                startInfo.FileName = url;
                startInfo.UseShellExecute = true;
                Process.Start(startInfo);
                Log("PHASE X Web Workspace opened in the default browser.");
            }
            catch (Exception exc)
            {
                Log("Could not open PHASE X Web Workspace: " + exc.Message);
            }
        }

        /// <summary>
        /// Polls every 350 ms until the deadline. The deadline is checked only before each probe,
        /// so a probe started just before it can run up to its 800 ms timeout past the limit.
        /// </summary>
        static bool WaitForServer(string url, int timeoutMilliseconds)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            while (DateTime.UtcNow < until)
            {
                if (ServerResponding(url))
                    return true;
                Thread.Sleep(350);
            }
            return false;
        }

        /// <summary>
        /// Any HTTP reply from 200 through 499, including 404, counts as a running server; 5xx
        /// responses, refused connections and timeouts count as not responding.
        /// </summary>
        static bool ServerResponding(string url)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Timeout = 800;
                request.ReadWriteTimeout = 800;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    int code = (int)response.StatusCode;
                    return code >= 200 && code < 500;
                }
            }
            catch (WebException exc)
            {
                // GetResponse throws for 4xx and 5xx status codes, so the status code is read from
                // the exception's response here.
                var response = exc.Response as HttpWebResponse;
                if (response != null)
                {
                    using (response)
                    {
                        int code = (int)response.StatusCode;
                        return code >= 200 && code < 500;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Does nothing for null or exited processes and ignores errors such as the process exiting
        /// between the check and Kill.
        /// </summary>
        internal static void TryStopRuntime(Process runtimeProcess)
        {
            try
            {
                if (runtimeProcess != null && !runtimeProcess.HasExited)
                    runtimeProcess.Kill();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Plain data holders with lowercase members and no logic; they only carry a module's position,
    /// size and viewport.
    /// </summary>
    sealed class ModuleHostBounds
    {
        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }

    sealed class ModuleHostViewport
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    /// <summary>
    /// Groups a message type, module, action, process id, window token, bounds and viewport into
    /// one object.
    /// </summary>
    sealed class ModuleHostMessage
    {
        public string type { get; set; }
        public string module { get; set; }
        public string action { get; set; }
        public int pid { get; set; }
        public string windowToken { get; set; }
        public ModuleHostBounds bounds { get; set; }
        public ModuleHostViewport viewport { get; set; }
    }
}
