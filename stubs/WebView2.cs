// Stand-in for Microsoft Edge WebView2 (Microsoft.Web.WebView2.Core and .WinForms), which cannot run
// under Mono on Linux: no browser runs here. Only the members SetupWindow calls exist. The control is
// an empty panel. Navigate serves the page through WebResourceRequested like the browser would and
// prints what was served; afterwards every line read from standard input is one message from the
// page, and a line "permission:microphone" is the page asking for the microphone. End of input
// closes the window. Messages the program posts to the page are written to standard output. Like
// WebView2, the CoreWebView2 members refuse calls from any thread but the one that created the control.
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Panel
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        /// <summary>
        /// The environment is ignored and the call completes at once because no browser process
        /// starts, whereas WebView2 initializes asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2Environment
    {
        CoreWebView2Environment() { }

        /// <summary>
        /// Both folders are ignored, whereas WebView2 uses them to find its runtime and to keep
        /// user data.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// These settings are stored but nothing reads them, whereas WebView2 applies them to the
        /// browser.
        /// </summary>
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    // No decision is ever stored here, so every state is already Default.
    public class CoreWebView2Profile
    {
        public Task SetPermissionStateAsync(CoreWebView2PermissionKind kind, string origin, CoreWebView2PermissionState state)
        {
            return Task.FromResult(0);
        }
    }

    public class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; internal set; }
        public int StatusCode { get; internal set; }
        public string ReasonPhrase { get; internal set; }
        public string Headers { get; internal set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }

    public class CoreWebView2Deferral
    {
        readonly Action completed;
        internal CoreWebView2Deferral(Action completed) { this.completed = completed; }
        public void Complete() { completed(); }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral Deferral;
        internal Action Answered;
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public string Uri { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; }
        public CoreWebView2Deferral GetDeferral() { return Deferral = new CoreWebView2Deferral(Answered); }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string message) { Source = source; this.message = message; }
        public string Source { get; private set; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2
    {
        readonly Control host;
        readonly Thread creator = Thread.CurrentThread;
        CoreWebView2Settings settings;
        CoreWebView2Profile profile;
        string page;

        internal CoreWebView2(Control host)
        {
            this.host = host;
            settings = new CoreWebView2Settings();
            profile = new CoreWebView2Profile();
        }

        void OnCreatorThread()
        {
            if (Thread.CurrentThread != creator) throw new InvalidOperationException("CoreWebView2 can only be accessed from the UI thread.");
        }

        public CoreWebView2Settings Settings { get { OnCreatorThread(); return settings; } }
        public CoreWebView2Profile Profile { get { OnCreatorThread(); return profile; } }
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        /// <summary>
        /// FrameNavigationStarting and NewWindowRequested are never raised in this stub.
        /// </summary>
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        // Every request is routed through WebResourceRequested, as the "*" filter asks for.
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { OnCreatorThread(); }

        // No script runs here: the lines on standard input are what the page's scripts would post.
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            OnCreatorThread();
            // The script id returned is empty, whereas WebView2 returns an id that identifies the
            // added script.
            return Task.FromResult("");
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            OnCreatorThread();
            Console.Out.WriteLine(webMessageAsString);
        }

        public void Navigate(string uri)
        {
            OnCreatorThread();
            // NavigationStarting and every resource request run synchronously inside Navigate
            // here, whereas WebView2 navigates asynchronously after Navigate returns.
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, starting);
            if (starting.Cancel) { Console.Out.WriteLine("webview: navigation to " + uri + " cancelled"); return; }
            string html = Load(uri);
            // Like the browser, the page's same-origin scripts and style sheets are loaded too.
            if (html != null)
                foreach (Match reference in Regex.Matches(html, "(?:src|href)=\"([^\"#:]+)\""))
                    Load(new Uri(new Uri(uri), reference.Groups[1].Value).AbsoluteUri);
            bool first = page == null;
            page = uri;
            if (first) new Thread(ReadPage) { IsBackground = true, Name = "WebView2 stand-in page" }.Start();
        }

        string Load(string uri)
        {
            CoreWebView2WebResourceResponse response = Request(uri);
            string text = null;
            long length = 0;
            if (response != null && response.Content != null)
                using (var reader = new StreamReader(response.Content)) { text = reader.ReadToEnd(); length = response.Content.Length; }
            Console.Out.WriteLine("webview: " + uri + " " + (response == null ? "no response" : response.StatusCode + " " + response.ReasonPhrase + ", " + length + " bytes"));
            return response != null && response.StatusCode == 200 ? text : null;
        }

        internal CoreWebView2WebResourceResponse Request(string uri)
        {
            var args = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
            if (WebResourceRequested != null) WebResourceRequested(this, args);
            return args.Response;
        }

        // Standard input stands in for the page: each line is raised on the UI thread.
        void ReadPage()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string message = line;
                Post(delegate { if (message == "permission:microphone") AskPermission(); else if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(page, message)); });
            }
            Post(delegate { Form window = host.FindForm(); if (window != null) window.Close(); });
        }

        void Post(Action action)
        {
            try { host.BeginInvoke(action); } catch (InvalidOperationException) { }
        }

        void AskPermission()
        {
            var args = new CoreWebView2PermissionRequestedEventArgs { PermissionKind = CoreWebView2PermissionKind.Microphone, Uri = page, State = CoreWebView2PermissionState.Default };
            args.Answered = delegate { Console.Out.WriteLine("webview: permission microphone " + args.State); };
            if (PermissionRequested != null) PermissionRequested(this, args);
            if (args.Deferral == null) args.Answered();
        }
    }
}
