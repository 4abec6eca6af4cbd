// Stand-in for the Microsoft.Web.WebView2 package, whose Chromium runtime cannot run off Windows: the
// real names and signatures, only the members the project calls. A navigation fetches the address with
// HttpClient and reports the outcome; the control paints the address and the page's title. Public
// methods play the page (a web message, a new window) and a failing renderer process for runs and tests.
using System;
using System.Drawing;
using System.Net.Http;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus { Unknown = 0, Timeout = 7, CannotConnect = 12, OperationCanceled = 14 }

    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2Environment
    {
        public static string GetAvailableBrowserVersionString(string? browserExecutableFolder = null) =>
            typeof(CoreWebView2Environment).Assembly.GetName().Version + " (stand-in)";
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(CoreWebView2WebErrorStatus? error) { IsSuccess = error == null; WebErrorStatus = error ?? CoreWebView2WebErrorStatus.Unknown; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2
    {
        readonly WinForms.WebView2 view;
        internal CoreWebView2(WinForms.WebView2 view) => this.view = view;
        public string DocumentTitle { get; internal set; } = "";
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
        /// <summary>
        /// This stub fetches the address once with HttpClient and shows only its address and title;
        /// the real control renders the page.
        /// </summary>
        public void Navigate(string uri) => view.Load(new Uri(uri));

        // The page's part: window.chrome.webview.postMessage(object) arrives as that object's JSON.
        public void PostWebMessageFromPage(string webMessageAsJson) => WebMessageReceived?.Invoke(this, new(webMessageAsJson));

        // The page's part: window.open or a target="_blank" link. Returns whether the host handled it.
        public bool RequestNewWindowFromPage(string uri)
        {
            var args = new CoreWebView2NewWindowRequestedEventArgs(uri);
            NewWindowRequested?.Invoke(this, args);
            return args.Handled;
        }

        public void FailRenderProcess() => ProcessFailed?.Invoke(this, new());
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        static readonly HttpClient http = new();
        int navigation;
        double zoom = 1;

        public CoreWebView2? CoreWebView2 { get; private set; }
        public Uri? Source { get; private set; }
        /// <summary>
        /// This stub only rescales its painted text; the real ZoomFactor zooms the rendered page.
        /// </summary>
        public double ZoomFactor { get => zoom; set { zoom = value; Invalidate(); } }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        /// <summary>
        /// This stub completes at once and never throws. The real method starts a browser process
        /// asynchronously and throws WebView2RuntimeNotFoundException when no runtime is installed.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new(this);
            return Task.FromResult(0);
        }

        public void Reload() { if (Source != null) Load(Source); }

        internal async void Load(Uri uri)
        {
            var current = ++navigation;
            Source = uri;
            CoreWebView2!.DocumentTitle = "";
            Invalidate();
            NavigationStarting?.Invoke(this, new(uri.AbsoluteUri));
            CoreWebView2WebErrorStatus? error = null;
            try
            {
                using var response = await http.GetAsync(uri);
                var html = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode) error = CoreWebView2WebErrorStatus.Unknown;
                else CoreWebView2.DocumentTitle = WebUtility.HtmlDecode(Regex.Match(html, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value.Trim());
            }
            catch (TaskCanceledException) { error = CoreWebView2WebErrorStatus.Timeout; }
            catch (HttpRequestException) { error = CoreWebView2WebErrorStatus.CannotConnect; }
            // A newer navigation replaced this one, as in a browser.
            if (current != navigation) error = CoreWebView2WebErrorStatus.OperationCanceled;
            if (IsDisposed) return;
            Invalidate();
            NavigationCompleted?.Invoke(this, new(error));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.White);
            using var font = new Font(Font.FontFamily, (float)(12 * zoom));
            TextRenderer.DrawText(e.Graphics, Source + "\n" + CoreWebView2?.DocumentTitle, font, ClientRectangle, Color.Black,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
