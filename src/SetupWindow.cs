/*
 * A Windows Forms window that hosts WebView2 and serves a bundled web app from embedded resources
 * under one fixed origin, with most browser features turned off. Messages from the page go to
 * fullscreen handling or to three helper objects, in a fixed order. A microphone request from the
 * page is allowed only after the user agrees in a prompt. An update controller taken from the
 * AppDomain is polled into a banner, and when an update is ready a 30-second countdown closes the
 * window. While the live bridge still has work, closing is held back until its shutdown is
 * awaited, and then Close is called again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class SetupWindow : Form {
    /// <summary>
    /// Two checks compare against this exact text: the prefix test in Serve and the
    /// authority-plus-slash test in RequestPermission, so it must keep its trailing slash.
    /// </summary>
    private const string Origin = "https://os1.invalid/";
    private readonly WebView2 view = new WebView2();
    private SetupSpeech speech;
    private ConversationWake wake;
    private LiveBridge live;
    /// <summary>
    /// These hold the size, position and state from before fullscreen so that SetFullscreen(false)
    /// can put them back.
    /// </summary>
    private System.Drawing.Rectangle windowedBounds;
    private FormWindowState windowedState;
    private bool fullscreen;
    /// <summary>
    /// Set once the deferred close begins; it blocks update polling, permission prompts and page
    /// messages from then on.
    /// </summary>
    private bool closePending;
    private bool cleanupFinished;
    /// <summary>
    /// Kept for the life of the window. Once true, later requests are allowed without a prompt;
    /// after Cancel it stays false, so the next request prompts again.
    /// </summary>
    private bool microphoneAllowed;
    private readonly Os1Updater updateController;
    private readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer();
    private readonly Panel updatePanel = new Panel();
    private readonly Label updateLabel = new Label();
    private readonly Button retryUpdate = new Button();
    private readonly ToolTip updateTooltip = new ToolTip();
    /// <summary>
    /// Identifies the update command whose countdown is running; the stopwatch restarts only when
    /// this id changes.
    /// </summary>
    private string countdownCommand;
    private Stopwatch updateCountdown;

    internal SetupWindow() {
        Text = "OS1 · " + Os1ReleaseInfo.Version;
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        var work = Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
        // The size is capped at 1120x700 but shrinks to fit the working area under the cursor; for
        // example, a 1280x680 area gives 1120x616.
        ClientSize = new System.Drawing.Size(Math.Min(1120, work.Width - 32), Math.Min(700, work.Height - 64));
        MinimumSize = new System.Drawing.Size(360, 320);
        BackColor = System.Drawing.Color.FromArgb(244, 235, 219);
        view.Dock = DockStyle.Fill;
        view.DefaultBackgroundColor = BackColor;
        Controls.Add(view);
        // The controller may be absent. In that case the timer never starts and the retry button
        // does nothing.
        updateController = AppDomain.CurrentDomain.GetData("OS1.UpdateController") as Os1Updater;
        InitializeUpdateBanner();
        Shown += Initialize;
    }

    private void InitializeUpdateBanner() {
        updatePanel.Dock = DockStyle.Top;
        updatePanel.Height = 125;
        updatePanel.BackColor = System.Drawing.Color.FromArgb(177, 54, 46);
        updatePanel.Padding = new Padding(18, 12, 18, 12);
        updatePanel.Visible = false;
        updateLabel.Dock = DockStyle.Fill;
        updateLabel.ForeColor = System.Drawing.Color.White;
        updateLabel.Font = new System.Drawing.Font("Segoe UI", 10F);
        retryUpdate.Text = "Erneut versuchen";
        retryUpdate.Dock = DockStyle.Bottom;
        retryUpdate.Height = 32;
        retryUpdate.Visible = false;
        retryUpdate.Click += delegate {
            if (updateController != null) {
                updateController.RetryForcedUpdate();
            }
        };
        updatePanel.Controls.Add(updateLabel);
        updatePanel.Controls.Add(retryUpdate);
        Controls.Add(updatePanel);
        // Docking runs from the back of the z-order, so SendToBack lays out the top-docked banner
        // before the fill-docked web view, which takes only the space left below it.
        updatePanel.SendToBack();
        // The banner is polled every 500 ms, and only when a controller exists.
        updateTimer.Interval = 500;
        updateTimer.Tick += delegate { PollUpdateNotice(); };
        if (updateController != null) {
            updateTimer.Start();
        }
    }

    private void PollUpdateNotice() {
        if (IsDisposed || closePending || updateController == null) {
            return;
        }
        try {
            Os1Updater.Os1UpdateNotice notice = updateController.GetNotice();
            // An idle notice leaves the banner untouched, so a banner that is already visible
            // stays as it is.
            if (notice.State == "idle") {
                return;
            }
            updatePanel.Visible = true;
            retryUpdate.Visible = notice.State == "error" && notice.CanRetry;
            string prefix = notice.State == "error"
                ? "Update konnte nicht vorbereitet werden"
                : "Zwangsupdate · OS1 " + notice.Version;
            string detail = notice.Message ?? "";
            // Short windows get shorter text, and the full message goes into the tooltip. For
            // example, a 200-character message in a 700-pixel-high window becomes 180 characters
            // plus an ellipsis.
            int maxDetail = (this.ClientSize.Height < 450) ? 90 : 180;
            if (detail.Length > maxDetail) {
                detail = detail.Substring(0, maxDetail) + "…";
            }
            updateTooltip.SetToolTip(updateLabel, notice.Message);
            if (notice.State == "ready") {
                // A repeated "ready" notice for the same command keeps the running countdown
                // instead of starting over.
                if (countdownCommand != notice.CommandId) {
                    countdownCommand = notice.CommandId;
                    updateCountdown = System.Diagnostics.Stopwatch.StartNew();
                }
                // The remaining time rounds up and never goes below zero. After 12.3 s elapsed,
                // ceil(17.7) gives 18.
                int remaining = Math.Max(0, (int)Math.Ceiling(30d - this.updateCountdown.Elapsed.TotalSeconds));
                updateLabel.Text = prefix + "\nNeustart in " + remaining + " Sekunden. Das Gespräch wird beendet und das geprüfte Update installiert.\n" + detail;
                // Close happens only if MarkInstalling returns true. Otherwise every later tick
                // tries again while remaining stays at 0. Close still goes through OnFormClosing.
                if (remaining == 0 && updateController.MarkInstalling()) {
                    updateTimer.Stop();
                    Close();
                }
            } else {
                updateLabel.Text = prefix + "\n" + detail + (notice.State == "downloading" ? "\nDownload und Sicherheitsprüfung laufen. Danach: 30 Sekunden bis zum Neustart." : "");
            }
            // The width left for text is the client width minus the 18-pixel padding on each side,
            // and never less than 220.
            int textWidth = Math.Max(220, ClientSize.Width - 36);
            System.Drawing.Size textSize = System.Windows.Forms.TextRenderer.MeasureText(updateLabel.Text, updateLabel.Font, new System.Drawing.Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
            int wanted = textSize.Height + 28 + (retryUpdate.Visible ? 32 : 0);
            // The height is at least 120 and at most max(130, two-thirds of the client height).
            // For example, a client 600 high with 60 pixels of text wants 88, which becomes 120.
            updatePanel.Height = Math.Min(Math.Max(130, ClientSize.Height * 2 / 3), Math.Max(120, wanted));
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Runs on Shown. After each await it checks IsDisposed, because the window can close while
    /// setup is waiting.
    /// </summary>
    private async void Initialize(object sender, System.EventArgs args) {
        try {
            // The runtime comes from the machine-wide install, and the browser profile is stored
            // under the program's state folder.
            var environment = await CoreWebView2Environment.CreateAsync(MachineRuntime(), System.IO.Path.Combine(Program.StateFolder, "WebViewProfile"));
            if (IsDisposed) {
                return;
            }
            await view.EnsureCoreWebView2Async(environment);
            if (IsDisposed) {
                return;
            }
            var core = view.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            // The "*" filter routes every request through Serve, so a URL outside the origin gets
            // a 404 instead of a network fetch.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += delegate (object s, CoreWebView2WebResourceRequestedEventArgs e) {
                Serve(environment, e);
            };
            core.NavigationStarting += delegate (object s, CoreWebView2NavigationStartingEventArgs e) {
                // Only the exact index URL may load. Frame navigations and new windows are always
                // refused.
                e.Cancel = e.Uri != "https://os1.invalid/index.html";
            };
            core.FrameNavigationStarting += delegate (object s, CoreWebView2NavigationStartingEventArgs e) { e.Cancel = true; };
            core.NewWindowRequested += delegate (object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
            core.PermissionRequested += RequestPermission;
            // Any stored microphone state for the origin is reset to Default, so each request
            // reaches RequestPermission.
            await core.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Microphone, Origin, CoreWebView2PermissionState.Default);
            if (IsDisposed) {
                return;
            }
            // The helpers are created before WebMessageReceived is subscribed, so Receive never
            // finds them null.
            speech = new SetupSpeech(this, core.PostWebMessageAsString);
            wake = new ConversationWake(this, core.PostWebMessageAsString);
            live = new LiveBridge(this, core.PostWebMessageAsString);
            core.WebMessageReceived += Receive;
            // The script listens in the capture phase and suppresses F11's default action. It
            // ignores key repeats, so holding F11 toggles fullscreen only once.
            await core.AddScriptToExecuteOnDocumentCreatedAsync("addEventListener('keydown',function(e){if(e.key==='F11'||e.key==='Escape'){if(e.key==='F11')e.preventDefault();if(!e.repeat)window.chrome.webview.postMessage('window/'+e.key);}},true);");
            if (IsDisposed) {
                return;
            }
            core.Navigate("https://os1.invalid/index.html");
            view.Focus();
        } catch (Exception exception) {
            if (IsDisposed) {
                return;
            }
            Program.ShowError(exception);
            Close();
        }
    }

    private static string MachineRuntime() {
        foreach (Environment.SpecialFolder root in new[] {
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.ProgramFiles
        }) {
            string folder = System.IO.Path.Combine(Environment.GetFolderPath(root), "Microsoft", "EdgeWebView", "Application");
            if (!Directory.Exists(folder)) {
                continue;
            }
            Version best = null;
            string runtime = null;
            foreach (var child in Directory.EnumerateDirectories(folder)) {
                Version version;
                if (Version.TryParse(System.IO.Path.GetFileName(child), out version) && (best == null || version > best) && File.Exists(System.IO.Path.Combine(child, "msedgewebview2.exe"))) {
                    best = version;
                    runtime = child;
                }
            }
            if (runtime != null) {
                return runtime;
            }
        }
        throw new InvalidOperationException("Installiere die Microsoft Edge WebView2 Runtime für alle Benutzer und starte OS1 erneut.");
    }

    private void RequestPermission(object sender, CoreWebView2PermissionRequestedEventArgs args) {
        args.SavesInProfile = false;
        args.State = CoreWebView2PermissionState.Deny;
        System.Uri uri;
        if (args.PermissionKind != CoreWebView2PermissionKind.Microphone
            || closePending
            || !System.Uri.TryCreate(args.Uri, System.UriKind.Absolute, out uri)
            || uri.GetLeftPart(System.UriPartial.Authority) + "/" != Origin) {
            return;
        }
        if (microphoneAllowed) {
            args.State = CoreWebView2PermissionState.Allow;
            return;
        }
        // The deferral lets the dialog run after this handler returns. The finally block completes
        // it even when the window is closing or the dialog throws.
        var deferral = args.GetDeferral();
        BeginInvoke((System.Action)(() => {
            try {
                if (IsDisposed || closePending) {
                    return;
                }
                // The default button is Cancel, so pressing Enter declines.
                microphoneAllowed = MessageBox.Show(this, "Darf OS1 dein Mikrofon für die Einrichtung per Sprache, die Pegelanzeige und Sprachgespräche verwenden, bis du die App schließt?", "Mikrofon für OS1", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.OK;
                if (microphoneAllowed) {
                    args.State = CoreWebView2PermissionState.Allow;
                }
            } finally {
                deferral.Complete();
            }
        }));
    }

    private static void Serve(CoreWebView2Environment environment, CoreWebView2WebResourceRequestedEventArgs args) {
        string raw = args.Request.Uri;
        string path = new System.Uri(raw).GetComponents(System.UriComponents.Path, System.UriFormat.Unescaped);
        // A request outside the origin, or a name with no matching resource, gets a null stream
        // and so a 404.
        System.IO.Stream stream = raw.StartsWith(Origin, System.StringComparison.Ordinal) ? Program.Bundle.GetManifestResourceStream("app/" + path) : null;
        var headers = new StringBuilder().Append("Content-Type: ").Append(ContentType(path)).Append("\r\nCache-Control: no-store");
        // The content security policy is added only to the page document.
        if (path == "index.html") {
            headers.Append("\r\nContent-Security-Policy: script-src 'self'; object-src 'none'; base-uri 'none'; frame-ancestors 'none'; frame-src 'none'; worker-src 'none'; form-action 'none'");
        }
        args.Response = stream == null ? environment.CreateWebResourceResponse(null, 404, "Not Found", "") : environment.CreateWebResourceResponse(stream, 200, "OK", headers.ToString());
    }

    private static string ContentType(string path) {
        // The extension match ignores case, and an unknown extension falls back to a generic
        // binary type.
        switch (System.IO.Path.GetExtension(path).ToLowerInvariant()) {
            case ".html": return "text/html; charset=utf-8";
            case ".js": return "text/javascript; charset=utf-8";
            case ".css": return "text/css; charset=utf-8";
            case ".svg": return "image/svg+xml";
            case ".png": return "image/png";
            case ".ico": return "image/x-icon";
            case ".woff2": return "font/woff2";
            case ".wav": return "audio/wav";
            default: return "application/octet-stream";
        }
    }

    private void Receive(object sender, CoreWebView2WebMessageReceivedEventArgs args) {
        // Messages are ignored after closing begins, and when they come from any document other
        // than the index page.
        if (closePending || args.Source != "https://os1.invalid/index.html") {
            return;
        }
        string message;
        try {
            // A message that is not a string throws ArgumentException and is dropped.
            message = args.TryGetWebMessageAsString();
        } catch (System.ArgumentException) {
            return;
        }
        if (message == "window/F11") {
            SetFullscreen(!fullscreen);
        } else if (message == "window/Escape" && fullscreen) {
            SetFullscreen(false);
        } else if (!wake.Handle(message) && !speech.Handle(message)) {
            live.Handle(message);
        }
    }

    private void SetFullscreen(bool value) {
        if (value) {
            windowedState = WindowState;
            // When the window is maximized, Bounds is the maximized rectangle, so RestoreBounds is
            // saved instead.
            windowedBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            var area = Screen.FromControl(this).Bounds;
            // The state is set to Normal before the border is removed, so the borderless window
            // can cover the whole screen, not just the working area.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            Bounds = area;
        } else {
            // The border comes back first, then the bounds, then the state. A window that was
            // maximized is maximized again and still keeps its normal bounds.
            FormBorderStyle = FormBorderStyle.Sizable;
            Bounds = windowedBounds;
            WindowState = windowedState;
        }
        fullscreen = value;
    }

    protected override async void OnFormClosing(FormClosingEventArgs e) {
        base.OnFormClosing(e);
        // The close goes ahead at once if it was already cancelled, cleanup has finished, or the
        // live bridge is missing or idle.
        if (e.Cancel || cleanupFinished || live == null || !live.HasWork) {
            return;
        }
        e.Cancel = true;
        // Further close attempts while cleanup is pending are just cancelled.
        if (closePending) {
            return;
        }
        closePending = true;
        if (wake != null) {
            wake.Dispose();
        }
        try {
            try {
                // Shutdown starts before the window hides and the view is disposed; its errors are
                // ignored.
                var shutdown = live.ShutdownAsync();
                Hide();
                view.Dispose();
                await shutdown;
            } catch (Exception) {
            }
        } finally {
            // Setting cleanupFinished and posting Close again lets the second pass through this
            // handler close the window.
            cleanupFinished = true;
            if (!IsDisposed) {
                BeginInvoke((System.Action)Close);
            }
        }
    }

    protected override void Dispose(bool disposing) {
        // Each helper is disposed and set to null, so none is disposed twice by this method.
        if (disposing) {
            updateTimer.Dispose();
            updateTooltip.Dispose();
        }
        if (disposing && wake != null) {
            wake.Dispose();
            wake = null;
        }
        if (disposing && speech != null) {
            speech.Dispose();
            speech = null;
        }
        if (disposing && live != null) {
            live.Dispose();
            live = null;
        }
        base.Dispose(disposing);
    }
}
