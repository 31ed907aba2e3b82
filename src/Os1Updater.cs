/*
 * Checks a signed release manifest at start-up and every six hours, downloads and verifies a newer
 * executable into a per-job folder under an admin-owned directory, and hands that job to a
 * separate helper process when the updater is disposed. Background checks and forced commands both
 * go through StageAsync, which writes the package, the signed envelope and a job.json describing
 * the target, its old hash and the parent process. The shared notice, readyJob and stopped fields
 * are guarded by gate, and stageGate allows one staging at a time. In the helper process,
 * TryRunHelper waits for the parent to exit and replaces the target with File.Replace. For forced
 * jobs it then restarts through a protected copy, which TryReadResume validates before
 * CompleteResume deletes the job.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using OS1;

internal sealed class Os1Updater : MarshalByRefObject, IDisposable {
    /// <summary>
    /// Upper bound of 100 MiB (104,857,600 bytes): ParseSignedManifest rejects a signed size above
    /// it, and DownloadPackageAsync aborts once its running byte count exceeds it.
    /// </summary>
    internal const int MaximumPackageSize = 100 * 1024 * 1024;
    /// <summary>
    /// 64 KiB (65,536 bytes) caps the fetched manifest bytes, the envelope string length and the
    /// serializer's MaxJsonLength.
    /// </summary>
    private const int MaximumManifestSize = 64 * 1024;
    private static readonly string StableManifestUrl = Os1ReleaseInfo.ManifestUrl;
    private const string CurrentVersion = Os1ReleaseInfo.Version;
    private const string ReleasePublicKey = Os1ReleaseInfo.PublicKeyXml;
    /// <summary>
    /// Set only by the parameterized constructor; it stays null with the parameterless one, and
    /// ForceAsync then fails with an IOException.
    /// </summary>
    private readonly string originalPath;
    private readonly string helperPath;
    /// <summary>
    /// cancellation stops forced staging. normalCancellation stops background checks and is also
    /// cancelled when a forced command is accepted, so a background staging stops competing with
    /// it.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
    private System.Threading.Timer timer;
    private Task check;
    private readonly object gate = new object();
    /// <summary>
    /// Folder name (32 hex digits) of a fully staged job. While it is non-null, BeginCheck starts
    /// no check, and Dispose launches the helper for it.
    /// </summary>
    private string readyJob;
    /// <summary>
    /// Set once by Dispose; staging completions check it under gate and delete their job instead of
    /// publishing it.
    /// </summary>
    private bool stopped;
    /// <summary>
    /// Binary semaphore, so at most one StageAsync runs at a time even when a background check and
    /// a forced command overlap.
    /// </summary>
    private readonly SemaphoreSlim stageGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Verified envelope of the accepted forced command, kept so RetryForcedUpdate can run
    /// ForceAsync again. A rejected command sets it to null, which disables retry.
    /// </summary>
    private string forcedEnvelope;
    private string forcedMessage;
    private Task forcedCheck;
    private readonly CancellationTokenSource normalCancellation = new CancellationTokenSource();
    /// <summary>
    /// UI-facing status. State moves from idle to downloading, ready and installing, or to error.
    /// It is read and written under gate.
    /// </summary>
    private Os1UpdateNotice notice = new Os1UpdateNotice();
    /// <summary>
    /// Invoked by NotifyChanged outside gate after notice changes; exceptions thrown by it are
    /// swallowed.
    /// </summary>
    internal Action Changed;
    /// <summary>
    /// Supplies extra entries that are merged into job.json; equal keys overwrite the built-in
    /// ones, such as target or restart.
    /// </summary>
    internal Func<Dictionary<string, object>> FleetJobData;
    /// <summary>
    /// Holds the per-job folders and updates.log. The constructor restricts it with
    /// ProtectDirectory before any check runs.
    /// </summary>
    internal static string UpdateRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "OS1", "Updates"); } }
    /// <summary>
    /// Returning null gives the remoted object an unlimited lease, so it is not collected while a
    /// proxy in another application domain still uses it.
    /// </summary>
    public override object InitializeLifetimeService() { return null; }
    public Os1UpdateNotice GetNotice() {
        // Returns a field-by-field copy, so callers get a consistent snapshot and cannot change
        // the shared notice.
        lock (gate) return new Os1UpdateNotice { State = notice.State, CommandId = notice.CommandId, Version = notice.Version, Message = notice.Message, CommandStatus = notice.CommandStatus, CanRetry = notice.CanRetry };
    }
    /// <summary>
    /// Succeeds only from the ready state with a staged job; a false result tells the caller not to
    /// start installing.
    /// </summary>
    public bool MarkInstalling() {
        lock (gate) {
            if (notice.State != "ready" || readyJob == null) return false;
            notice.State = "installing";
            notice.CommandStatus = "installing";
        }
        NotifyChanged();
        return true;
    }
    /// <summary>
    /// Allowed only after a forced staging failed (error state with a kept envelope) and no forced
    /// task is still running.
    /// </summary>
    public void RetryForcedUpdate() {
        lock (gate) {
            if (stopped || notice.State != "error" || forcedEnvelope == null || forcedCheck != null && !forcedCheck.IsCompleted) return;
            notice.State = "downloading";
            notice.CommandStatus = "received";
            notice.CanRetry = false;
            notice.Message = forcedMessage;
            forcedCheck = Task.Run(ForceAsync);
        }
        NotifyChanged();
    }
    internal void AcceptForcedCommand(string commandId, string version, string message, string envelope) {
        Guid parsedId;
        // Normalizing to the lowercase hyphenated D format makes the duplicate check against
        // notice.CommandId independent of how the sender wrote the GUID.
        if (!Guid.TryParse(commandId, out parsedId)) throw new InvalidDataException("Invalid command identifier.");
        commandId = parsedId.ToString("D");
        Release release;
        lock (gate) {
            // A repeated command ID or an install under way makes the call return without calling
            // NotifyChanged; so does a forced task that is still running.
            if (stopped || notice.CommandId == commandId || notice.State == "installing") return;
            if (forcedCheck != null && !forcedCheck.IsCompleted) return;
            try {
                // The envelope is verified against the release key before anything is cancelled or
                // deleted. The command's version must equal the signed version and be strictly
                // newer than the running one.
                release = ParseSignedManifest(envelope, ReleasePublicKey, new Uri(StableManifestUrl));
                if (release.Version != version) throw new InvalidDataException("Command version does not match its signed release.");
                if (!IsNewer(release.Version, CurrentVersion)) throw new InvalidDataException("Forced update is not newer than this client.");
                notice = new Os1UpdateNotice { State = "downloading", CommandId = commandId, Version = version, Message = CleanMessage(message), CommandStatus = "received" };
                forcedEnvelope = envelope; forcedMessage = notice.Message;
                // Discards a background-staged job, so Dispose cannot launch it instead of the
                // forced one.
                if (readyJob != null) { DeleteJobFiles(Path.Combine(UpdateRoot, readyJob)); readyJob = null; }
                // normalCancellation is never reset. Later background checks in this instance
                // therefore end at the manifest fetch, which returns null on cancellation.
                normalCancellation.Cancel();
                forcedCheck = Task.Run(ForceAsync);
            } catch (Exception) {
                // On rejection any staged job is dropped as well. CanRetry keeps its default of
                // false, because the envelope itself did not pass.
                if (readyJob != null) { DeleteJobFiles(Path.Combine(UpdateRoot, readyJob)); readyJob = null; }
                notice = new Os1UpdateNotice { State = "error", CommandId = commandId, Version = version, Message = "Das angeforderte Update ist nicht gültig oder nicht neuer. OS1 bleibt geöffnet.", CommandStatus = "failed" };
                forcedEnvelope = null;
            }
        }
        NotifyChanged();
    }
    private static string CleanMessage(string message) {
        if (string.IsNullOrWhiteSpace(message)) return "Eine neue OS1-Version wurde zur sofortigen Installation freigegeben.";
        StringBuilder clean = new StringBuilder();
        foreach (char c in message) if (!char.IsControl(c)) clean.Append(c);
        // Removes control characters and keeps at most 500 characters. For example, a
        // 600-character message with two newlines keeps the first 500 of its remaining 598
        // characters.
        return clean.ToString(0, Math.Min(clean.Length, 500));
    }
    /// <summary>
    /// A throwing subscriber must not break the updater's own state changes, so its exceptions are
    /// swallowed.
    /// </summary>
    private void NotifyChanged() { try { if (Changed != null) Changed(); } catch (Exception) { } }
    /// <summary>
    /// Creates a fresh GUID folder, downloads and verifies OS1.exe, and saves the signed envelope
    /// as manifest.json so the helper can verify it again. It then writes job.json and returns the
    /// job ID. On any exception or cancellation, the finally block deletes the partly built folder.
    /// </summary>
    private async Task<string> StageAsync(HttpClient client, string envelope, Release release, bool restart, string commandId, CancellationToken token) {
        await stageGate.WaitAsync(token).ConfigureAwait(false);
        string directory = null;
        try {
            string jobId = Guid.NewGuid().ToString("N");
            directory = Path.Combine(UpdateRoot, jobId); Directory.CreateDirectory(directory);
            string package = Path.Combine(directory, "OS1.exe");
            await DownloadPackageAsync(client, release, package, token).ConfigureAwait(false);
            VerifyArtifact(package, release);
            File.WriteAllText(Path.Combine(directory, "manifest.json"), envelope, new UTF8Encoding(false));
            using (Process self = Process.GetCurrentProcess()) {
                // oldSha256 lets the helper refuse a target that changed after staging. parentPid
                // together with parentStartTicks identifies this exact process even if its PID is
                // later reused.
                Dictionary<string, object> job = new Dictionary<string, object> { { "target", originalPath }, { "oldSha256", HashFile(originalPath) }, { "restart", restart }, { "commandId", commandId }, { "parentPid", self.Id }, { "parentStartTicks", self.StartTime.ToUniversalTime().Ticks } };
                if (FleetJobData != null) foreach (KeyValuePair<string, object> extra in FleetJobData()) job[extra.Key] = extra.Value;
                File.WriteAllText(Path.Combine(directory, "job.json"), Json().Serialize(job), new UTF8Encoding(false));
            }
            // A cancellation that arrives after the files are written still discards the job
            // through the finally block.
            token.ThrowIfCancellationRequested();
            // Clearing directory hands the folder over to the caller, so the finally block keeps
            // it.
            directory = null; return jobId;
        } finally {
            if (directory != null) DeleteJobFiles(directory);
            stageGate.Release();
        }
    }
    /// <summary>
    /// Leaves the paths and timer unset, so no check is scheduled, and a forced command ends in the
    /// error state through ForceAsync.
    /// </summary>
    internal Os1Updater() { }
    /// <summary>
    /// The target, the helper path and UpdateRoot are validated before the timer exists, so any
    /// failure throws before a check can run. The first check starts at once (due time zero) and
    /// then every six hours.
    /// </summary>
    internal Os1Updater(string originalExecutable, string trustedHelper) {
        originalPath = ValidateTarget(originalExecutable);
        helperPath = Path.GetFullPath(trustedHelper);
        EnsureNoReparse(helperPath);
        EnsureProtectedDirectory();
        timer = new System.Threading.Timer(delegate { BeginCheck(); }, null, TimeSpan.Zero, TimeSpan.FromHours(6));
    }
    private void BeginCheck() {
        // Starts a check only when the updater is not stopped, nothing is staged yet and no check
        // is running, so timer ticks never stack checks.
        lock (gate) { if (!stopped && readyJob == null && (check == null || check.IsCompleted)) check = Task.Run(CheckAsync); }
    }
    private async Task CheckAsync() {
        try {
            // Adds TLS 1.2 to the process-wide protocol set without removing the others.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Redirects are disabled, and the final request URI is compared as well. The infinite
            // timeout defers to the per-call deadlines set through linked tokens.
            using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false })
            using (HttpClient client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan }) {
                string envelope = await TryFetchManifestAsync(client, StableManifestUrl, normalCancellation.Token).ConfigureAwait(false);
                if (envelope == null) return;
                Release release = ParseSignedManifest(envelope, ReleasePublicKey, new Uri(StableManifestUrl));
                if (!IsNewer(release.Version, CurrentVersion)) return;
                string jobId = await StageAsync(client, envelope, release, false, null, normalCancellation.Token).ConfigureAwait(false);
                lock (gate) {
                    // A forced command accepted in the meantime (CommandId set) takes precedence,
                    // so the background job is deleted instead of published.
                    if (stopped || notice.CommandId != null) { DeleteJobFiles(Path.Combine(UpdateRoot, jobId)); return; }
                    readyJob = jobId;
                }
                Log("Version " + release.Version + " geprüft; Installation nach dem Schließen vorgemerkt.");
            }
        } catch (OperationCanceledException) { } catch (Exception exception) { Log("Updateprüfung nicht abgeschlossen (" + exception.GetType().Name + ")."); }
    }
    private async Task ForceAsync() {
        string envelope, commandId;
        // Snapshot taken under gate; the envelope is parsed and verified again below.
        lock (gate) { envelope = forcedEnvelope; commandId = notice.CommandId; }
        try {
            if (originalPath == null || helperPath == null) throw new IOException("Protected update storage is unavailable.");
            Release release = ParseSignedManifest(envelope, ReleasePublicKey, new Uri(StableManifestUrl));
            // The staging folder and the target must share a drive root, because File.Replace in
            // InstallVerifiedPackage works only within one volume.
            if (!string.Equals(Path.GetPathRoot(originalPath), Path.GetPathRoot(UpdateRoot), StringComparison.OrdinalIgnoreCase)) throw new IOException("Different update drive.");
            using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false })
            using (HttpClient client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan }) {
                string jobId = await StageAsync(client, envelope, release, true, commandId, cancellation.Token).ConfigureAwait(false);
                lock (gate) {
                    if (stopped) { DeleteJobFiles(Path.Combine(UpdateRoot, jobId)); return; }
                    readyJob = jobId;
                    // CommandStatus stays received here; MarkInstalling later moves both State and
                    // CommandStatus to installing.
                    notice.State = "ready"; notice.Message = forcedMessage;
                }
            }
        } catch (OperationCanceledException) { return; }
        catch (Exception exception) {
            // Leaves the running version untouched and sets CanRetry, so RetryForcedUpdate can
            // stage again from the kept envelope.
            lock (gate) { notice.State = "error"; notice.CommandStatus = "failed"; notice.CanRetry = true; notice.Message = "Das Update konnte nicht sicher vorbereitet werden. OS1 bleibt geöffnet. Prüfe die Verbindung und versuche es erneut."; }
            Log("Zwangsupdate nicht vorbereitet (" + exception.GetType().Name + ").");
        }
        NotifyChanged();
    }
    /// <summary>
    /// Returns the manifest text or null. Every failure, including the 10-second deadline and
    /// caller cancellation, comes back as null, so CheckAsync simply stops.
    /// </summary>
    internal static async Task<string> TryFetchManifestAsync(HttpClient client, string manifestUrl, CancellationToken token) {
        try {
            RequireHttps(new Uri(manifestUrl));
            using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                deadline.CancelAfter(TimeSpan.FromSeconds(10));
                using (HttpResponseMessage response = await client.GetAsync(manifestUrl, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false)) {
                    response.EnsureSuccessStatusCode();
                    // With auto-redirect off, a 3xx response already fails
                    // EnsureSuccessStatusCode; this comparison also rejects any other change of
                    // the request URI.
                    if (response.RequestMessage.RequestUri != new Uri(manifestUrl)) throw new InvalidDataException("Unexpected manifest redirect.");
                    using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) {
                        byte[] manifestBytes = await ReadBoundedAsync(input, MaximumManifestSize, deadline.Token).ConfigureAwait(false);
                        // The throwing UTF-8 decoder rejects invalid byte sequences instead of
                        // substituting replacement characters.
                        return new UTF8Encoding(false, true).GetString(manifestBytes);
                    }
                }
            }
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception exception) { Log("Updateprüfung nicht erreichbar (" + exception.GetType().Name + ")."); return null; }
    }
    /// <summary>
    /// Streams the package to destination under a three-minute overall deadline. CreateNew fails if
    /// the file already exists. A declared Content-Length must equal the signed size, and the byte
    /// count is checked both during and after the copy.
    /// </summary>
    internal static async Task DownloadPackageAsync(HttpClient client, Release release, string destination, CancellationToken cancellationToken) {
        using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) {
            deadline.CancelAfter(TimeSpan.FromMinutes(3));
            using (HttpResponseMessage response = await client.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false)) {
                response.EnsureSuccessStatusCode();
                if (response.RequestMessage.RequestUri != release.Url) throw new InvalidDataException("Unexpected package redirect.");
                if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != release.Size) throw new InvalidDataException("Package length mismatch.");
                using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    byte[] buffer = new byte[64 * 1024]; long total = 0; int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, deadline.Token).ConfigureAwait(false)) > 0) {
                        total += read;
                        // Stops at the first chunk that goes past the signed size. For example, a
                        // 1,000-byte release that receives 1,024 bytes fails before that chunk is
                        // written.
                        if (total > release.Size || total > MaximumPackageSize) throw new InvalidDataException("Package is too large.");
                        await output.WriteAsync(buffer, 0, read, deadline.Token).ConfigureAwait(false);
                    }
                    // Catches a stream that ends early, which matters when no Content-Length was
                    // sent.
                    if (total != release.Size) throw new InvalidDataException("Incomplete package.");
                }
                // Runs after the FileStream is disposed, so the hash covers the complete flushed
                // file.
                VerifyArtifact(destination, release);
            }
        }
    }
    private static async Task<byte[]> ReadBoundedAsync(Stream input, int limit, CancellationToken token) {
        using (MemoryStream output = new MemoryStream()) {
            byte[] buffer = new byte[4096];
            int read;
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0) {
                // Checked before writing, so the buffer never exceeds limit; exactly limit bytes
                // are still accepted.
                if (output.Length + read > limit) throw new InvalidDataException("Manifest is too large.");
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }
    }
    /// <summary>
    /// The envelope is JSON holding a base64 payload and signature, and the RSA SHA-256 signature
    /// over the raw payload bytes is checked before the payload is decoded. The payload must give a
    /// dotted version and a 64-hex sha256. It also needs an HTTPS URL on the manifest's host and
    /// port, under /releases/ and ending in /OS1.exe, and a whole-number size between 1 and 100
    /// MiB.
    /// </summary>
    internal static Release ParseSignedManifest(string envelope, string publicKeyXml, Uri manifestUri) {
        if (envelope == null || envelope.Length > MaximumManifestSize) throw new InvalidDataException("Invalid manifest.");
        RequireHttps(manifestUri);
        Dictionary<string, object> wrapper = Json().DeserializeObject(envelope) as Dictionary<string, object>;
        if (wrapper == null) throw new InvalidDataException("Invalid envelope.");
        byte[] payload = Convert.FromBase64String(StringField(wrapper, "payload"));
        byte[] signature = Convert.FromBase64String(StringField(wrapper, "signature"));
        if (payload.Length == 0 || payload.Length > 32768 || signature.Length > 1024) throw new InvalidDataException("Invalid signature envelope.");
        using (RSACryptoServiceProvider verifier = new RSACryptoServiceProvider(new CspParameters(24))) {
            // Keeps the imported public key out of a persistent key container. Keys under 2048
            // bits are rejected below even when the signature matches.
            verifier.PersistKeyInCsp = false;
            verifier.FromXmlString(publicKeyXml);
            if (verifier.KeySize < 2048 || !verifier.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new CryptographicException("Release signature is not trusted.");
        }
        Dictionary<string, object> release = Json().DeserializeObject(new UTF8Encoding(false, true).GetString(payload)) as Dictionary<string, object>;
        if (release == null) throw new InvalidDataException("Invalid release.");
        string version = StringField(release, "version"), sha = StringField(release, "sha256");
        ParseVersion(version);
        if (!Regex.IsMatch(sha, @"\A[0-9a-fA-F]{64}\z")) throw new InvalidDataException("Invalid SHA256.");
        Uri artifact; if (!Uri.TryCreate(StringField(release, "url"), UriKind.Absolute, out artifact)) throw new InvalidDataException("Invalid artifact URL.");
        RequireHttps(artifact);
        // IdnHost makes Unicode and punycode host spellings compare alike. Port equality also
        // covers the default HTTPS port.
        if (!string.Equals(artifact.IdnHost, manifestUri.IdnHost, StringComparison.OrdinalIgnoreCase) || artifact.Port != manifestUri.Port || !artifact.AbsolutePath.StartsWith("/releases/", StringComparison.Ordinal) || !artifact.AbsolutePath.EndsWith("/OS1.exe", StringComparison.Ordinal)) throw new InvalidDataException("Artifact origin or path is not allowed.");
        object sizeValue;
        // JavaScriptSerializer gives whole numbers as int or long, so fractional and quoted sizes
        // fail this type test.
        if (!release.TryGetValue("size", out sizeValue) || !(sizeValue is int || sizeValue is long)) throw new InvalidDataException("Invalid package size.");
        long size = Convert.ToInt64(sizeValue, CultureInfo.InvariantCulture);
        if (size <= 0 || size > MaximumPackageSize) throw new InvalidDataException("Package size is out of bounds.");
        // The hash is lower-cased to match HashFile output, which the helper and resume paths
        // compare with plain equality.
        return new Release { Version = version, Sha256 = sha.ToLowerInvariant(), Url = artifact, Size = size };
    }
    /// <summary>
    /// A new serializer per call. RecursionLimit 8 and the length cap bound the nesting depth and
    /// size of any parsed JSON.
    /// </summary>
    private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = MaximumManifestSize, RecursionLimit = 8 }; }
    private static string StringField(Dictionary<string, object> values, string name) {
        object value; if (!values.TryGetValue(name, out value) || !(value is string) || ((string)value).Length == 0) throw new InvalidDataException("Missing or invalid " + name + ".");
        return (string)value;
    }
    private static void RequireHttps(Uri uri) { if (uri == null || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0) throw new InvalidDataException("HTTPS is required."); }
    private static Version ParseVersion(string value) {
        if (value == null || !Regex.IsMatch(value, @"\A(?:0|[1-9][0-9]*)\.(?:0|[1-9][0-9]*)\.(?:0|[1-9][0-9]*)(?:\.(?:0|[1-9][0-9]*))?\z")) throw new InvalidDataException("Invalid release version.");
        Version version; if (!Version.TryParse(value, out version)) throw new InvalidDataException("Invalid release version.");
        return new Version(version.Major, version.Minor, version.Build, Math.Max(0, version.Revision));
    }
    /// <summary>
    /// Strict comparison, so equal versions are not newer. Both strings must pass ParseVersion, or
    /// it throws.
    /// </summary>
    internal static bool IsNewer(string offered, string installed) { return ParseVersion(offered) > ParseVersion(installed); }
    internal static string HashFile(string path) {
        // Produces 64 lowercase hex characters without separators, the form stored as oldSha256
        // and matched by the helper's pattern check.
        using (FileStream input = File.OpenRead(path)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }
    internal static void VerifyArtifact(string path, Release release) {
        EnsureNoReparse(path); long length = new FileInfo(path).Length;
        // The || operator short-circuits, so a file of the wrong length fails without being
        // hashed.
        if (length != release.Size || !string.Equals(HashFile(path), release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new CryptographicException("Package checksum or size does not match the signed release.");
    }
    internal static string ValidateTarget(string path) {
        string full = Path.GetFullPath(path);
        // Rejects UNC paths, any colon after the drive letter (such as alternate data stream
        // names), non-.exe files and missing files.
        if (full.StartsWith(@"\\", StringComparison.Ordinal) || full.IndexOf(':', 2) >= 0 || !string.Equals(Path.GetExtension(full), ".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) throw new InvalidDataException("Update target must be an existing local executable.");
        EnsureNoReparse(full); return full;
    }
    internal static void EnsureNoReparse(string path) {
        // Walks from the full path up to the root and checks each component that exists. Missing
        // parts are skipped, so a file not yet created is still checked through its parents.
        for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) if (File.Exists(current) || Directory.Exists(current)) { FileAttributes attributes = File.GetAttributes(current); if ((attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Reparse points are not update locations."); }
    }
    private static void EnsureProtectedDirectory() {
        ProtectDirectory(UpdateRoot);
    }

    /// <summary>
    /// Checks before and after creating the folder, so a reparse point appearing in between is
    /// caught. The new ACL drops inherited rules, grants full control to Administrators and SYSTEM
    /// and read-and-execute to authenticated users, and names Administrators as owner. All of these
    /// rules are inherited by child files and folders.
    /// </summary>
    private static void ProtectDirectory(string directory) {
        EnsureNoReparse(directory);
        Directory.CreateDirectory(directory);
        EnsureNoReparse(directory);
        DirectorySecurity security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        foreach (WellKnownSidType sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid }) security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
        security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
        Directory.SetAccessControl(directory, security);
    }
    /// <summary>
    /// Runs once. It stops the timer and cancels both token sources, and if a job is staged it
    /// launches the helper with that ID outside gate. A failed launch is logged, and the staged job
    /// stays on disk.
    /// </summary>
    public void Dispose() {
        string installCandidate;
        lock (gate) {
            if (stopped) return;
            stopped = true;
            if (timer != null) timer.Dispose();
            cancellation.Cancel(); normalCancellation.Cancel();
            installCandidate = readyJob;
        }
        if (installCandidate == null) return;
        try {
            EnsureNoReparse(helperPath);
            Process.Start(new ProcessStartInfo(helperPath, "--os1-apply-update " + installCandidate) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(helperPath) });
        } catch (Exception exception) { Log("Update konnte nicht gestartet werden (" + exception.GetType().Name + "). Neuer Versuch beim nächsten Start."); }
    }
    /// <summary>
    /// Entry point in the helper process. It returns false unless the first argument is the apply
    /// switch; otherwise it returns true, with errors logged instead of thrown.
    /// </summary>
    internal static bool TryRunHelper(string[] args) {
        if (args.Length == 0 || args[0] != "--os1-apply-update") return false;
        string jobDirectory = null; Dictionary<string, object> job = null; Release expected = null;
        try {
            // Only a 32-digit lowercase hex ID, the N format from StageAsync, is accepted, so the
            // argument cannot point outside UpdateRoot.
            if (args.Length != 2 || !Regex.IsMatch(args[1], @"\A[0-9a-f]{32}\z")) throw new InvalidDataException("Invalid update job identifier.");
            jobDirectory = Path.Combine(UpdateRoot, args[1]); EnsureNoReparse(jobDirectory);
            job = Json().DeserializeObject(File.ReadAllText(Path.Combine(jobDirectory, "job.json"))) as Dictionary<string, object>;
            if (job == null) throw new InvalidDataException("Invalid update job.");
            string target = ValidateTarget(StringField(job, "target")), oldHash = StringField(job, "oldSha256");
            if (!Regex.IsMatch(oldHash, @"\A[0-9a-f]{64}\z")) throw new InvalidDataException("Invalid prior version hash.");
            // The manifest copy on disk is verified again with the release key, so a changed file
            // in the job folder fails here.
            expected = ParseSignedManifest(File.ReadAllText(Path.Combine(jobDirectory, "manifest.json")), ReleasePublicKey, new Uri(StableManifestUrl));
            if (!IsNewer(expected.Version, CurrentVersion)) throw new InvalidDataException("Update is not newer.");
            // A missing parentPid or parentStartTicks key throws KeyNotFoundException, which the
            // outer catch handles as a failed install.
            int parentPid = Convert.ToInt32(job["parentPid"], CultureInfo.InvariantCulture); long parentTicks = Convert.ToInt64(job["parentStartTicks"], CultureInfo.InvariantCulture);
            try {
                // Waits up to 60 seconds, but only when the start time matches, so a reused PID
                // belonging to another process is ignored. GetProcessById throws ArgumentException
                // if the process is gone, which counts as exited.
                using (Process parent = Process.GetProcessById(parentPid))
                    if (parent.StartTime.ToUniversalTime().Ticks == parentTicks && !parent.WaitForExit(60000)) throw new IOException("Original process is still running.");
            }
            catch (ArgumentException) { }
            // ForceAsync stages with restart true and CheckAsync with false, unless FleetJobData
            // overrode the key.
            bool restart = job.ContainsKey("restart") && job["restart"] is bool && (bool)job["restart"];
            // Prepare the protected restart image before touching the executable.
            string resume = restart ? PrepareProtectedResume(args[1], Path.Combine(jobDirectory, "OS1.exe"), expected.Sha256) : null;
            // Retries every 500 ms on IOException, such as a still-locked target, for about 60
            // seconds. A target that already has the new hash counts as installed, so a repeated
            // run after a completed replacement succeeds.
            Stopwatch wait = Stopwatch.StartNew(); while (true) {
                if (string.Equals(HashFile(target), expected.Sha256, StringComparison.OrdinalIgnoreCase)) break;
                try { InstallVerifiedPackage(Path.Combine(jobDirectory, "OS1.exe"), target, oldHash, expected); break; }
                catch (IOException) { if (wait.Elapsed > TimeSpan.FromSeconds(60)) throw; System.Threading.Thread.Sleep(500); }
            }
            // Final check that the installed file has the signed size and hash.
            VerifyArtifact(target, expected);
            Os1FleetClient.ReportHelperResult(job, expected.Version, true);
            Log("Version " + expected.Version + " installiert.");
            if (restart) {
                // TryReadResume requires resumeReady. recovered false tells it to expect the new
                // hash on both the resume image and the target.
                job["resumeReady"] = true; job["recovered"] = false; File.WriteAllText(Path.Combine(jobDirectory, "job.json"), Json().Serialize(job), new UTF8Encoding(false));
                StartProtectedResume(resume, args[1]);
            }
            else DeleteJobFiles(jobDirectory);
        } catch (Exception exception) {
            // Reports the old version only when both job and manifest were read. For restart jobs,
            // it then tries to relaunch with the unchanged executable.
            Log("Installation nicht abgeschlossen (" + exception.GetType().Name + "). Bestehende Version bleibt erhalten.");
            if (job != null && expected != null) {
                Os1FleetClient.ReportHelperResult(job, CurrentVersion, false);
                try {
                    if (job.ContainsKey("restart") && job["restart"] is bool && (bool)job["restart"]) {
                        string attempted = ValidateTarget(StringField(job, "target")), kept = StringField(job, "oldSha256");
                        string currentRunning = Assembly.GetExecutingAssembly().Location;
                        // Recovers only when both the target and this running helper still hash to
                        // the pre-update value, so the restart copy comes from the helper's own
                        // file.
                        if (HashFile(attempted) == kept && HashFile(currentRunning) == kept) {
                            string resume = PrepareProtectedResume(args[1], currentRunning, kept, true);
                            job["resumeReady"] = true; job["recovered"] = true; File.WriteAllText(Path.Combine(jobDirectory, "job.json"), Json().Serialize(job), new UTF8Encoding(false));
                            MessageBox.Show("Das Update konnte nicht installiert werden. OS1 startet mit der bisherigen Version erneut. Du kannst das Update später erneut versuchen.", "OS1-Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            StartProtectedResume(resume, args[1]);
                        }
                    }
                } catch (Exception) { }
            }
        }
        return true;
    }
    /// <summary>
    /// The restart image lives in its own Runtime folder per job, outside UpdateRoot.
    /// </summary>
    private static string ResumePath(string id) { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "OS1", "Runtime", "Resume-" + id, "OS1.exe"); }
    /// <summary>
    /// An existing file with the expected hash is reused; a different one throws, except during
    /// recovery, where it is deleted and replaced. Flush(true) writes through to disk before the
    /// copy is hashed.
    /// </summary>
    private static string PrepareProtectedResume(string id, string package, string expectedHash, bool recovery = false) {
        string destination = ResumePath(id); ProtectDirectory(Path.GetDirectoryName(destination)); EnsureNoReparse(destination);
        if (File.Exists(destination)) { if (HashFile(destination) == expectedHash) return destination; if (!recovery) throw new CryptographicException("Unexpected restart image."); File.Delete(destination); }
        using (FileStream input = File.OpenRead(package)) using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { input.CopyTo(output); output.Flush(true); }
        if (HashFile(destination) != expectedHash) throw new CryptographicException("Restart image hash mismatch.");
        return destination;
    }
    private static void StartProtectedResume(string path, string id) {
        EnsureNoReparse(path); Process.Start(new ProcessStartInfo(path, "--os1-resume-update " + id) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(path) });
    }
    /// <summary>
    /// Returns false only when the resume switch is absent. With the switch it always returns true,
    /// and on any failure target and jobId stay null for the caller to check.
    /// </summary>
    internal static bool TryReadResume(string[] args, string executingPath, out string target, out string jobId, out bool recovered) {
        target = null; jobId = null; recovered = false;
        if (args.Length == 0 || args[0] != "--os1-resume-update") return false;
        try {
            if (args.Length != 2 || !Regex.IsMatch(args[1], @"\A[0-9a-f]{32}\z")) throw new InvalidDataException("Invalid restart job.");
            string id = args[1];
            // Accepted only when running from the exact per-job resume path, compared
            // case-insensitively.
            if (!string.Equals(Path.GetFullPath(executingPath), ResumePath(id), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Only a protected restart image may resume an update.");
            EnsureNoReparse(executingPath); string directory = Path.Combine(UpdateRoot, id); EnsureNoReparse(directory);
            Dictionary<string, object> job = Json().DeserializeObject(File.ReadAllText(Path.Combine(directory, "job.json"))) as Dictionary<string, object>;
            if (job == null || !job.ContainsKey("resumeReady") || !(job["resumeReady"] is bool) || !(bool)job["resumeReady"]) throw new InvalidDataException("Restart job is not ready.");
            Release release = ParseSignedManifest(File.ReadAllText(Path.Combine(directory, "manifest.json")), ReleasePublicKey, new Uri(StableManifestUrl));
            bool wasRecovered = job.ContainsKey("recovered") && job["recovered"] is bool && (bool)job["recovered"];
            recovered = wasRecovered;
            string expectedRunning = wasRecovered ? StringField(job, "oldSha256") : release.Sha256;
            // For a normal restart, the running version must equal the signed version, with
            // neither newer than the other.
            if (!wasRecovered && (IsNewer(release.Version, CurrentVersion) || IsNewer(CurrentVersion, release.Version))) throw new InvalidDataException("Restart version does not match the signed release.");
            string expectedTarget = ValidateTarget(StringField(job, "target"));
            // The running image and the installed target must both hash to the expected value: the
            // new package hash, or oldSha256 after recovery.
            if (HashFile(executingPath) != expectedRunning || HashFile(expectedTarget) != expectedRunning) throw new CryptographicException("Restart or installed image was modified.");
            target = expectedTarget; jobId = id;
        } catch (Exception exception) { Log("Geschützter Neustart verworfen (" + exception.GetType().Name + ")."); }
        return true;
    }
    internal static void CompleteResume(string jobId) {
        // The ID pattern keeps the deletion inside UpdateRoot; malformed or null IDs are ignored.
        if (jobId != null && Regex.IsMatch(jobId, @"\A[0-9a-f]{32}\z")) DeleteJobFiles(Path.Combine(UpdateRoot, jobId));
    }
    /// <summary>
    /// Confirms the package and the old target hash, and requires both files on one drive root.
    /// File.Replace then moves the package onto the target and keeps the old file as
    /// target.previous. The second hash check runs right before the replacement, narrowing the time
    /// in which the target could change.
    /// </summary>
    internal static void InstallVerifiedPackage(string package, string target, string oldHash, Release release) {
        target = ValidateTarget(target);
        VerifyArtifact(package, release);
        if (!string.Equals(HashFile(target), oldHash, StringComparison.OrdinalIgnoreCase)) throw new IOException("The target changed after this update was prepared.");
        if (!string.Equals(Path.GetPathRoot(package), Path.GetPathRoot(target), StringComparison.OrdinalIgnoreCase)) throw new IOException("Automatic replacement requires the executable on the Windows drive. Download the new version manually for other drives.");
        string previous = target + ".previous"; EnsureNoReparse(previous); EnsureNoReparse(target);
        if (!string.Equals(HashFile(target), oldHash, StringComparison.OrdinalIgnoreCase)) throw new IOException("Update target changed before replacement.");
        // File.Replace moves the package file, so after success the job folder no longer holds
        // OS1.exe.
        File.Replace(package, target, previous);
    }
    private static void DeleteJobFiles(string directory) {
        // Deletes only the three known files and then the folder itself, so Directory.Delete fails
        // if anything else is inside. All errors are swallowed, so cleanup never throws.
        try { EnsureNoReparse(directory); foreach (string name in new[] { "OS1.exe", "manifest.json", "job.json" }) { string file = Path.Combine(directory, name); EnsureNoReparse(file); if (File.Exists(file)) File.Delete(file); } Directory.Delete(directory); }
        catch (Exception) { }
    }
    private static void Log(string text) {
        // Past 256 KiB (262,144 bytes) the log is deleted and started again. Each line begins with
        // a UTC round-trip timestamp, and any logging error is ignored.
        try { string file = Path.Combine(UpdateRoot, "updates.log"); EnsureNoReparse(file); if (File.Exists(file) && new FileInfo(file).Length > 262144) File.Delete(file); File.AppendAllText(file, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " " + text + Environment.NewLine); }
        catch (Exception) { }
    }
    /// <summary>
    /// Serializable, so GetNotice's copy crosses a remoting boundary by value.
    /// </summary>
    [Serializable]
    public sealed class Os1UpdateNotice {
        public string CommandId;
        public string Version;
        public string Message;
        public string CommandStatus;
        public bool CanRetry;
        public string State = "idle";
    }
    /// <summary>
    /// Holds the checked contents of a signed payload, built by ParseSignedManifest.
    /// </summary>
    internal sealed class Release {
        internal string Version;
        internal string Sha256;
        internal Uri Url;
        internal long Size;
    }
}
