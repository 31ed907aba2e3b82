/*
 * Connects a page hosted in a WinForms control to the OpenAI live-session API and to local profile
 * and conversation memory. Handle routes prefixed string messages from the page; Offer validates
 * an audio SDP offer and profile data, then stores a Call in current and starts Create, which
 * requests a session and posts the answer SDP back. End and EndAsync wait for that request and
 * close the remote session through closeRemote, which by default is a WebSocket side channel. The
 * fields current (at most one call), retainedContext and pausedReview are shared by all handlers.
 * A one-second timer checks the profile's stored generation against the call's and invalidates the
 * call when they no longer match. The API key comes from a DPAPI-protected registry value, falling
 * back to a key captured from the environment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class LiveBridge : IDisposable {
    /// <summary>
    /// The OpenAI API base, read once from OPENAI_BASE_URL; its WebSocket form takes ws/wss for
    /// http/https.
    /// </summary>
    internal static readonly string ApiBase = (Environment.GetEnvironmentVariable("OPENAI_BASE_URL") ?? "https://api.openai.com/v1").TrimEnd('/');
    internal static readonly string SocketBase = System.Text.RegularExpressions.Regex.Replace(ApiBase, "^http", "ws");
    /// <summary>
    /// HTTP endpoint that receives the session-creation POST in Create; CloseSideband builds the
    /// matching WebSocket path from SocketBase.
    /// </summary>
    private static readonly string Endpoint = ApiBase + "/live/sessions";
    private const string RegistryPath = @"Software\OS1";
    /// <summary>
    /// Per-call state. MemoryGeneration is the profile generation seen at offer time and is passed
    /// to every later WithProfile check. Stopped is set only by End, and AnswerSent only after
    /// Create has posted the answer. Create and End hold the running tasks so EndAsync can await
    /// the first and End can return the second when called again.
    /// </summary>
    private sealed class Call {
        internal string Id;
        internal string Key;
        internal string Session;
        internal string AssistantName;
        internal string Voice;
        internal string UserName;
        internal string ProfileId;
        internal long MemoryGeneration;
        internal bool MemoryInvalidated;
        internal Os1CompanionMemory.ProfileState Profile;
        internal Task Create;
        internal Task End;
        internal bool Stopped;
        internal bool AnswerSent;
    }
    /// <summary>
    /// A reflection review started by Reflect for a paused call. Offer uses its result only when a
    /// resume matches the id, voice, profile and generation recorded here. Cancellation is disposed
    /// by CancelReview.
    /// </summary>
    private sealed class PauseReview {
        internal string Id;
        internal string Voice;
        internal string ProfileId;
        internal long MemoryGeneration;
        internal CancellationTokenSource Cancellation;
        internal Task<string> Review;
    }
    private static string environmentKey;
    /// <summary>
    /// A present but invalid value leaves environmentKey null; an absent variable leaves any
    /// earlier capture unchanged. In both the valid and the invalid case the variable is then
    /// removed from this process's environment, so later reads of it in the process see nothing.
    /// </summary>
    internal static void CaptureEnvironmentKey() {
        var raw = Environment.GetEnvironmentVariable("OPENAI_API_KEY");
        if (raw == null) return;
        var key = raw.Trim();
        environmentKey = ValidKey(key) ? key : null;
        Environment.SetEnvironmentVariable("OPENAI_API_KEY", null, EnvironmentVariableTarget.Process);
    }
    private readonly Control owner;
    private readonly Action<string> post;
    private readonly HttpClient http;
    /// <summary>
    /// Deserializing input beyond 300000 characters or nested deeper than 24 levels throws. The
    /// handlers catch ArgumentException and InvalidOperationException and treat the message as
    /// invalid.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 300000, RecursionLimit = 24 };
    private readonly SetupVoice setupVoice;
    private readonly Os1Identity identity;
    private readonly ConversationReflection reflection;
    private readonly Os1ConversationMemory memory;
    private readonly Os1CompanionMemory companion;
    /// <summary>
    /// Takes a session id and the key, and returns whether the remote side confirmed the close.
    /// CloseSession treats false or a thrown exception as unconfirmed.
    /// </summary>
    private readonly Func<string, string, Task<bool>> closeRemote;
    private string appKey;
    private bool closing;
    private bool configuring;
    private bool disposed;
    private Call current;
    /// <summary>
    /// Keeps a call after Reflect, even once it has ended, so the memory timer still watches its
    /// profile generation and InvalidateCall can reach it.
    /// </summary>
    private Call retainedContext;
    private PauseReview pausedReview;
    private readonly System.Threading.Timer memoryWatch;
    /// <summary>
    /// 0 or 1, swapped with Interlocked so a timer tick that starts while the previous one is still
    /// running returns at once.
    /// </summary>
    private int memoryChecking;
    public LiveBridge(Control owner, Action<string> post)
        : this(owner, post, new HttpClientHandler { AllowAutoRedirect = false }, CloseSideband) { }
    /// <summary>
    /// Each overload fills in one more default collaborator and forwards to the next, ending at the
    /// full constructor.
    /// </summary>
    internal LiveBridge(Control owner, Action<string> post, HttpMessageHandler handler, Func<string, string, Task<bool>> closeRemote)
        : this(owner, post, handler, closeRemote, new Os1Identity()) { }
    internal LiveBridge(Control owner, Action<string> post, HttpMessageHandler handler, Func<string, string, Task<bool>> closeRemote, Os1Identity identity)
        : this(owner, post, handler, closeRemote, identity, new ConversationReflection()) { }
    internal LiveBridge(Control owner, Action<string> post, HttpMessageHandler handler, Func<string, string, Task<bool>> closeRemote, Os1Identity identity, ConversationReflection reflection)
        : this(owner, post, handler, closeRemote, identity, reflection, new Os1ConversationMemory()) { }
    internal LiveBridge(Control owner, Action<string> post, HttpMessageHandler handler, Func<string, string, Task<bool>> closeRemote, Os1Identity identity, ConversationReflection reflection, Os1ConversationMemory memory)
        : this(owner, post, handler, closeRemote, identity, reflection, memory, new Os1CompanionMemory()) { }
    internal LiveBridge(Control owner, Action<string> post, HttpMessageHandler handler, Func<string, string, Task<bool>> closeRemote, Os1Identity identity, ConversationReflection reflection, Os1ConversationMemory memory, Os1CompanionMemory companion) {
        this.owner = owner;
        this.post = post;
        this.identity = identity;
        this.reflection = reflection;
        this.memory = memory;
        this.companion = companion;
        // SetupVoice posts from thread-pool continuations, and the page takes posts on the UI thread
        // only, so they are queued to the owner's thread in the order they are made.
        setupVoice = new SetupVoice(owner == null ? post : message => owner.BeginInvoke(post, message), identity);
        this.closeRemote = closeRemote;
        // OR-ing adds TLS 1.2 to the process-wide protocol set without removing protocols already
        // enabled, and it affects every connection in the process.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // A request running past 22 seconds surfaces as OperationCanceledException, which Create
        // turns into its timeout message. A response body larger than 300000 bytes makes the
        // request fail.
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(22), MaxResponseContentBufferSize = 300000 };
        try {
            // The stored key must be a byte array of at most 8192 bytes. It is decrypted for the
            // current Windows user, and the plaintext buffer is zeroed as soon as it has been
            // decoded. A decoded key that fails ValidKey, or any failure here, leaves appKey null,
            // so Key falls back to the environment key.
            using (var k = Registry.CurrentUser.OpenSubKey(RegistryPath)) {
                var protectedKey = k == null ? null : k.GetValue("ApiKey") as byte[];
                if (protectedKey != null && protectedKey.Length <= 8192) {
                    var raw = ProtectedData.Unprotect(protectedKey, null, DataProtectionScope.CurrentUser);
                    try { appKey = Encoding.UTF8.GetString(raw); }
                    finally { Array.Clear(raw, 0, raw.Length); }
                    if (!ValidKey(appKey)) appKey = null;
                }
            }
        } catch (Exception) { }
        // The timer starts one second after construction and ticks every second. It is created
        // only when there is an owner control to marshal invalidations onto.
        if (owner != null) memoryWatch = new System.Threading.Timer(CheckMemoryGeneration, null, 1000, 1000);
    }

    /// <summary>
    /// Runs on a thread-pool thread. WithProfile is called with the call's generation and a
    /// callback that only returns true; a false result or any exception counts as changed. The
    /// invalidation is then posted to the UI thread, where it checks again that the call is still
    /// current or retained, because the call may have ended before it runs.
    /// </summary>
    private void CheckMemoryGeneration(object unused) {
        if (closing || Interlocked.Exchange(ref memoryChecking, 1) != 0) return;
        try {
            var call = current ?? retainedContext;
            if (call == null || call.ProfileId == null || call.MemoryInvalidated) return;
            bool unchanged;
            try {
                unchanged = companion.WithProfile(call.ProfileId, call.MemoryGeneration, state => true);
            } catch (Exception) { unchanged = false; }
            if (!unchanged && !closing) {
                Action invalidate = () => {
                    if (!closing && (this.current == call || retainedContext == call)) InvalidateCall(call);
                };
                if (owner == null) invalidate();
                else owner.BeginInvoke(invalidate);
            }
        } catch (InvalidOperationException) {
        } catch (System.Runtime.InteropServices.COMException) {
        } finally { Interlocked.Exchange(ref memoryChecking, 0); }
    }
    private static bool ValidKey(string key) {
        // Accepts 1 to 4096 characters, each printable ASCII from 33 to 126. A key containing a
        // space, such as "ab cd", is rejected.
        return !string.IsNullOrEmpty(key) && key.Length <= 4096 && key.All(c => c > 32 && c < 127);
    }
    /// <summary>
    /// True while a call exists or the setup voice still has work of its own.
    /// </summary>
    public bool HasWork { get { return current != null || setupVoice.HasWork; } }
    /// <summary>
    /// A key saved through the dialog takes priority over the captured environment key.
    /// </summary>
    private string Key { get { return appKey ?? environmentKey; } }
    private void Status() { post("liveStatus:" + (Key == null ? "0" : "1")); }
    /// <summary>
    /// Suppressed during shutdown. If the page has already gone away, the failure to post is
    /// ignored.
    /// </summary>
    private void Error(string id, string message) {
        if (closing) return;
        try { post("liveError:" + json.Serialize(new { id, message })); }
        catch (InvalidOperationException) { }
        catch (System.Runtime.InteropServices.COMException) { }
    }
    /// <summary>
    /// Returns true when the message was consumed. setupVoice is asked first, so any message it
    /// claims never reaches the prefixes below. Each Substring offset equals the length of its
    /// prefix; for example, "liveOffer:" has 10 characters.
    /// </summary>
    public bool Handle(string message) {
        if (message == null || closing) return false;
        if (setupVoice.Handle(message, Key)) return true;
        if (message == "liveStatus") { Status(); return true; }
        if (message.StartsWith("companionRequest:", StringComparison.Ordinal)) { CompanionRequest(message.Substring(17)); return true; }
        if (message.StartsWith("liveMemoryCommand:", StringComparison.Ordinal)) { MemoryCommand(message.Substring(18)); return true; }
        // Only the two known voices are answered. Any other identityStatus value falls through and
        // Handle returns false.
        if (message == "identityStatus:nuri" || message == "identityStatus:flitz") {
            var voice = message.Substring("identityStatus:".Length);
            post("identityStatus:" + json.Serialize(new { voice, name = identity.GetName(voice) })); return true;
        }
        if (message.StartsWith("liveReflect:", StringComparison.Ordinal)) { Reflect(message.Substring(12)); return true; }
        if (message.StartsWith("liveRemember:", StringComparison.Ordinal)) { Remember(message.Substring(13)); return true; }
        if (message.StartsWith("memoryForget:", StringComparison.Ordinal)) { ForgetMemory(message.Substring(13)); return true; }
        // Drops the review and the retained call only when their id matches the one in the
        // message; other ids are consumed and ignored.
        if (message.StartsWith("reflectionCancel:", StringComparison.Ordinal)) {
            if (pausedReview != null && message.Substring(17) == pausedReview.Id) CancelReview();
            if (retainedContext != null && message.Substring(17) == retainedContext.Id) retainedContext = null;
            return true;
        }
        // The configuring flag stops a second dialog from being queued while one is pending or
        // open. The dialog runs later through BeginInvoke, so Handle returns first, and the status
        // is posted again after the dialog closes.
        if (message == "configureApiKey") {
            if (!configuring) {
                configuring = true;
                owner.BeginInvoke((Action)(() => {
                    try { if (!closing) ConfigureKey(); } finally { configuring = false; if (!closing) Status(); }
                }));
            }
            return true;
        }
        if (message.StartsWith("liveOffer:", StringComparison.Ordinal)) { Offer(message.Substring(10)); return true; }
        // liveClosed after an answer was sent, for a call that is not stopped, only clears current
        // and reports the end; it does not call End, so no remote close runs. liveEnd, or
        // liveClosed in any other state, goes through End, which waits for Create and then closes
        // the session. A message for an id that is not the current call is consumed and does
        // nothing.
        var ended = message.StartsWith("liveClosed:", StringComparison.Ordinal);
        if (!ended && !message.StartsWith("liveEnd:", StringComparison.Ordinal)) return false;
        var id = message.Substring(ended ? 11 : 8);
        if (current != null && current.Id == id) {
            if (ended && current.AnswerSent && !current.Stopped) {
                current = null;
                NotifyEnded(id);
            } else
                End(current);
        }
        return true;
    }
    /// <summary>
    /// Modal key dialog. OK stays disabled until the trimmed input passes ValidKey, and the Remove
    /// button returns DialogResult.No.
    /// </summary>
    private void ConfigureKey() {
        using (var dlg = new Form {
            Text = "OS1 · OpenAI-Schlüssel", StartPosition = FormStartPosition.CenterParent,
            ClientSize = new System.Drawing.Size(458, 180), FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, AutoScaleMode = AutoScaleMode.Font
        }) {
            try {
                string intro = appKey != null ? "Ein Schlüssel ist eingerichtet. Hier kannst du ihn ersetzen."
                    : (environmentKey != null ? "Aktuell wird OPENAI_API_KEY verwendet. Hier kannst du ihn für OS1 ersetzen."
                        : "Gib den API-Schlüssel deines OpenAI-Projekts ein.");
                var label = new Label { Text = intro, Bounds = new System.Drawing.Rectangle(16, 12, 426, 36) };
                var input = new TextBox { UseSystemPasswordChar = true, MaxLength = 4096, Bounds = new System.Drawing.Rectangle(16, 52, 426, 24), AccessibleName = "OpenAI-Projektschlüssel" };
                var remember = new CheckBox { Text = "Für dieses Windows-Konto verschlüsselt speichern", AutoSize = true, Location = new System.Drawing.Point(16, 89) };
                var remove = new Button { Text = "Entfernen", Enabled = appKey != null, Bounds = new System.Drawing.Rectangle(16, 132, 94, 30), DialogResult = DialogResult.No };
                var cancel = new Button { Text = "Abbrechen", Bounds = new System.Drawing.Rectangle(224, 132, 103, 30), DialogResult = DialogResult.Cancel };
                var ok = new Button { Text = "Übernehmen", Bounds = new System.Drawing.Rectangle(335, 132, 107, 30), Enabled = false };
                input.TextChanged += delegate { ok.Enabled = ValidKey(input.Text.Trim()); };
                ok.DialogResult = DialogResult.OK;
                dlg.Controls.AddRange(new Control[] { label, input, remember, remove, cancel, ok });
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;
                dlg.ActiveControl = input;
                var result = dlg.ShowDialog(owner);
                // OK with the box ticked encrypts and stores the key. OK without it deletes any
                // stored value and keeps the key for this run only. Remove deletes the stored
                // value and sets appKey to null, which falls back to the environment key. If the
                // registry change fails, appKey keeps its old value and a warning is shown.
                if (result == DialogResult.OK || result == DialogResult.No) {
                    var key = result == DialogResult.OK ? input.Text.Trim() : null;
                    input.Clear();
                    try {
                        if (key != null && remember.Checked) {
                            var raw = Encoding.UTF8.GetBytes(key);
                            byte[] protectedKey;
                            try { protectedKey = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser); }
                            finally { Array.Clear(raw, 0, raw.Length); }
                            using (var k = Registry.CurrentUser.CreateSubKey(RegistryPath)) k.SetValue("ApiKey", protectedKey, RegistryValueKind.Binary);
                        } else {
                            using (var k = Registry.CurrentUser.OpenSubKey(RegistryPath, true)) if (k != null) k.DeleteValue("ApiKey", false);
                        }
                        appKey = key;
                    } catch (Exception) {
                        MessageBox.Show(owner,
                            "Windows konnte den Schlüssel im Benutzerkonto nicht ändern. Prüfe den Zugriff auf dein Benutzerprofil.",
                            "OS1", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            } finally { dlg.Dispose(); }
        }
    }
    /// <summary>
    /// Returns null when the dictionary is null, the field is missing, or its value is not a
    /// string; callers compare the result against expected literals.
    /// </summary>
    private static string Field(IDictionary<string, object> data, string field) {
        object value;
        return data != null && data.TryGetValue(field, out value) ? value as string : null;
    }
    private static IDictionary<string, object> ObjectField(IDictionary<string, object> data, string field) {
        object value;
        return data != null && data.TryGetValue(field, out value) ? value as IDictionary<string, object> : null;
    }
    /// <summary>
    /// A shape check only: under 240000 characters, starting with a version line under either line
    /// ending, containing an audio media line, and with no NUL character. For example,
    /// "v=0\r\n…\nm=audio 9 …" passes.
    /// </summary>
    private static bool IsSdp(string sdp) {
        return sdp != null && sdp.Length < 240000
            && (sdp.StartsWith("v=0\r\n") || sdp.StartsWith("v=0\n"))
            && sdp.Contains("\nm=audio ") && !sdp.Contains("\0");
    }
    /// <summary>
    /// A missing "resumeHistory" key counts as valid and yields an empty list. When the key is
    /// present, its value must be an array of at most MaximumTurns items. Each item needs a user or
    /// assistant role and non-blank text within the per-turn limit, with no control characters
    /// other than CR, LF and tab, and the running character total must stay within
    /// MaximumTotalCharacters. The method returns false at the first bad item, leaving a partial
    /// list that callers discard. Valid items become message objects typed output_text for the
    /// assistant and input_text for the user.
    /// </summary>
    private static bool ResumeHistory(IDictionary<string, object> data, out List<object> history) {
        history = new List<object>();
        object raw;
        if (!data.TryGetValue("resumeHistory", out raw)) return true;
        var items = raw as object[];
        if (items == null || items.Length > Os1ConversationMemory.MaximumTurns) return false;
        var chars = 0;
        foreach (var item in items) {
            var pair = item as IDictionary<string, object>;
            var role = Field(pair, "role");
            var text = Field(pair, "text");
            if ((role != "user" && role != "assistant") || string.IsNullOrWhiteSpace(text) || text.Length > Os1ConversationMemory.MaximumTurnCharacters ||
                    text.Any(c => char.IsControl(c) && c != '\r' && c != '\n' && c != '\t')) return false;
            chars += text.Length;
            if (chars > Os1ConversationMemory.MaximumTotalCharacters) return false;
            history.Add(new { type = "message", role, content = new[] { new { type = role == "assistant" ? "output_text" : "input_text", text } } });
        }
        return true;
    }
    /// <summary>
    /// Only the current, unstopped call can be reviewed, with one of three triggers and not twice
    /// for the same id. The history is wrapped under "resumeHistory" so ResumeHistory can validate
    /// it before the raw array is cast.
    /// </summary>
    private void Reflect(string raw) {
        IDictionary<string, object> data = null;
        try { data = json.DeserializeObject(raw) as IDictionary<string, object>; }
        catch (ArgumentException) { } catch (InvalidOperationException) { }
        var id = Field(data, "id");
        var trigger = Field(data, "trigger");
        if (current == null || current.Stopped || current.Id != id || (pausedReview != null && pausedReview.Id == id) ||
                (trigger != "spoken" && trigger != "button" && trigger != "inactivity")) return;
        object rawHistory;
        if (data == null || !data.TryGetValue("history", out rawHistory)) return;
        var validation = new Dictionary<string, object> { { "resumeHistory", rawHistory } };
        List<object> checkedHistory;
        if (!ResumeHistory(validation, out checkedHistory) || checkedHistory.Count == 0) return;
        var review = current;
        // Set before saving, so the call stays watched and cancellable after the page pauses it.
        retainedContext = review;
        SaveMemory(review, (object[])rawHistory);
        // SaveMemory can invalidate and end the call, so this is checked again before a review is
        // started.
        if (this.current != review || review.Stopped || review.MemoryInvalidated) return;
        var turns = new List<ConversationReflection.Turn>();
        foreach (var value in (object[])rawHistory) {
            var item = value as IDictionary<string, object>;
            turns.Add(new ConversationReflection.Turn { Role = Field(item, "role"), Text = Field(item, "text") });
        }
        // Any earlier review is cancelled before the new one replaces it in pausedReview.
        CancelReview();
        var paused = new PauseReview { Id = id, Voice = review.Voice, ProfileId = review.ProfileId,
            MemoryGeneration = review.MemoryGeneration, Cancellation = new CancellationTokenSource() };
        pausedReview = paused;
        paused.Review = reflection.ReviewAsync(review.Key, turns, trigger, paused.Cancellation.Token);
    }
    /// <summary>
    /// Uses the same validation as Reflect. A valid but empty history is accepted and stores
    /// nothing.
    /// </summary>
    private void Remember(string raw) {
        IDictionary<string, object> data = null;
        try { data = json.DeserializeObject(raw) as IDictionary<string, object>; }
        catch (ArgumentException) { } catch (InvalidOperationException) { }
        if (current == null || current.Stopped || Field(data, "id") != current.Id) return;
        object history;
        if (data == null || !data.TryGetValue("history", out history)) return;
        var validation = new Dictionary<string, object> { { "resumeHistory", history } };
        List<object> items;
        if (!ResumeHistory(validation, out items)) return;
        if (items.Count > 0) SaveMemory(current, (object[])history);
    }
    /// <summary>
    /// Does nothing without a profile or after invalidation. Turns are always stored in the "nuri"
    /// slot keyed by profile id, the same slot Offer reads and ClearProfileHistory forgets. When
    /// the profile does not keep history, the callback returns true without writing. A false result
    /// or any exception invalidates the call and tells the page why it ended.
    /// </summary>
    private void SaveMemory(Call call, object[] history) {
        if (call.ProfileId == null || call.MemoryInvalidated) return;
        var turns = new List<Os1ConversationMemory.Turn>();
        foreach (var value in history) {
            var item = value as IDictionary<string, object>;
            turns.Add(new Os1ConversationMemory.Turn { Role = Field(item, "role"), Text = Field(item, "text") });
        }
        bool saved;
        try {
            saved = companion.WithProfile(call.ProfileId, call.MemoryGeneration,
                state => !state.KeepHistory || memory.Remember("nuri", state.Id, turns));
            if (!saved) throw new IOException();
        } catch (Exception) {
            InvalidateCall(call);
            post("companionPrivacy:" + json.Serialize(new {
                profileId = call.ProfileId,
                message = "Das Gespräch wurde beendet: Der lokale Speicherstand hat sich geändert oder konnte nicht gesichert werden. Prüfe die Erinnerungen, bevor du neu startest."
            }));
        }
    }

    /// <summary>
    /// The MemoryInvalidated flag makes repeated calls return early. The call stops being retained,
    /// any review is cancelled, the page is told, and the call is ended unless it has already
    /// stopped.
    /// </summary>
    private void InvalidateCall(Call call) {
        if (call == null || call.MemoryInvalidated) return;
        call.MemoryInvalidated = true;
        if (retainedContext == call) retainedContext = null;
        CancelReview();
        post("liveInvalidate:" + call.Id);
        if (!call.Stopped) End(call);
    }
    /// <summary>
    /// JavaScriptSerializer yields int or long for JSON integers, so fractions and strings are
    /// rejected. The value must also lie between 0 and MaximumGeneration; on failure the out value
    /// is -1.
    /// </summary>
    private static bool Generation(IDictionary<string, object> data, out long value) {
        value = -1;
        object raw;
        if (data == null || !data.TryGetValue("generation", out raw) || !(raw is int || raw is long)) return false;
        value = Convert.ToInt64(raw);
        return value >= 0 && value <= Os1CompanionMemory.MaximumGeneration;
    }
    /// <summary>
    /// Shapes a profile snapshot for the page. A null state gives empty defaults, with generation 0
    /// and familiarity "reserved", and the profile list is included in every case.
    /// </summary>
    private object CompanionState(Os1CompanionMemory.ProfileState state) {
        var profiles = companion.ListProfiles().Select(p => new { id = p.Id, displayName = p.DisplayName }).ToArray();
        return new {
            profileId = state == null ? null : state.Id,
            displayName = state == null ? null : state.DisplayName,
            generation = state == null ? 0L : state.Generation,
            keepHistory = state != null && state.KeepHistory,
            rememberFacts = state != null && state.RememberFacts,
            familiarity = state == null ? "reserved" : state.Familiarity,
            entries = state == null ? new object[0] : state.Entries.Select(e => (object)new {
                id = e.Id, kind = e.Kind, text = e.Text, createdUtc = e.CreatedUtc,
                updatedUtc = e.UpdatedUtc, validUntilUtc = e.ValidUntilUtc, status = e.Status
            }).ToArray(),
            profiles = profiles
        };
    }
    /// <summary>
    /// Requests over 8192 characters, or with an id that does not match the pattern, get no reply
    /// at all because id is null or returns early. "profiles" and "get" only read. "create" and the
    /// mutating actions first invalidate the live and retained calls and cancel any review, so no
    /// running session keeps using memory that is about to change.
    /// </summary>
    private void CompanionRequest(string raw) {
        string id = null, profileId = null;
        bool changed = false;
        try {
            if (raw.Length > 8192) throw new ArgumentException();
            var data = json.DeserializeObject(raw) as IDictionary<string, object>;
            id = Field(data, "id");
            profileId = Field(data, "profileId");
            if (id == null || !System.Text.RegularExpressions.Regex.IsMatch(id, "\\A[A-Za-z0-9_-]{1,64}\\z")) return;
            var action = Field(data, "action");
            Os1CompanionMemory.ProfileState state = null;
            if (action == "profiles") state = null;
            else if (action == "get") state = string.IsNullOrEmpty(profileId) ? null : companion.GetSnapshot(profileId);
            else if (action == "create") {
                changed = true;
                if (current != null) InvalidateCall(current);
                if (retainedContext != null) InvalidateCall(retainedContext);
                CancelReview();
                state = companion.CreateProfile(Field(data, "displayName"));
            } else if (action == "preferences" || action == "save" || action == "forgetEntry" || action == "forgetHistory" || action == "forgetAll" || action == "importHistory" || action == "rename") {
                long generation;
                // Mutating actions must carry the generation the page last saw; WithProfile
                // receives it together with the callback.
                if (!Generation(data, out generation)) throw new ArgumentException();
                changed = true;
                if (current != null) InvalidateCall(current);
                if (retainedContext != null) InvalidateCall(retainedContext);
                // Tells the page about a paused review that InvalidateCall did not already cancel,
                // then cancels it.
                if (pausedReview != null) {
                    post("liveInvalidate:" + pausedReview.Id);
                    CancelReview();
                }
                state = companion.WithProfile(profileId, generation, existing => {
                    // Forgetting, or editing an existing entry by id, also deletes the stored
                    // conversation. For preferences the history is cleared when it is being turned
                    // off or was off before: true to true keeps it, true to false clears it, false
                    // to true clears it.
                    bool clears = action == "forgetEntry" || action == "forgetHistory" || action == "forgetAll"
                        || (action == "save" && !string.IsNullOrEmpty(Field(data, "entryId")));
                    if (action == "preferences") {
                        object keep, remember;
                        if (!data.TryGetValue("keepHistory", out keep) || !(keep is bool) || !data.TryGetValue("rememberFacts", out remember) || !(remember is bool)) throw new ArgumentException();
                        clears = !(bool)keep || !existing.KeepHistory;
                    }
                    // Moves history stored under a voice and name into this profile's slot. A name
                    // that parses as a GUID is rejected. History is switched on first; if writing
                    // fails, it is switched off again at the new generation before throwing. The
                    // old entry is forgotten only after the copy succeeded.
                    if (action == "importHistory") {
                        var voice = Field(data, "voice");
                        var name = Field(data, "name");
                        Guid ignored;
                        if ((voice != "nuri" && voice != "flitz") || Guid.TryParse(name, out ignored)) throw new ArgumentException();
                        var legacy = memory.Read(voice, name);
                        if (legacy.Count == 0) throw new InvalidOperationException("Kein bisheriger Verlauf für diese Stimme und Anrede vorhanden.");
                        var enabled = companion.SetPreferences(existing.Id, generation, true, existing.RememberFacts, existing.Familiarity);
                        if (!memory.Remember("nuri", existing.Id, legacy)) {
                            companion.SetPreferences(existing.Id, enabled.Generation, false, enabled.RememberFacts, enabled.Familiarity);
                            throw new IOException();
                        }
                        if (!memory.Forget(voice, name)) throw new IOException();
                        return enabled;
                    }
                    Os1CompanionMemory.ProfileState next;
                    if (action == "preferences") next = companion.SetPreferences(existing.Id, generation, (bool)data["keepHistory"], (bool)data["rememberFacts"], Field(data, "familiarity"));
                    else if (action == "rename") next = companion.RenameProfile(existing.Id, generation, Field(data, "displayName"));
                    else if (action == "save") next = companion.SaveEntry(existing.Id, generation, Field(data, "entryId"), Field(data, "kind"), Field(data, "text"), Field(data, "validUntilUtc"), Field(data, "status"));
                    else if (action == "forgetEntry") next = companion.ForgetEntry(existing.Id, generation, Field(data, "entryId"));
                    else if (action == "forgetAll") next = companion.ForgetAll(existing.Id, generation);
                    else next = companion.SetPreferences(existing.Id, generation, existing.KeepHistory, existing.RememberFacts, existing.Familiarity);
                    if (clears) ClearProfileHistory(next);
                    return next;
                });
            } else throw new ArgumentException();
            // changed tells the page whether this request modified stored data.
            post("companionState:" + json.Serialize(new { id, ok = true, state = CompanionState(state),
                message = changed ? "Gespeichert. Das nächste Gespräch verwendet diesen Stand." : "", changed }));
        } catch (Exception ex) {
            // Without a valid id there is nothing to address a reply to. Otherwise the current
            // snapshot is sent back, or an empty one if reading fails, and the message wording
            // depends on the exception type.
            if (id == null) return;
            object recovered = null;
            try { recovered = CompanionState(string.IsNullOrEmpty(profileId) ? null : companion.GetSnapshot(profileId)); }
            catch (Exception) { try { recovered = CompanionState(null); } catch (Exception) { } }
            var message = ex is ArgumentException ? "Prüfe die Angaben. Die Änderung wurde nicht übernommen." :
                (ex is InvalidOperationException ? "Der Stand hat sich geändert oder die Aktion ist nicht verfügbar. Prüfe die angezeigten Daten." :
                    "Die persönlichen Daten konnten nicht vollständig geändert werden. Prüfe den lokalen Speicher und versuche es erneut.");
            post("companionState:" + json.Serialize(new { id, ok = false, message, state = recovered, changed }));
        }
    }
    /// <summary>
    /// If the stored turns cannot be deleted and history was on, history is switched off so no
    /// further turns are written, and the exception still reports the failure to the caller.
    /// </summary>
    private void ClearProfileHistory(Os1CompanionMemory.ProfileState state) {
        if (memory.Forget("nuri", state.Id)) return;
        if (state.KeepHistory)
            companion.SetPreferences(state.Id, state.Generation, false, state.RememberFacts, state.Familiarity);
        throw new IOException("Der lokale Verlauf konnte nicht gelöscht werden.");
    }
    /// <summary>
    /// Commands from the running call, for its own profile only. "draft" only posts a proposed
    /// preference entry for the page to confirm. "inspect" ends the call and opens the memory view.
    /// "private" ends the call, turns both kinds of storage off and deletes the stored history. Any
    /// failure reports that the change could not be confirmed; profile stays null if the failure
    /// came before the call was checked.
    /// </summary>
    private void MemoryCommand(string raw) {
        string profile = null;
        try {
            if (raw.Length > 4096) return;
            var data = json.DeserializeObject(raw) as IDictionary<string, object>;
            var call = current;
            if (call == null || call.Stopped || call.MemoryInvalidated || Field(data, "id") != call.Id || call.ProfileId == null) return;
            profile = call.ProfileId;
            var command = Field(data, "command");
            var text = Field(data, "text");
            if (command == "draft") {
                if (string.IsNullOrWhiteSpace(text) || text.Length > Os1CompanionMemory.MaximumTextCharacters || text.Any(char.IsControl)) return;
                post("companionDraft:" + json.Serialize(new { profileId = call.ProfileId, generation = call.MemoryGeneration, kind = "preference", text }));
            } else if (command == "inspect") {
                InvalidateCall(call);
                post("companionPrivacy:" + json.Serialize(new { profileId = call.ProfileId, message = "Das Gespräch ist beendet. Wähle hier den Eintrag oder Verlauf, den du vergessen möchtest; bisher wurde kein bestätigter Eintrag gelöscht." }));
            } else if (command == "private") {
                InvalidateCall(call);
                companion.WithProfile(call.ProfileId, call.MemoryGeneration, state => {
                    var cleared = companion.SetPreferences(state.Id, state.Generation, false, false, state.Familiarity);
                    ClearProfileHistory(cleared);
                    return cleared;
                });
                post("companionPrivacy:" + json.Serialize(new { profileId = call.ProfileId, message = "Der letzte Verlauf ist gelöscht und das Gespräch beendet. Beide Speicherarten sind aus. Bereits bestätigte Einträge bleiben nur in der Erinnerungsansicht; dort kannst du sie gezielt vergessen." }));
            }
        } catch (Exception) {
            post("companionPrivacy:" + json.Serialize(new { profileId = profile, message = "Prüfe die Erinnerungen. Die Speicheränderung konnte nicht bestätigt werden." }));
        }
    }
    /// <summary>
    /// Deletes history stored under a voice and name, only while no call and no paused review exist
    /// and the name is short, free of control characters and not a GUID. The page always gets a
    /// reply saying whether anything was removed.
    /// </summary>
    private void ForgetMemory(string raw) {
        IDictionary<string, object> data = null;
        try { data = json.DeserializeObject(raw) as IDictionary<string, object>; }
        catch (ArgumentException) { } catch (InvalidOperationException) { }
        var voice = Field(data, "voice");
        var name = Field(data, "name");
        if (voice != "nuri" && voice != "flitz") return;
        Guid ignored;
        var removed = current == null && pausedReview == null && name != null
            && name.Length <= 40 && !name.Any(char.IsControl)
            && !Guid.TryParse(name, out ignored) && memory.Forget(voice, name);
        post("memoryForgot:" + json.Serialize(new { voice, removed }));
    }
    /// <summary>
    /// The field is cleared before cancelling, so nested calls see null. The token source is
    /// disposed at once if the review has finished, otherwise after it completes. Reading Exception
    /// marks a faulted task as observed.
    /// </summary>
    private void CancelReview() {
        var review = pausedReview;
        pausedReview = null;
        if (review == null) return;
        review.Cancellation.Cancel();
        if (review.Review == null || review.Review.IsCompleted) {
            if (review.Review != null && review.Review.IsFaulted) GC.KeepAlive(review.Review.Exception);
            review.Cancellation.Dispose();
            return;
        }
        review.Review.ContinueWith(task => {
            if (task.IsFaulted) GC.KeepAlive(task.Exception);
            review.Cancellation.Dispose();
        }, TaskScheduler.Default);
    }
    /// <summary>
    /// Input is checked in order, and each failure posts a liveError for the id. A repeated offer
    /// for the current call's id is ignored silently, while a different id gets a busy error.
    /// </summary>
    private void Offer(string raw) {
        IDictionary<string, object> data = null;
        try { data = json.DeserializeObject(raw) as IDictionary<string, object>; }
        catch (ArgumentException) { } catch (InvalidOperationException) { }
        var id = Field(data, "id");
        if (id == null || !System.Text.RegularExpressions.Regex.IsMatch(id, "\\A[A-Za-z0-9_-]{1,64}\\z")) return;
        if (current != null) {
            if (id != current.Id) Error(id, "Das vorherige Gespräch wird noch beendet. Versuch es in einem Moment erneut.");
            return;
        }
        if (Key == null) { Error(id, "Hinterlege zuerst einen OpenAI-Projektschlüssel."); return; }
        var sdp = Field(data, "sdp");
        var voice = Field(data, "voice");
        var name = Field(data, "name");
        var style = Field(data, "style");
        if (!IsSdp(sdp) || (voice != "nuri" && voice != "flitz") || name == null || name.Length > 40 || name.Any(char.IsControl) || (style != "listen" && style != "explore")) {
            Error(id, "Die Gesprächsdaten sind ungültig. Starte die Einrichtung erneut."); return;
        }
        Os1CompanionMemory.ProfileState profile = null;
        var profileId = Field(data, "profileId");
        // A profile offer needs a valid memoryGeneration that still matches the stored profile;
        // the profile's display name then replaces the name the page sent.
        if (profileId != null) {
            object rawGeneration;
            long generation;
            if (!data.TryGetValue("memoryGeneration", out rawGeneration) || !Generation(new Dictionary<string,object>{{"generation", rawGeneration}}, out generation)) {
                Error(id, "Öffne die Erinnerungen und bestätige das aktuelle Profil."); return;
            }
            try { profile = companion.WithProfile(profileId, generation, state => state); }
            catch (Exception) { Error(id, "Das Nutzerprofil hat sich geändert. Öffne die Erinnerungen und starte erneut."); return; }
            name = profile.DisplayName;
        }
        object rawSkipGreeting;
        // Equals with a boxed true accepts only a JSON boolean true, so "true" as a string or 1
        // leaves skipGreeting false.
        var skipGreeting = data.TryGetValue("skipGreeting", out rawSkipGreeting) && Equals(rawSkipGreeting, true);
        var openingContext = Field(data, "openingContext");
        if (openingContext != null && openingContext != "manual" && openingContext != "after-setup" && openingContext != "resume") {
            Error(id, "Der Gesprächseinstieg ist ungültig. Starte das Gespräch erneut."); return;
        }
        List<object> history;
        // Resume history is allowed only with the "resume" opening, and resumeFrom likewise.
        if (!ResumeHistory(data, out history) || (openingContext != "resume" && history.Count != 0)) {
            Error(id, "Der Gesprächsverlauf ist ungültig. Starte das Gespräch erneut."); return;
        }
        var resumeFrom = Field(data, "resumeFrom");
        if (resumeFrom != null && (!System.Text.RegularExpressions.Regex.IsMatch(resumeFrom, "\\A[A-Za-z0-9_-]{1,64}\\z") || openingContext != "resume")) {
            Error(id, "Die Gesprächsfortsetzung ist ungültig. Starte das Gespräch erneut."); return;
        }
        string reflectionNote = null;
        // The review note is used only when the paused review matches the resumed id, voice,
        // profile and generation and finished successfully. A faulted, cancelled or unfinished
        // review is dropped by the CancelReview call that follows.
        if (openingContext == "resume" && pausedReview != null && pausedReview.Id == resumeFrom &&
                pausedReview.Voice == voice && pausedReview.ProfileId == profileId &&
                (profile == null || pausedReview.MemoryGeneration == profile.Generation) &&
                pausedReview.Review != null && pausedReview.Review.Status == TaskStatus.RanToCompletion)
            reflectionNote = pausedReview.Review.Result;
        CancelReview();
        retainedContext = null;
        var remembered = false;
        var transcript = new List<Os1ConversationMemory.Turn>();
        if (history.Count > 0)
            foreach (var value in (object[])data["resumeHistory"]) {
                var item = value as IDictionary<string, object>;
                transcript.Add(new Os1ConversationMemory.Turn { Role = Field(item, "role"), Text = Field(item, "text") });
            }
        // Without resume history, a profile that keeps history is seeded from its stored turns at
        // the checked generation. remembered then selects the returning opening.
        if (history.Count == 0 && profile != null && profile.KeepHistory) {
            IList<Os1ConversationMemory.Turn> stored;
            try {
                stored = companion.WithProfile(profileId, profile.Generation, state => (IList<Os1ConversationMemory.Turn>)memory.Read("nuri", state.Id));
            } catch (Exception) {
                Error(id, "Das Gesprächsgedächtnis hat sich geändert. Starte erneut."); return;
            }
            foreach (var turn in stored) {
                transcript.Add(turn);
                history.Add(new { type = "message", role = turn.Role, content = new[] { new { type = turn.Role == "assistant" ? "output_text" : "input_text", text = turn.Text } } });
            }
            remembered = history.Count > 0;
        }
        // current is set before Create runs, so a second offer arriving meanwhile is refused as
        // busy.
        current = new Call { Id = id, Key = Key, Voice = voice, UserName = name.Trim(), ProfileId = profileId, Profile = profile,
            MemoryGeneration = profile == null ? 0 : profile.Generation };
        current.Create = Create(current, sdp, voice, name.Trim(), style, skipGreeting, openingContext == "after-setup", openingContext == "resume", history, reflectionNote, remembered, transcript);
    }
    /// <summary>
    /// Makes the session request and posts the answer. It checks Stopped and closing after
    /// resolving the assistant name, and again before posting. Re-reading the profile at the call's
    /// generation throws if the profile has changed, and the final catch turns that into an error.
    /// </summary>
    private async Task Create(Call call, string sdp, string voice, string name, string style, bool alreadyGreeted, bool afterSetup, bool resuming, List<object> history, string reflectionNote, bool remembered, IList<Os1ConversationMemory.Turn> transcript) {
        string error = null;
        try {
            var assistantName = identity.GetName(voice);
            if (assistantName == null) assistantName = await setupVoice.EnsureIdentityAsync(voice, call.Key);
            call.AssistantName = assistantName;
            if (call.Stopped || closing) return;
            if (call.ProfileId != null) call.Profile = companion.WithProfile(call.ProfileId, call.MemoryGeneration, state => state);
            var nameCatalogue = identity.IsFromCatalog(voice);
            // The resume opening takes priority over the returning opening, which takes priority
            // over the first greeting.
            var opening = resuming
                ? Os1Personality.ResumeOpening
                : (remembered
                    ? Os1Personality.ReturningOpening
                    : Os1Personality.Opening(alreadyGreeted, afterSetup));
            var context = new { requestedName = name, selectedName = call.AssistantName,
                nameOrigin = new { nameSource = nameCatalogue ? "Namenssammlung" : "freie Modellwahl", candidateCount = nameCatalogue ? Os1NameCatalog.CountFor(voice) : 0, catalogRevision = nameCatalogue ? Os1NameCatalog.Version : null },
                interactionStyle = style == "listen" ? "Erst einmal zuhören" : "Gemeinsam nachdenken" };
            // The model input is ordered as context JSON, companion instructions with memory,
            // earlier history, the review note, and finally the opening instruction. Facts are
            // included only when the profile remembers them.
            var initialItems = new List<object> { new { role = "user", content = new[] { new { type = "input_text", text = json.Serialize(context) } } } };
            if (call.Profile != null) {
                var memoryContext = Os1CompanionContext.BuildContext(call.Profile.Familiarity,
                    call.Profile.RememberFacts ? call.Profile.Entries : new List<Os1CompanionMemory.Entry>(), DateTime.UtcNow);
                initialItems.Add(new { role = "developer", content = new[] { new { type = "input_text", text = Os1Personality.CompanionContextInstructions } } });
                initialItems.Add(new { role = "user", content = new[] { new { type = "input_text", text = memoryContext } } });
            }
            initialItems.AddRange(history);
            if (!string.IsNullOrEmpty(reflectionNote)) {
                initialItems.Add(new { role = "developer", content = new[] { new { type = "input_text", text = "Interne Gesprächsanpassung, nicht vorlesen: " + reflectionNote } } });
            }
            initialItems.Add(new { role = "developer", content = new[] { new { type = "input_text", text = opening } } });
            var request = new { session = new { model = "gpt-live-1", store = false,
                instructions = Os1Personality.InstructionsFor(voice),
                audio = new { output = new { voice } }, truncation = new { type = "client" },
                input = initialItems.ToArray() },
                sdp = new { type = "webrtc", sdp = sdp } };
            using (var message = new HttpRequestMessage(HttpMethod.Post, Endpoint)) {
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", call.Key);
                message.Content = new StringContent(json.Serialize(request), Encoding.UTF8, "application/json");
                using (var response = await http.SendAsync(message)) {
                    if (!response.IsSuccessStatusCode) error = HttpError((int)response.StatusCode);
                    else {
                        var answer = json.DeserializeObject(await response.Content.ReadAsStringAsync()) as IDictionary<string, object>;
                        var session = Field(ObjectField(answer, "session"), "id");
                        // The session id is kept only if it is non-blank, at most 512 characters
                        // and free of control characters; without it the answer counts as
                        // incomplete.
                        if (!string.IsNullOrWhiteSpace(session) && session.Length <= 512 && !session.Any(char.IsControl))
                            call.Session = session;
                        var transport = ObjectField(answer, "transport");
                        var answerSdp = Field(transport, "sdp");
                        if (call.Session == null || Field(transport, "type") != "webrtc" || !IsSdp(answerSdp)) {
                            error = "OpenAI hat unvollständige Verbindungsdaten geliefert. Starte das Gespräch erneut.";
                        } else if (!call.Stopped && !closing) {
                            // Checks the generation once more just before answering. If it throws,
                            // the session id is already set, so the error path closes the session.
                            if (call.ProfileId != null) companion.WithProfile(call.ProfileId, call.MemoryGeneration, state => true);
                            call.AnswerSent = true;
                            post("liveAnswer:" + json.Serialize(new { id = call.Id, sdp = answerSdp, prompt = opening,
                                assistantName = call.AssistantName,
                                rememberConversation = call.Profile != null && call.Profile.KeepHistory,
                                transcript = transcript.Select(t => new { role = t.Role, text = t.Text }).ToArray() }));
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) { error = "OpenAI hat zu lange gebraucht. Prüfe die Verbindung und versuch es erneut."; }
        catch (HttpRequestException) { error = "OpenAI ist nicht erreichbar. Prüfe Internetverbindung und Proxy."; }
        catch (Exception) {
            error = call.AssistantName == null ? "OS1 konnte den eigenen Namen noch nicht vorbereiten. Starte die Vorstellung oder das Gespräch erneut." : "OS1 konnte die Verbindungsdaten nicht verarbeiten. Starte das Gespräch erneut.";
        }
        // A stopped call gets no error. EndAsync, which awaits this task, closes its session
        // instead.
        if (error != null) {
            if (!call.Stopped) Error(call.Id, error);
            if (call.Session != null && !call.Stopped) await CloseSession(call);
            if (current == call && !call.Stopped) current = null;
        }
    }
    /// <summary>
    /// Maps HTTP status codes to user messages; for example, 429 gets the limit message and 500
    /// gets the generic one with the code.
    /// </summary>
    private static string HttpError(int status) {
        switch (status) {
            case 401: return "OpenAI lehnt den API-Schlüssel ab (401). Ersetze ihn durch einen gültigen Projektschlüssel.";
            case 403: case 404: return "Prüfe im OpenAI-Projekt den Zugriff auf gpt-live-1 und die Berechtigungen des Schlüssels (" + status + ").";
            case 429: return "Das OpenAI-Limit ist erreicht (429). Prüfe Guthaben und aktive Sitzungen oder versuch es später erneut.";
            default: return "OpenAI konnte das Gespräch nicht starten (HTTP " + status + "). Versuche es später erneut.";
        }
    }
    /// <summary>
    /// Repeated calls return the same task. Stopped is set first so Create stops at its next check.
    /// With no assistant name yet, the setup voice is told to stop its pending naming work.
    /// </summary>
    private Task End(Call call) {
        if (call.End != null) return call.End;
        call.Stopped = true;
        if (call.AssistantName == null) setupVoice.Handle("voiceStop", null);
        call.End = EndAsync(call);
        return call.End;
    }
    private async Task EndAsync(Call call) {
        try {
            await call.Create; // Do not destroy an in-flight answer without knowing its session id.
            if (call.Session != null) await CloseSession(call);
        } finally {
            if (current == call) current = null;
            NotifyEnded(call.Id); // Always release the single-session UI state.
        }
    }
    /// <summary>
    /// Skipped during shutdown; post failures from a page that has already gone away are ignored.
    /// </summary>
    private void NotifyEnded(string id) {
        if (closing) return;
        try { post("liveEnded:" + id); }
        catch (InvalidOperationException) { }
        catch (System.Runtime.InteropServices.COMException) { }
    }
    /// <summary>
    /// Clears the session id before closing, so the error path in Create and EndAsync never close
    /// the same session twice.
    /// </summary>
    private async Task CloseSession(Call call) {
        var session = call.Session;
        call.Session = null;
        var closed = false;
        try { closed = await closeRemote(session, call.Key); }
        catch (Exception) { }
        if (!closed) Error(call.Id, "OpenAI hat das Sitzungsende nicht bestätigt. Prüfe deine Internetverbindung.");
    }
    /// <summary>
    /// Connects to the session's attach path with the key, sends a close request, and reads
    /// messages until a "session.closed" text message arrives. The whole exchange shares a 6-second
    /// cancellation. A close frame, the socket leaving the Open state, or more than 1 MiB in one
    /// message ends it with false.
    /// </summary>
    private async static Task<bool> CloseSideband(string session, string key) {
        using (var lifecycle = new CancellationTokenSource(TimeSpan.FromSeconds(6)))
        using (var socket = new ClientWebSocket()) {
            socket.Options.SetRequestHeader("Authorization", "Bearer " + key);
            var endpoint = new Uri(SocketBase + "/live/sessions/" + Uri.EscapeDataString(session) + "/attach");
            await socket.ConnectAsync(endpoint, lifecycle.Token).ConfigureAwait(false);
            var close = Encoding.UTF8.GetBytes("{\"type\":\"session.close\"}");
            await socket.SendAsync(new ArraySegment<byte>(close), WebSocketMessageType.Text, true, lifecycle.Token).ConfigureAwait(false);
            var buffer = new ArraySegment<byte>(new byte[8192]);
            var serializer = new JavaScriptSerializer();
            using (var wire = new MemoryStream()) {
                while (socket.State == WebSocketState.Open) {
                    // Fragments collect in wire until EndOfMessage. A 20000-byte message arrives
                    // as reads of 8192, 8192 and 3616 bytes before it is parsed, and wire is
                    // emptied after each message.
                    var result = await socket.ReceiveAsync(buffer, lifecycle.Token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close || wire.Length + result.Count > 1024 * 1024) break;
                    wire.Write(buffer.Array, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    if (result.MessageType == WebSocketMessageType.Text) {
                        var message = serializer.DeserializeObject(Encoding.UTF8.GetString(wire.GetBuffer(), 0, (int)wire.Length)) as IDictionary<string, object>;
                        if (Field(message, "type") == "session.closed") return true;
                    }
                    wire.SetLength(0);
                }
                return false;
            }
        }
    }
    /// <summary>
    /// closing stops further handling and posts. The timer is stopped and the review cancelled, and
    /// the returned task waits for the setup voice and for the current call's End.
    /// </summary>
    public Task ShutdownAsync() {
        closing = true;
        if (memoryWatch != null) memoryWatch.Dispose();
        retainedContext = null;
        CancelReview();
        var voice = setupVoice.ShutdownAsync();
        return current != null ? Task.WhenAll(voice, End(current)) : voice;
    }
    /// <summary>
    /// http is disposed only after shutdown finishes, because Create, which EndAsync awaits, may
    /// still be sending or reading with it.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        disposed = true;
        var ending = ShutdownAsync();
        setupVoice.Dispose();
        reflection.Dispose();
        appKey = null;
        if (ending.IsCompleted) http.Dispose();
        else ending.ContinueWith(delegate { http.Dispose(); }, TaskScheduler.Default);
    }
}
