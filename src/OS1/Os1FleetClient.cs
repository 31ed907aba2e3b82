/*
 * Keeps an installation registered with a fleet service, sends it periodic heartbeats carrying
 * update status, and hands any forced-update command in the reply to the updater. The installation
 * id and bearer token live in a per-user DPAPI-protected file, and a named mutex derived from the
 * file path serializes reads and writes across processes. Timer ticks and updater changes both
 * call RequestPulse, which keeps one pulse loop running at a time; each pulse registers if needed
 * and then posts a heartbeat under a ten-second limit. Dispose stops pulsing and sends a final
 * "offline" heartbeat, and ReportHelperResult reports an install outcome from another process
 * using the saved identity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OS1
{
    internal sealed class Os1FleetClient : IDisposable
    {
        /// <summary>
        /// Default identity location, used by ReportHelperResult; the constructor takes its path as
        /// a parameter instead.
        /// </summary>
        internal static string StatePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OS1", "fleet.dat"); } }
        private readonly Os1Updater updater;
        private readonly System.Net.Http.HttpClient http;
        private readonly string statePath;
        private readonly System.Threading.Timer timer;
        /// <summary>
        /// Identifies this process run to the server; AdoptIdentity replaces it whenever the
        /// installation id changes.
        /// </summary>
        private string runId = Guid.NewGuid().ToString("D");
        private readonly string startedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly object gate = new object();
        private Identity identity;
        /// <summary>
        /// running, again and stopped are read and written only under gate; again records pulse
        /// requests that arrive while a loop is active, so the loop runs one more time instead of
        /// starting a second task.
        /// </summary>
        private bool running;
        private bool again;
        private bool stopped;
        /// <summary>
        /// Cleared when a heartbeat gets 401 or 404, or when the installation id changes, which
        /// makes the next pulse register first.
        /// </summary>
        private bool registered;
        /// <summary>
        /// Counts 409 Conflict replies to registration while no token is known; after two, the
        /// installation id is replaced.
        /// </summary>
        private int registrationConflicts;

        internal Os1FleetClient(Os1Updater updateController, string path, System.Net.Http.HttpClient client, bool start)
        {
            updater = updateController;
            statePath = path;
            http = client;
            // With create set, a missing file gets a fresh id written at once; this throws
            // IOException if another process holds the mutex for over two seconds.
            identity = LoadIdentity(path, true);
            if (updater != null)
            {
                updater.Changed = RequestPulse;
                // Snapshots the id and run id under gate so a concurrent AdoptIdentity cannot give
                // a mixed pair.
                updater.FleetJobData = delegate
                {
                    lock (gate)
                    {
                        return new Dictionary<string, object>
                        {
                            {"installationId", identity.InstallationId},
                            {"runId", runId},
                            {"startedAt", startedAt}
                        };
                    }
                };
            }
            // Without start no timer exists and pulses come only from updater changes; with it,
            // the first tick fires immediately and then every 30 seconds.
            if (start) timer = new System.Threading.Timer(delegate { RequestPulse(); }, null, TimeSpan.Zero, TimeSpan.FromSeconds(30));
        }

        private void RequestPulse()
        {
            lock (gate)
            {
                if (stopped) return;
                // A pulse is already running, so this request is merged into one extra loop pass.
                if (running) { again = true; return; }
                running = true;
            }
            Task.Run(async delegate
            {
                for (;;)
                {
                    // Cleared before the pulse so that requests arriving during it set the flag
                    // again and are not lost.
                    lock (gate) again = false;
                    try { await PulseOnceAsync(cancellation.Token).ConfigureAwait(false); }
                    catch (Exception) { }
                    // The loop ends when no new request arrived or the client is stopped. The
                    // interval drops to 5 seconds while the notice state is "downloading" or
                    // "ready", otherwise 30; ObjectDisposedException covers Dispose disposing the
                    // timer in between.
                    lock (gate) if (!again || stopped) { running = false; if (!stopped && timer != null) { var n = updater == null ? null : updater.GetNotice(); var s = n != null && (n.State == "downloading" || n.State == "ready") ? 5 : 30; try { timer.Change(TimeSpan.FromSeconds(s), TimeSpan.FromSeconds(s)); } catch (ObjectDisposedException) { } } return; }
                }
            });
        }

        internal async Task PulseOnceAsync(CancellationToken token)
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // Caps each pulse at ten seconds while still honouring cancellation from Dispose.
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                await PulseCoreAsync(timeout.Token).ConfigureAwait(false);
            }
        }

        private async Task PulseCoreAsync(CancellationToken token)
        {
            // Adds TLS 1.2 to the process-wide protocol set without removing protocols already
            // enabled.
            System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Another process sharing the file may have registered and saved a token since this
            // one loaded it.
            if (string.IsNullOrEmpty(identity.Token)) AdoptIdentity(LoadIdentity(statePath, true));
            if (!registered)
            {
                var register = BaseBody(identity.InstallationId, runId, Os1ReleaseInfo.Version, startedAt);
                using (var response = await SendAsync(http, "/api/client/register", register, identity.Token, token).ConfigureAwait(false))
                {
                    // The server already knows this id: adopt a token another process saved, or
                    // after two tokenless conflicts switch to a fresh id. Either way no heartbeat
                    // is sent, and the next pulse registers again.
                    if (response.StatusCode == HttpStatusCode.Conflict)
                    {
                        var latest = LoadIdentity(statePath, true);
                        if (!string.IsNullOrEmpty(latest.Token)) AdoptIdentity(latest);
                        else if (string.IsNullOrEmpty(identity.Token) && ++registrationConflicts >= 2) { AdoptIdentity(RecoverUnregisteredIdentity(statePath, identity.InstallationId)); registrationConflicts = 0; }
                        return;
                    }
                    response.EnsureSuccessStatusCode();
                    var json = await ReadJsonAsync(response, token).ConfigureAwait(false);
                    object reply; string value = null;
                    if (json.TryGetValue("token", out reply) && reply is string) value = (string)reply;
                    if (value != null)
                    {
                        // The token becomes a bearer header value, so it must be 24 to 512
                        // characters with no whitespace or control characters.
                        if (value.Length < 24 || value.Length > 512 || ContainsControl(value)) throw new InvalidDataException("Invalid registration token.");
                        identity.Token = value;
                        SaveIdentity(statePath, identity);
                    }
                    // A reply without a token is accepted only if one was already known.
                    if (string.IsNullOrEmpty(identity.Token)) throw new InvalidDataException("Missing registration token.");
                    registered = true;
                    registrationConflicts = 0;
                }
            }
            var body = BaseBody(identity.InstallationId, runId, Os1ReleaseInfo.Version, startedAt);
            var notice = updater == null ? null : updater.GetNotice();
            AddStatus(body, notice);
            using (var response = await SendAsync(http, "/api/client/heartbeat", body, identity.Token, token).ConfigureAwait(false))
            {
                // The server no longer accepts this identity or token, so the next pulse registers
                // again instead of failing here.
                if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.NotFound) { registered = false; return; }
                response.EnsureSuccessStatusCode();
                var json = await ReadJsonAsync(response, token).ConfigureAwait(false);
                object value;
                if (updater != null && json.TryGetValue("command", out value) && value != null)
                {
                    var command = value as Dictionary<string, object>;
                    if (command == null) throw new InvalidDataException("Invalid update command.");
                    object manifest;
                    // A command needs an object manifest plus string id and version (Field throws
                    // otherwise); the manifest goes to the updater re-serialized as JSON text.
                    if (!command.TryGetValue("manifest", out manifest) || !(manifest is Dictionary<string, object>)) throw new InvalidDataException("Forced update has no pinned manifest.");
                    updater.AcceptForcedCommand(Field(command, "id"), Field(command, "version"), OptionalField(command, "message"), Json().Serialize(manifest));
                }
            }
        }

        private void AdoptIdentity(Identity next)
        {
            lock (gate)
            {
                // A different installation is a new registration, so a new run id is made and
                // registration is redone.
                if (identity != null && identity.InstallationId != next.InstallationId) { runId = Guid.NewGuid().ToString("D"); registered = false; }
                identity = next;
            }
        }

        /// <summary>
        /// Plain holder for the stored pair; Token is null until registration succeeds.
        /// </summary>
        internal sealed class Identity { internal string InstallationId; internal string Token; }

        internal static Dictionary<string, object> BaseBody(string installationId, string runId, string version, string startedAt)
        {
            return new Dictionary<string, object> { {"installationId", installationId}, {"runId", runId}, {"version", version}, {"startedAt", startedAt} };
        }

        internal static void AddStatus(Dictionary<string, object> body, Os1Updater.Os1UpdateNotice notice)
        {
            // No notice or "idle" reports "ready", "error" reports "error", and any other state
            // such as "downloading" reports "updating".
            body["status"] = notice == null || notice.State == "idle" ? "ready" : notice.State == "error" ? "error" : "updating";
            if (notice != null && notice.CommandId != null)
            {
                body["commandId"] = notice.CommandId;
                // A command with no status yet is reported as "received" so the server sees that
                // it arrived.
                body["commandStatus"] = notice.CommandStatus ?? "received";
                if (notice.State == "error") body["error"] = "Update preparation failed; client remains open.";
            }
        }

        /// <summary>
        /// Whitespace is rejected along with control characters.
        /// </summary>
        private static bool ContainsControl(string value) { foreach (char c in value) if (char.IsControl(c) || char.IsWhiteSpace(c)) return true; return false; }
        private static string Field(Dictionary<string, object> values, string name) { string value = OptionalField(values, name); if (value == null) throw new InvalidDataException("Missing " + name + "."); return value; }
        private static string OptionalField(Dictionary<string, object> values, string name) { object value; return values.TryGetValue(name, out value) && value is string ? (string)value : null; }
        private static System.Web.Script.Serialization.JavaScriptSerializer Json()
        {
            // A new serializer per call, limited to 128 KiB of JSON and 12 levels of nesting.
            return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 128 * 1024, RecursionLimit = 12 };
        }

        private static async Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpClient client, string path, Dictionary<string, object> body, string secret, CancellationToken token)
        {
            // Paths start with a slash, so they replace the manifest URL's whole path and keep
            // only its scheme, host and port.
            var uri = new Uri(new Uri(Os1ReleaseInfo.ManifestUrl), path);
            if (uri.Scheme != "https") throw new InvalidDataException("Fleet API requires HTTPS.");
            using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, uri))
            {
                request.Content = new System.Net.Http.StringContent(Json().Serialize(body), Encoding.UTF8, "application/json");
                if (!string.IsNullOrEmpty(secret)) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", secret);
                // Only headers are awaited here; the caller owns and disposes the response, and
                // ReadJsonAsync reads the body with its own size limit.
                var response = await client.SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                // If the handler followed a redirect, the final request URI differs from the one
                // sent, and the response is dropped.
                if (response.RequestMessage.RequestUri != uri) { response.Dispose(); throw new InvalidDataException("Unexpected fleet API redirect."); }
                return response;
            }
        }

        private static async Task<Dictionary<string, object>> ReadJsonAsync(System.Net.Http.HttpResponseMessage response, CancellationToken token)
        {
            if (response.RequestMessage.RequestUri.Scheme != "https") throw new InvalidDataException("Unexpected fleet response origin.");
            using (var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var body = new MemoryStream())
            {
                var buffer = new byte[4096];
                for (int read; (read = await responseStream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0; )
                {
                    // The check runs before writing, so a body of exactly 131072 bytes passes and
                    // one byte more throws.
                    if (body.Length + read > 128 * 1024) throw new InvalidDataException("Fleet response is too large.");
                    body.Write(buffer, 0, read);
                }
                // The decoder throws on invalid UTF-8 instead of substituting characters.
                var text = new UTF8Encoding(false, true).GetString(body.ToArray());
                var result = Json().DeserializeObject(text) as Dictionary<string, object>;
                if (result == null) throw new InvalidDataException("Invalid fleet response.");
                return result;
            }
        }

        internal static Identity LoadIdentity(string path, bool create)
        {
            // Refuses a path that goes through a reparse point before any mutex or file access.
            Os1Updater.EnsureNoReparse(path);
            using (var mutex = IdentityMutex(path))
            {
                bool held = false;
                // An abandoned mutex is still owned by this thread after the exception, so it
                // counts as held and is released later.
                try { held = mutex.WaitOne(2000); }
                catch (AbandonedMutexException) { held = true; }
                if (!held) throw new IOException("Fleet identity is busy.");
                try
                {
                    if (File.Exists(path))
                    {
                        // Size is checked before decrypting so an oversized file is never read
                        // into memory.
                        if (new FileInfo(path).Length > 64 * 1024) throw new InvalidDataException("Fleet identity is too large.");
                        var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), Encoding.UTF8.GetBytes("OS1 fleet registration v1"), DataProtectionScope.CurrentUser);
                        var values = Json().DeserializeObject(Encoding.UTF8.GetString(bytes)) as Dictionary<string, object>;
                        Guid id;
                        // The id must parse as a GUID and is normalized to the hyphenated "D"
                        // form, so string comparisons elsewhere match.
                        if (values == null || !Guid.TryParse(Field(values, "installationId"), out id)) throw new InvalidDataException("Invalid fleet identity.");
                        return new Identity { InstallationId = id.ToString("D"), Token = OptionalField(values, "token") };
                    }
                    // Without create, a missing file yields null rather than a new identity.
                    if (!create) return null;
                    var created = new Identity { InstallationId = Guid.NewGuid().ToString("D") };
                    WriteIdentity(path, created);
                    return created;
                }
                finally { if (held) mutex.ReleaseMutex(); }
            }
        }

        private static Mutex IdentityMutex(string path)
        {
            using (var hash = SHA256.Create())
            {
                // The upper-cased full path is hashed, so differently cased or relative spellings
                // of one file share a mutex in the session's Local namespace.
                string key = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant()))).Replace("-", "");
                return new Mutex(false, @"Local\OS1.FleetIdentity." + key);
            }
        }

        internal static void SaveIdentity(string path, Identity identity)
        {
            using (var mutex = IdentityMutex(path))
            {
                bool held = false;
                try { held = mutex.WaitOne(2000); }
                catch (AbandonedMutexException) { held = true; }
                if (!held) throw new IOException("Fleet identity is busy.");
                try { WriteIdentity(path, identity); }
                finally { if (held) mutex.ReleaseMutex(); }
            }
        }

        internal static Identity RecoverUnregisteredIdentity(string path, string expectedInstallationId)
        {
            using (var mutex = IdentityMutex(path))
            {
                bool held = false;
                try { held = mutex.WaitOne(2000); }
                catch (AbandonedMutexException) { held = true; }
                if (!held) throw new IOException("Fleet identity is busy.");
                try
                {
                    // The nested LoadIdentity waits on the same named mutex; the wait succeeds
                    // because this thread already owns it.
                    var current = LoadIdentity(path, true);
                    // The id is replaced only if the file still holds the same tokenless id; if
                    // another process registered or changed it, that result is returned instead.
                    if (!string.IsNullOrEmpty(current.Token) || current.InstallationId != expectedInstallationId) return current;
                    var replacement = new Identity { InstallationId = Guid.NewGuid().ToString("D") };
                    WriteIdentity(path, replacement);
                    return replacement;
                }
                finally { if (held) mutex.ReleaseMutex(); }
            }
        }

        private static void WriteIdentity(string path, Identity identity)
        {
            Os1Updater.EnsureNoReparse(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Os1Updater.EnsureNoReparse(path);
            // A unique temp name plus FileMode.CreateNew means concurrent writers never share a
            // temp file.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var plain = Encoding.UTF8.GetBytes(Json().Serialize(new Dictionary<string, object> { {"installationId", identity.InstallationId}, {"token", identity.Token} }));
            var protectedBytes = ProtectedData.Protect(plain, Encoding.UTF8.GetBytes("OS1 fleet registration v1"), DataProtectionScope.CurrentUser);
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(protectedBytes, 0, protectedBytes.Length);
                    // Flushes to disk before the swap so the replaced file is never left partly
                    // written.
                    stream.Flush(true);
                }
                Os1Updater.EnsureNoReparse(path);
                // File.Replace swaps in the new content over an existing file; Move handles the
                // first write.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Sends an install outcome for a job recorded from FleetJobData, using a fresh client
        /// since no fleet client instance exists here; every error is swallowed.
        /// </summary>
        internal static void ReportHelperResult(Dictionary<string, object> job, string version, bool success)
        {
            try
            {
                string commandId = OptionalField(job, "commandId");
                if (commandId == null) return;
                var saved = LoadIdentity(StatePath, false);
                // Reports only when the saved file still belongs to the job's installation and
                // holds a token.
                if (saved == null || saved.InstallationId != Field(job, "installationId") || string.IsNullOrEmpty(saved.Token)) return;
                var body = BaseBody(saved.InstallationId, Field(job, "runId"), version, Field(job, "startedAt"));
                // Marked offline since the reporting process is not a running client; the job's
                // run id and start time are reused.
                body["status"] = "offline"; body["commandId"] = commandId; body["commandStatus"] = success ? "installed" : "failed";
                if (!success) body["error"] = "Atomic installation failed; previous executable retained.";
                // Redirects are disabled and the call is capped at five seconds; it blocks until
                // done.
                using (var client = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(5) })
                using (var response = SendAsync(client, "/api/client/heartbeat", body, saved.Token, CancellationToken.None).GetAwaiter().GetResult()) { }
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            // Only the first call does the shutdown work; later calls return at once.
            lock (gate) { if (stopped) return; stopped = true; }
            if (timer != null) timer.Dispose();
            // Cancels any in-flight pulse through the token linked in PulseOnceAsync.
            cancellation.Cancel();
            if (updater != null) { updater.Changed = null; updater.FleetJobData = null; }
            // The final offline heartbeat is sent only for a registered identity with a token,
            // limited to two seconds, and its failure is ignored.
            if (registered && !string.IsNullOrEmpty(identity.Token))
            {
                try
                {
                    var body = BaseBody(identity.InstallationId, runId, Os1ReleaseInfo.Version, startedAt);
                    AddStatus(body, updater == null ? null : updater.GetNotice()); body["status"] = "offline";
                    using (var shutdown = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                    using (var response = SendAsync(http, "/api/client/heartbeat", body, identity.Token, shutdown.Token).GetAwaiter().GetResult()) { }
                }
                catch (Exception) { }
            }
            // Disposes the HttpClient passed to the constructor, so the caller must not use it
            // afterwards.
            http.Dispose();
        }
    }
}
