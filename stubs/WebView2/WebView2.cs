// Stand-in for Microsoft Edge WebView2 (package Microsoft.Web.WebView2), which exists on Windows
// alone. PhaseXDesktop.csproj compiles it in off Windows, with only the members that the launcher
// calls. No browser engine runs here: Navigate shows the page's text in a read-only text box, and
// what the page would post with window.chrome.webview.postMessage comes in as lines on standard
// input ("open URL" stands for a window.open of URL).
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Both folders are ignored in this stub; WebView2 loads the browser from the first and
        /// keeps profile data in the second.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message)
        {
            _message = message;
        }

        public string TryGetWebMessageAsString()
        {
            return _message;
        }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
        /// <summary>
        /// Nothing reads Handled here; in WebView2, leaving it false lets the browser open its own
        /// window.
        /// </summary>
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2
    {
        private readonly Control _view;

        internal CoreWebView2(Control view)
        {
            _view = view;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void Navigate(string uri)
        {
            Task.Run(() =>
            {
                string text;
                try
                {
                    using (var client = new WebClient()) text = client.DownloadString(uri);
                }
                catch (Exception exc)
                {
                    text = exc.Message;
                }
                _view.BeginInvoke((Action)(() => _view.Text = text));
            });
        }

        // Called on the UI thread with one line that the page posted.
        internal void Receive(string line)
        {
            if (line.StartsWith("open ", StringComparison.Ordinal))
                NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(line.Substring(5).Trim()));
            else if (Settings.IsWebMessageEnabled)
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(line));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : TextBox
    {
        public WebView2()
        {
            Multiline = true;
            ReadOnly = true;
            ScrollBars = ScrollBars.Vertical;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this);
                new Thread(ReadPageMessages) { IsBackground = true, Name = "WebView2 page messages" }.Start();
            }
            return Task.CompletedTask;
        }

        private void ReadPageMessages()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string message = line;
                try
                {
                    BeginInvoke((Action)(() => CoreWebView2.Receive(message)));
                }
                catch (InvalidOperationException)
                {
                    return; // the window is gone
                }
            }
        }
    }
}
