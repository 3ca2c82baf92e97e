/*
 * Hosts a web front end in a maximized WinForms window through WebView2 and docks an external
 * chart-studio desktop window inside a panel laid over the page. The page posts JSON messages that
 * show, resize, hide or stop the module. A show message carries a process id and an optional
 * window token, and the form polls top-level windows by title until one appears, then reparents
 * that window as a child of the panel. The panel's bounds are mapped from CSS pixels to native
 * pixels before each show or resize. A 500 ms timer re-docks the window, or forgets it once it or
 * its process is gone, and closing the form ends the module and passes the two processes given to
 * the constructor to Program.TryStopRuntime.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PhaseXDesktop
{
    /// <summary>
    /// Thin user32 interop plus one helper that searches top-level windows by exact title.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Style indexes and flags for the window calls below; WS_OVERLAPPEDWINDOW combines the
        /// caption, frame, system menu and min/max box bits that docking strips off.
        /// </summary>
        internal const int GWL_STYLE = -16;
        internal const int GWL_EXSTYLE = -20;
        internal const long WS_CHILD = 0x40000000L;
        internal const long WS_VISIBLE = 0x10000000L;
        internal const long WS_OVERLAPPEDWINDOW = 0x00CF0000L;
        internal const long WS_EX_APPWINDOW = 0x00040000L;
        internal const long WS_EX_TOOLWINDOW = 0x00000080L;
        internal const int SW_HIDE = 0;
        internal const int SW_SHOW = 5;
        internal const uint SWP_NOZORDER = 0x0004;
        internal const uint SWP_SHOWWINDOW = 0x0040;
        internal const uint SWP_FRAMECHANGED = 0x0020;

        [DllImport("user32.dll")]
        internal static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

        [DllImport("user32.dll")]
        internal static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        [DllImport("user32.dll")]
        internal static extern bool IsWindowVisible(IntPtr window);

        [DllImport("user32.dll")]
        internal static extern bool IsWindow(IntPtr window);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetParent(IntPtr window);

        [DllImport("user32.dll")]
        internal static extern IntPtr SetParent(IntPtr child, IntPtr newParent);

        /// <summary>
        /// Both long-pointer calls carry the whole style word in an IntPtr; callers widen it with
        /// ToInt64 and mask it as a long.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern IntPtr GetWindowLongPtr(IntPtr window, int index);

        [DllImport("user32.dll")]
        internal static extern IntPtr SetWindowLongPtr(IntPtr window, int index, IntPtr value);

        [DllImport("user32.dll")]
        internal static extern bool MoveWindow(IntPtr window, int x, int y, int width, int height, bool repaint);

        [DllImport("user32.dll")]
        internal static extern bool ShowWindow(IntPtr window, int command);

        [DllImport("user32.dll")]
        internal static extern bool SetWindowPos(
            IntPtr window,
            IntPtr insertAfter,
            int x,
            int y,
            int width,
            int height,
            uint flags
        );

        /// <summary>
        /// Copies at most maximumCount - 1 characters of the title into the builder; the caller
        /// passes the builder's capacity of 256, so longer titles are cut short and cannot match.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern int GetWindowText(IntPtr window, StringBuilder text, int maximumCount);

        /// <summary>
        /// Returns the first top-level window, in enumeration order, whose title equals
        /// expectedTitle exactly (ordinal, case-sensitive), or IntPtr.Zero when none matches. When
        /// the flag is false the window must also belong to processId and be visible; when true the
        /// title alone decides, so a window owned by any process, even a hidden one, qualifies.
        /// </summary>
        internal static IntPtr FindTopLevelWindow(
            int processId,
            string expectedTitle,
            bool acceptExactTokenTitleAcrossChildProcesses
        )
        {
            IntPtr result = IntPtr.Zero;
            EnumWindows(
                delegate (IntPtr window, IntPtr parameter)
                {
                    uint ownerProcessId;
                    GetWindowThreadProcessId(window, out ownerProcessId);

                    StringBuilder titleBuilder = new StringBuilder(256);
                    GetWindowText(window, titleBuilder, titleBuilder.Capacity);

                    // The owner id comes back as uint; the unchecked cast lets it compare with the
                    // signed processId without an overflow check.
                    bool sameProcess = unchecked((int)ownerProcessId) == processId && IsWindowVisible(window);
                    bool titleMatches = string.Equals(
                        titleBuilder.ToString(),
                        expectedTitle,
                        StringComparison.Ordinal
                    );
                    bool accepted = titleMatches &&
                        (sameProcess || acceptExactTokenTitleAcrossChildProcesses);

                    if (accepted)
                    {
                        result = window;
                        // Returning false stops EnumWindows, so the first match wins and later
                        // windows with the same title are never examined.
                        return false;
                    }

                    // Returning true keeps the enumeration going to the next window.
                    return true;
                },
                IntPtr.Zero
            );
            return result;
        }

        internal delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);
    }

    /// <summary>
    /// Main form: the WebView2 fills the client area and _moduleHost floats above it. Handlers and
    /// WinForms timer ticks run on the UI thread, and awaits resume there, so the chart-studio
    /// fields are shared without locking; the generation counter keeps overlapping attaches apart.
    /// </summary>
    internal sealed class DesktopShell : Form
    {
        private readonly string _url;
        private readonly string _baseDir;
        private readonly Process _runtimeProcess;
        private readonly Process _webBridgeProcess;
        private readonly WebView2 _webView;
        private readonly Panel _moduleHost;
        private readonly Timer _moduleGuardTimer;
        /// <summary>
        /// _chartStudioProcess is the process whose id the page sent; _chartStudioWindowProcess is
        /// set only when the docked window belongs to a different process, and the guard tick
        /// checks that one first.
        /// </summary>
        private Process _chartStudioProcess;
        private Process _chartStudioWindowProcess;
        /// <summary>
        /// Handle of the docked window, or IntPtr.Zero when nothing is attached or the state was
        /// cleared.
        /// </summary>
        private IntPtr _chartStudioWindow = IntPtr.Zero;
        /// <summary>
        /// Last visibility the page asked for; cleared by hide, stop and state reset, and read
        /// after awaits to abandon an attach that is no longer wanted.
        /// </summary>
        private bool _chartStudioRequestedVisible;
        /// <summary>
        /// True while an attach is in progress, so the guard tick does not clear state in the
        /// middle of a window search.
        /// </summary>
        private bool _chartStudioAttaching;
        /// <summary>
        /// Incremented by each attach and each stop; an attach compares its captured value after
        /// awaiting to learn whether it was superseded.
        /// </summary>
        private int _chartStudioAttachGeneration;

        public DesktopShell(string url, string baseDir, Process runtimeProcess, Process webBridgeProcess)
        {
            _url = url;
            _baseDir = baseDir;
            _runtimeProcess = runtimeProcess;
            _webBridgeProcess = webBridgeProcess;
            Text = Program.AppTitle;
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new System.Drawing.Size(1280, 720);
            BackColor = System.Drawing.Color.FromArgb(2, 12, 24);

            try
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
                // Runtime still works if the executable has no embedded icon.
            }

            _webView = new WebView2();
            _webView.Dock = DockStyle.Fill;
            Controls.Add(_webView);

            // The panel is added after the WebView and starts hidden; BringToFront lifts it above
            // the page whenever bounds arrive.
            _moduleHost = new Panel();
            _moduleHost.Visible = false;
            _moduleHost.BackColor = System.Drawing.Color.FromArgb(11, 18, 28);
            _moduleHost.TabStop = false;
            // Resizing the panel resizes the docked window through ResizeChartStudio.
            _moduleHost.Resize += OnModuleHostResize;
            Controls.Add(_moduleHost);

            // A WinForms timer, so OnModuleGuardTick runs on the UI thread every 500 ms until
            // closing stops it.
            _moduleGuardTimer = new Timer();
            _moduleGuardTimer.Interval = 500;
            _moduleGuardTimer.Tick += OnModuleGuardTick;
            _moduleGuardTimer.Start();

            Load += OnLoad;
            FormClosing += OnFormClosing;
        }

        /// <summary>
        /// async void event handler, so every failure must be caught here; the catch logs and
        /// reports the error and closes the form rather than leaving an empty window.
        /// </summary>
        private async void OnLoad(object sender, EventArgs e)
        {
            try
            {
                Program.Log("Desktop shell load started.");
                // The WebView2 user data lives in a per-profile folder under local application
                // data, with Program.WebViewProfile choosing the subfolder, so each profile keeps
                // separate browser state.
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PHASEX",
                    Program.WebViewProfile
                );
                Directory.CreateDirectory(userDataFolder);

                // A null browser folder makes WebView2 use the installed runtime; the environment
                // must exist before EnsureCoreWebView2Async binds the control to it.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
                    null,
                    userDataFolder
                );

                await _webView.EnsureCoreWebView2Async(environment);
                Program.Log("WebView2 initialized.");
                // Settings and handlers are applied before Navigate, so the first page load
                // already has web messages enabled and popups routed through OnNewWindowRequested.
                _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                _webView.CoreWebView2.Settings.IsWebMessageEnabled = true;
                _webView.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
                _webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                _webView.CoreWebView2.Navigate(_url);
                Program.Log("Navigation requested: " + _url);
            }
            catch (Exception ex)
            {
                Program.Log("WebView2 startup failed: " + ex.ToString());
                MessageBox.Show(
                    "PHASE X Desktop could not open the embedded desktop window.\n\n" +
                    "Please make sure Microsoft Edge WebView2 Runtime is installed.\n\n" +
                    ex.Message,
                    Program.AppTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                Close();
            }
        }

        /// <summary>
        /// Accepts only string JSON messages whose type and module match; anything else is dropped,
        /// and parse failures are logged. Order matters: hide and stop run before any bounds are
        /// applied, every other action (even an unknown one) updates the panel bounds, and only
        /// then do resize or show act on them.
        /// </summary>
        private async void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string payload = e.TryGetWebMessageAsString();
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                ModuleHostMessage message = serializer.Deserialize<ModuleHostMessage>(payload);

                if (message == null ||
                    message.type != "PHASEX_MODULE_HOST" ||
                    message.module != "chart-studio")
                {
                    return;
                }

                if (message.action == "hide")
                {
                    _chartStudioRequestedVisible = false;
                    HideChartStudio();
                    return;
                }

                if (message.action == "stop")
                {
                    StopChartStudio();
                    return;
                }

                ApplyModuleHostBounds(message.bounds, message.viewport);

                if (message.action == "resize")
                {
                    ResizeChartStudio();
                    return;
                }

                // A show needs a positive pid; without one the message only moves the panel.
                if (message.action == "show" && message.pid > 0)
                {
                    // The flag is set before awaiting, so a hide that arrives during the search
                    // can clear it and the attach will stop.
                    _chartStudioRequestedVisible = true;
                    await AttachChartStudio(message.pid, message.windowToken);
                }
            }
            catch (Exception ex)
            {
                Program.Log("Module host message failed: " + ex.ToString());
            }
        }

        /// <summary>
        /// Maps a CSS rectangle reported by the page to native coordinates of the form. A missing
        /// rectangle, or one under 10 px on either side, is ignored and the panel stays where it
        /// was. Scale is the WebView client size divided by the page viewport, or 1.0 when the
        /// viewport is missing or not positive.
        /// </summary>
        private void ApplyModuleHostBounds(ModuleHostBounds bounds, ModuleHostViewport viewport)
        {
            if (bounds == null || bounds.width < 10 || bounds.height < 10)
            {
                return;
            }

            double scaleX = viewport == null || viewport.width <= 0
                ? 1.0
                : (double)_webView.ClientSize.Width / viewport.width;
            double scaleY = viewport == null || viewport.height <= 0
                ? 1.0
                : (double)_webView.ClientSize.Height / viewport.height;

            // Example: a WebView 1920 px wide with a 1280 px viewport gives scaleX 1.5, so bounds
            // x 100 and width 800 become left WebView.Left + 150 and width 1200.
            int left = _webView.Left + (int)Math.Round(bounds.x * scaleX);
            int top = _webView.Top + (int)Math.Round(bounds.y * scaleY);
            int width = (int)Math.Round(bounds.width * scaleX);
            int height = (int)Math.Round(bounds.height * scaleY);

            // Use PHASE X's real client size, not the full screen size. This is
            // what keeps Chart Studio inside the app window.
            int safeWidth = Math.Min(width, ClientSize.Width - Math.Max(0, left));
            int safeHeight = Math.Min(height, ClientSize.Height - Math.Max(0, top));

            // Continuing the example with a 1920 px client, left 150 leaves room for 1770, so
            // width stays 1200. Negative origins clamp to 0 and sizes to at least 10, so a
            // rectangle outside the client area still yields a small panel instead of a negative
            // size.
            _moduleHost.Bounds = new System.Drawing.Rectangle(
                Math.Max(0, left),
                Math.Max(0, top),
                Math.Max(10, safeWidth),
                Math.Max(10, safeHeight)
            );
            // The WebView shares the same parent, so BringToFront keeps the panel drawn above it.
            _moduleHost.BringToFront();

            Program.Log(
                "Chart host bounds CSS=" + bounds.x + "," + bounds.y + "," + bounds.width + "x" + bounds.height +
                " viewport=" + (viewport == null ? "unknown" : viewport.width + "x" + viewport.height) +
                " native=" + _moduleHost.Left + "," + _moduleHost.Top + "," +
                _moduleHost.Width + "x" + _moduleHost.Height
            );
        }

        /// <summary>
        /// Finds, docks and shows the window for processId. If the same process is still attached
        /// and its handle is still a window, the lookup is skipped and only the show and resize
        /// steps run.
        /// </summary>
        private async Task AttachChartStudio(int processId, string windowToken)
        {
            // Capturing the new generation lets this call detect, after the await, that a later
            // show or a stop has started.
            int generation = ++_chartStudioAttachGeneration;
            _chartStudioAttaching = true;
            try
            {
                if (_chartStudioProcess != null &&
                    _chartStudioProcess.Id == processId &&
                    _chartStudioWindow != IntPtr.Zero &&
                    NativeMethods.IsWindow(_chartStudioWindow))
                {
                    // Same launch as before: don't reattach, just show and resize below.
                }
                else
                {
                    _chartStudioWindowProcess = null;
                    // GetProcessById throws when no process has this id; the exception reaches the
                    // message handler, which logs it, while the finally block still runs.
                    _chartStudioProcess = Process.GetProcessById(processId);
                    // Waits up to 15 s, polling every 100 ms, which is at most about 150 window
                    // enumerations.
                    _chartStudioWindow = await FindMainWindow(
                        processId,
                        windowToken,
                        15000
                    );

                    // A superseded or no-longer-wanted attach returns here without docking or
                    // showing anything.
                    if (generation != _chartStudioAttachGeneration || !_chartStudioRequestedVisible)
                    {
                        return;
                    }

                    if (_chartStudioWindow == IntPtr.Zero)
                    {
                        Program.Log("Chart Studio window was not found for process " + processId);
                        return;
                    }

                    // Reparents the window into the panel as soon as it is found, before the owner
                    // lookup and the show.
                    EnsureChartStudioDocked();
                    // Real desktop window even if the launcher PID handed off to another process.
                    uint windowOwnerPid;
                    NativeMethods.GetWindowThreadProcessId(_chartStudioWindow, out windowOwnerPid);
                    // When the owner differs from the launcher, that process is tracked as well,
                    // so the guard tick and stop act on the process that owns the window.
                    if (unchecked((int)windowOwnerPid) != processId)
                    {
                        _chartStudioWindowProcess = Process.GetProcessById(unchecked((int)windowOwnerPid));
                    }
                    Program.Log(
                        "Chart Studio docked inside PHASE X. Launcher PID=" + processId +
                        ", window PID=" + windowOwnerPid
                    );
                }

                // Reached by both branches; a hide that arrived during the search leaves the
                // window hidden instead of shown.
                if (!_chartStudioRequestedVisible)
                {
                    HideChartStudio();
                    return;
                }

                // The panel is made visible before ShowWindow and the resize, because
                // ResizeChartStudio does nothing while the panel is hidden.
                _moduleHost.Visible = true;
                _moduleHost.BringToFront();
                NativeMethods.ShowWindow(_chartStudioWindow, NativeMethods.SW_SHOW);
                ResizeChartStudio();
            }
            finally
            {
                // Only the latest attach clears the flag, so an older call finishing late cannot
                // unblock the guard tick while a newer search is still running.
                if (generation == _chartStudioAttachGeneration)
                {
                    _chartStudioAttaching = false;
                }
            }
        }

        /// <summary>
        /// With a token, the expected title is the base title followed by the token in brackets,
        /// and any process may own the window; for example, token abc appends " [abc]". Without a
        /// token, the base title must belong to processId and be visible. Returns IntPtr.Zero on
        /// timeout.
        /// </summary>
        private static async Task<IntPtr> FindMainWindow(int processId, string windowToken, int timeoutMilliseconds)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            string expectedTitle = string.IsNullOrWhiteSpace(windowToken)
                ? "PHASE X Chart Studio"
                : "PHASE X Chart Studio [" + windowToken + "]";
            while (DateTime.UtcNow < deadline)
            {
                IntPtr window = NativeMethods.FindTopLevelWindow(
                    processId,
                    expectedTitle,
                    !string.IsNullOrWhiteSpace(windowToken)
                );
                if (window != IntPtr.Zero)
                {
                    return window;
                }
                // Task.Delay yields to the UI thread between polls, so messages and timer ticks
                // keep being handled during the wait.
                await Task.Delay(100);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Hides the native window if one is attached and always hides the panel; the window stays
        /// a child of the panel, so a later show can bring it back.
        /// </summary>
        private void HideChartStudio()
        {
            if (_chartStudioWindow != IntPtr.Zero)
            {
                NativeMethods.ShowWindow(_chartStudioWindow, NativeMethods.SW_HIDE);
            }

            _moduleHost.Visible = false;
        }

        private void OnModuleHostResize(object sender, EventArgs e)
        {
            ResizeChartStudio();
        }

        /// <summary>
        /// Does nothing without a window or while the panel is hidden. Docking is re-asserted
        /// first, so MoveWindow's (0,0) is the panel's client origin and not the screen's.
        /// </summary>
        private void ResizeChartStudio()
        {
            if (_chartStudioWindow == IntPtr.Zero || !_moduleHost.Visible)
            {
                return;
            }

            EnsureChartStudioDocked();

            NativeMethods.MoveWindow(
                _chartStudioWindow,
                0,
                0,
                _moduleHost.ClientSize.Width,
                _moduleHost.ClientSize.Height,
                true
            );
        }

        /// <summary>
        /// Makes the window a borderless child of the panel, sized to the panel's client area.
        /// Style and parent are written only when they differ from the current values, so the guard
        /// tick can call this every 500 ms; a handle that is no longer a window is skipped.
        /// </summary>
        private void EnsureChartStudioDocked()
        {
            if (_chartStudioWindow == IntPtr.Zero || !NativeMethods.IsWindow(_chartStudioWindow))
            {
                return;
            }

            // Become a child window of the PHASE X panel. MoveWindow then
            // positions inside the panel client area, not at screen coordinates.
            long style = NativeMethods.GetWindowLongPtr(
                    _chartStudioWindow,
                    NativeMethods.GWL_STYLE
                ).ToInt64();
            // Clears the caption, frame and min/max box bits and adds WS_CHILD and WS_VISIBLE; all
            // other style bits are kept.
            long childStyle = (style & ~NativeMethods.WS_OVERLAPPEDWINDOW) |
                NativeMethods.WS_CHILD |
                NativeMethods.WS_VISIBLE;
            if (style != childStyle)
            {
                NativeMethods.SetWindowLongPtr(
                    _chartStudioWindow,
                    NativeMethods.GWL_STYLE,
                    new IntPtr(childStyle)
                );
            }

            long exStyle = NativeMethods.GetWindowLongPtr(
                    _chartStudioWindow,
                    NativeMethods.GWL_EXSTYLE
                ).ToInt64();
            // Swapping WS_EX_APPWINDOW for WS_EX_TOOLWINDOW keeps the docked window off the
            // taskbar.
            long toolExStyle = (exStyle & ~NativeMethods.WS_EX_APPWINDOW) |
                NativeMethods.WS_EX_TOOLWINDOW;
            if (exStyle != toolExStyle)
            {
                NativeMethods.SetWindowLongPtr(
                    _chartStudioWindow,
                    NativeMethods.GWL_EXSTYLE,
                    new IntPtr(toolExStyle)
                );
            }

            // The parent is compared on every call, so a lost parent link is restored on the next
            // guard tick and logged.
            if (NativeMethods.GetParent(_chartStudioWindow) != _moduleHost.Handle)
            {
                NativeMethods.SetParent(_chartStudioWindow, _moduleHost.Handle);
                Program.Log("Chart Studio docking relationship was restored.");
            }

            // SWP_FRAMECHANGED makes the style changes above take effect; the size matches the
            // panel's client area and the z-order is left alone.
            NativeMethods.SetWindowPos(
                _chartStudioWindow,
                IntPtr.Zero,
                0,
                0,
                _moduleHost.ClientSize.Width,
                _moduleHost.ClientSize.Height,
                NativeMethods.SWP_NOZORDER | NativeMethods.SWP_SHOWWINDOW | NativeMethods.SWP_FRAMECHANGED
            );
        }

        /// <summary>
        /// Runs only while the page wants the module visible and no attach is in progress. If the
        /// tracked process (the window owner if known, else the launcher) has exited or the handle
        /// is gone, state is cleared without killing anything; otherwise docking and size are
        /// re-applied.
        /// </summary>
        private void OnModuleGuardTick(object sender, EventArgs e)
        {
            if (!_chartStudioRequestedVisible || _chartStudioAttaching)
            {
                return;
            }

            if (_chartStudioProcess == null ||
                (_chartStudioWindowProcess ?? _chartStudioProcess).HasExited ||
                _chartStudioWindow == IntPtr.Zero ||
                !NativeMethods.IsWindow(_chartStudioWindow))
            {
                ClearChartStudioState();
                return;
            }

            EnsureChartStudioDocked();
            ResizeChartStudio();
        }

        /// <summary>
        /// Incrementing the generation makes any attach still awaiting FindMainWindow return when
        /// it resumes. The window owner is terminated first, then the launcher unless it has the
        /// same id, and all references are dropped.
        /// </summary>
        private void StopChartStudio()
        {
            _chartStudioAttachGeneration++;
            _chartStudioAttaching = false;
            _chartStudioRequestedVisible = false;
            HideChartStudio();

            TryTerminateProcessTree(_chartStudioWindowProcess);
            if (_chartStudioProcess == null ||
                _chartStudioWindowProcess == null ||
                _chartStudioProcess.Id != _chartStudioWindowProcess.Id)
            {
                TryTerminateProcessTree(_chartStudioProcess);
            }
            ClearChartStudioState();
            Program.Log("Chart Studio process stopped with the PHASE X workspace session.");
        }

        /// <summary>
        /// Forgets the module without touching its processes or the generation; the panel is
        /// hidden, but the native window itself is not.
        /// </summary>
        private void ClearChartStudioState()
        {
            _chartStudioRequestedVisible = false;
            _chartStudioWindow = IntPtr.Zero;
            _chartStudioWindowProcess = null;
            _chartStudioProcess = null;
            _moduleHost.Visible = false;
        }

        /// <summary>
        /// Runs taskkill with /T /F to force-end the process and its child processes, waiting at
        /// most 5 s. If checking or launching throws, it falls back to Process.Kill on that process
        /// alone; further errors are swallowed, so callers such as form closing always continue.
        /// </summary>
        private static void TryTerminateProcessTree(Process process)
        {
            if (process == null)
            {
                return;
            }

            try
            {
                if (process.HasExited)
                {
                    return;
                }

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = "taskkill.exe";
                startInfo.Arguments = "/PID " + process.Id + " /T /F";
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;

                using (Process killer = Process.Start(startInfo))
                {
                    if (killer != null)
                    {
                        killer.WaitForExit(5000);
                    }
                }
            }
            catch
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
                catch
                {
                    // The PHASE X workspace session must still close cleanly.
                }
            }
        }

        /// <summary>
        /// Handled is set first, so WebView2 never opens its own popup, even when the URI is
        /// rejected or the launch throws. Only absolute http and https URIs are handed to the
        /// shell, which opens them in the default browser.
        /// </summary>
        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            try
            {
                Uri target;
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out target) ||
                    (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
                {
                    Program.Log("External link ignored: " + e.Uri);
                    return;
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = target.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch
            {
                // Ignore external link failures; the PHASE X window stays open.
            }
        }

        /// <summary>
        /// The timer is stopped before teardown so no tick runs against partly cleared state; then
        /// the module is ended, and the bridge process and then the runtime process are passed to
        /// Program.TryStopRuntime.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            _moduleGuardTimer.Stop();
            StopChartStudio();
            Program.TryStopRuntime(_webBridgeProcess);
            Program.TryStopRuntime(_runtimeProcess);
        }
    }
}
