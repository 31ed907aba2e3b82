/*
 * Keeps a per-voice, per-user conversation history on disk, encrypted with Windows DPAPI under the
 * current user's scope. Read, Remember and Forget each validate the voice, derive a Key from the
 * folder, voice and normalized name, and do their file work inside WithLock, which serializes
 * callers through a process-wide monitor and a per-key named mutex. Remember checks and copies the
 * history through Snapshot, serializes it to JSON, encrypts it and passes the ciphertext to
 * WriteCore, which writes a temporary file and swaps it into place. ReadCore reverses that path
 * and returns an empty list for any file whose size, header or turns do not match. Apart from
 * ValidateVoice throwing on an unknown voice, failures come back as an empty list or false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

// Runtime-Profil ohne unnötige Nachbarklassen: Diese Datei hält eine avatar- und identitätsgebundene
// Gesprächserinnerung vollständig lokal. Klartextzustand existiert nur als begrenzte Laufzeitkopie
// der aktuellen Konversation; persistent liegt ausschließlich DPAPI-Chiffrat im Benutzerprofil.
sealed class Os1ConversationMemory
{
    /// <summary>
    /// Snapshot enforces these three limits on both write and read; for example, 24 turns of 2000
    /// characters would be 48000 characters and fail the 16000 total.
    /// </summary>
    internal const int MaximumTurns = 24;
    internal const int MaximumTurnCharacters = 2000;
    internal const int MaximumTotalCharacters = 16000;
    /// <summary>
    /// Caps the ciphertext file, the decrypted plaintext and the JSON length the serializer
    /// accepts.
    /// </summary>
    private const int MaximumFileBytes = 65536;
    /// <summary>
    /// Makes every WithLock call in this process run one at a time, across all keys and instances,
    /// before the named mutex is tried.
    /// </summary>
    private static readonly object Gate = new object();
    /// <summary>
    /// Throws on invalid input instead of substituting, so lone surrogates fail GetBytes and
    /// malformed bytes fail GetString; no byte-order mark is emitted.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    private readonly string folder;
    private readonly string folderKey;

    internal sealed class Turn { public string Role { get; set; } public string Text { get; set; } }

    internal Os1ConversationMemory()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OS1", "Memory"))
    {
    }

    internal Os1ConversationMemory(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) throw new ArgumentException("Ein Speicherort ist erforderlich.", "folder");
        this.folder = Path.GetFullPath(folder);
        // The upper-cased full path is hashed so differently cased spellings of one folder share
        // mutex names; the hex is 64 characters.
        folderKey = Hex(Hash(Utf8.GetBytes(this.folder.ToUpperInvariant())));
    }

    private static void ValidateVoice(string voice)
    {
        if (voice != "nuri" && voice != "flitz") throw new ArgumentException("Unbekannte Gesprächsstimme.", "voice");
    }

    // Kanonische Identität pro Avatar: Unicode normalisieren, Trim + Whitespace zusammenfassen, grobe
    // Namenslänge prüfen. Der Schlüssel binden Ordner, Stimme und Name zusätzlich in Hash/Mutex/DPAPI.
    private Key KeyFor(string voice, string userName)
    {
        // Rejects C0 and C1 control characters and line or paragraph separators in the raw name
        // before any normalization.
        if (userName == null || userName.Length == 0 || userName.Length > 40 ||
            Regex.IsMatch(userName, @"[\x00-\x1f\x7f-\x9f\u2028\u2029]")) return null;
        try
        {
            // Normalize throws ArgumentException on invalid code points such as lone surrogates,
            // which the catch turns into null.
            string normalized = Regex.Replace(userName.Normalize(NormalizationForm.FormC).Trim(), @"\s+", " ");
            if (normalized.Length == 0 || normalized.Length > 40) return null;
            // Example: "  anna   lee " becomes "anna lee" and then "ANNA LEE", so spacing and case
            // variants share one memory; normalizing again keeps the upper-cased form composed.
            normalized = normalized.ToUpperInvariant().Normalize(NormalizationForm.FormC);
            // The NUL-separated hash serves as DPAPI entropy and, in hex, as the file name and
            // mutex suffix, so a file copied to another identity's name fails to decrypt.
            byte[] entropy = Hash(Utf8.GetBytes("OS1-memory-v1\0" + voice + "\0" + normalized));
            string name = Hex(entropy);
            return new Key
            {
                Voice = voice, User = normalized, Entropy = entropy,
                File = Path.Combine(folder, name + ".bin"),
                Mutex = "Local\\OS1.Memory." + folderKey + "." + name
            };
        }
        catch (ArgumentException) { return null; }
    }

    internal IList<Turn> Read(string voice, string userName)
    {
        ValidateVoice(voice);
        Key key = KeyFor(voice, userName);
        if (key == null) return new List<Turn>();
        // A missing file makes FileMode.Open throw inside ReadCore, and WithLock turns that, a
        // lock timeout or any other exception into the empty list.
        return WithLock<IList<Turn>>(key, new List<Turn>(), delegate { return ReadCore(key); });
    }

    // history ist der vollständige Verlauf für DIESEN Avatar dieses Laufs; es wird niemals mit
    // einem älteren Dateistand zusammengeführt.
    internal bool Remember(string voice, string userName, IList<Turn> history)
    {
        ValidateVoice(voice);
        Key key = KeyFor(voice, userName);
        if (key == null) return false;
        byte[] plain = null;
        try
        {
            List<Turn> snapshot;
            // One invalid turn rejects the whole history; nothing is trimmed or skipped.
            if (!Snapshot(history, out snapshot)) return false;
            var conversation = new List<object>();
            foreach (var turn in snapshot) conversation.Add(new { role = turn.Role, text = turn.Text });
            // ReadCore later requires exactly these version, voice and user values plus a turns
            // array of role/text objects.
            plain = Utf8.GetBytes(Json().Serialize(new { version = 1, voice = key.Voice, user = key.User, turns = conversation }));
            // 1 KiB of headroom is left under the 64 KiB file limit for DPAPI overhead. The check
            // after Protect tests the actual ciphertext as well.
            if (plain.Length > MaximumFileBytes - 1024) return false;
            byte[] encrypted = ProtectedData.Protect(plain, key.Entropy, DataProtectionScope.CurrentUser);
            if (encrypted.Length == 0 || encrypted.Length > MaximumFileBytes) return false;
            // Encryption runs outside the lock; only the file swap is serialized.
            return WithLock(key, false, delegate { return WriteCore(key, encrypted); });
        }
        catch (Exception) { return false; }
        finally { if (plain != null) Array.Clear(plain, 0, plain.Length); }
    }

    internal bool Forget(string voice, string userName)
    {
        ValidateVoice(voice);
        Key key = KeyFor(voice, userName);
        if (key == null) return false;
        return WithLock(key, false, delegate
        {
            // File.Delete does not throw for a missing file in an existing folder, so repeated
            // forgetting returns true; other IO errors reach WithLock and become false.
            try { File.Delete(key.File); return true; }
            // Explizites „Vergessen“ einer bereits leeren Erinnerung soll UI-seitig idempotent sein.
            // Ein fehlender Pfadteil bedeutet nach diesem Dateivertrag: keine Erinnerung vorhanden.
            catch (DirectoryNotFoundException) { return !File.Exists(folder); }
        });
    }

    private IList<Turn> ReadCore(Key key)
    {
        byte[] encrypted;
        // Other readers and deleters are allowed while this handle is open.
        using (FileStream stream = new FileStream(key.File, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
        {
            // The size is checked before allocating, so an oversized file is never loaded into
            // memory.
            if (stream.Length == 0 || stream.Length > MaximumFileBytes) return new List<Turn>();
            encrypted = new byte[(int)stream.Length];
            int offset = 0;
            while (offset < encrypted.Length)
            {
                int read = stream.Read(encrypted, offset, encrypted.Length - offset);
                // A zero read before the buffer is full means the file shrank, which is treated as
                // no memory.
                if (read == 0) return new List<Turn>();
                offset += read;
            }
            // Exact-Fill plus EOF schützt vor tail-swap zwischen Queryability und Lesezugriff.
            if (stream.ReadByte() != -1) return new List<Turn>();
        }
        byte[] plain = null;
        try
        {
            plain = ProtectedData.Unprotect(encrypted, key.Entropy, DataProtectionScope.CurrentUser);
            // The decrypted payload gets the same bound as the file.
            if (plain.Length == 0 || plain.Length > MaximumFileBytes) return new List<Turn>();
            var root = Json().DeserializeObject(Utf8.GetString(plain)) as IDictionary<string, object>;
            object value;
            // JavaScriptSerializer returns small integers as boxed int, so version must be the
            // number 1; voice and user must equal the key's values even after decryption
            // succeeded.
            if (root == null || !root.TryGetValue("version", out value) || !Equals(value, 1) ||
                !root.TryGetValue("voice", out value) || !Equals(value, key.Voice) ||
                !root.TryGetValue("user", out value) || !Equals(value, key.User) ||
                !root.TryGetValue("turns", out value)) return new List<Turn>();
            var raw = value as IList;
            // Remember never writes an empty history, so zero turns also counts as no valid
            // memory.
            if (raw == null || raw.Count == 0 || raw.Count > MaximumTurns) return new List<Turn>();
            var turns = new List<Turn>();
            foreach (object item in raw)
            {
                var record = item as IDictionary<string, object>;
                object role, text;
                if (record == null || !record.TryGetValue("role", out role) || !record.TryGetValue("text", out text))
                    return new List<Turn>();
                // Non-string role or text becomes null here, which the Snapshot call below then
                // rejects.
                turns.Add(new Turn { Role = role as string, Text = text as string });
            }
            List<Turn> result;
            // Stored data passes the same Snapshot rules as written data, and any violation
            // discards the whole history.
            return Snapshot(turns, out result) ? result : new List<Turn>();
        }
        finally { if (plain != null) Array.Clear(plain, 0, plain.Length); }
    }

    private bool WriteCore(Key key, byte[] encrypted)
    {
        Directory.CreateDirectory(folder);
        // The temporary file sits in the target folder so Replace or Move stays on one volume; the
        // GUID name with CreateNew avoids colliding with another writer.
        string temporary = Path.Combine(folder, ".memory-" + Guid.NewGuid().ToString("N") + ".tmp");
        bool completed = false;
        try
        {
            using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(encrypted, 0, encrypted.Length);
                // Flush(true) pushes the bytes to disk before the file is swapped into place.
                stream.Flush(true);
            }
            // File.Replace ist auf .NET 4.5 NTFS mit optionalem Backup atomar genug: niemals
            // gleichzeitig ein volles Ziel löschen und ein Replacement an demselben Pfad begehen.
            if (File.Exists(key.File)) File.Replace(temporary, key.File, null);
            else File.Move(temporary, key.File);
            completed = true;
        }
        finally
        {
            // After a successful swap the temporary file no longer exists; it remains only when
            // writing or swapping failed, and those exceptions still propagate to WithLock as
            // false.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return completed;
    }

    private static bool Snapshot(IList<Turn> history, out List<Turn> snapshot)
    {
        snapshot = null;
        // Each turn is copied into a new Turn, so later changes to the caller's objects do not
        // affect what gets serialized.
        if (history == null || history.Count == 0 || history.Count > MaximumTurns) return false;
        int count = history.Count;
        int total = 0;
        var result = new List<Turn>();
        for (int index = 0; index < count; index++)
        {
            Turn turn = history[index];
            if (turn == null || (turn.Role != "user" && turn.Role != "assistant") ||
                string.IsNullOrWhiteSpace(turn.Text) || turn.Text.Length > MaximumTurnCharacters) return false;
            string text = turn.Text;
            for (int textIndex = 0; textIndex < text.Length; textIndex++)
            {
                char value = text[textIndex];
                // Carriage return, line feed and tab are the only control characters allowed.
                if (char.IsControl(value) && value != '\r' && value != '\n' && value != '\t') return false;
            }
            Utf8.GetByteCount(turn.Text); // Lone Surrogat ist ein Laufzeitfehler.
            total += turn.Text.Length;
            if (total > MaximumTotalCharacters) return false;
            result.Add(new Turn { Role = turn.Role, Text = turn.Text });
        }
        // A count that changed during the loop means the list was modified concurrently, and the
        // copy is rejected.
        if (history.Count != count) return false;
        snapshot = result;
        return true;
    }

    /// <summary>
    /// Waits up to 1500 ms for the named mutex while holding Gate, so other threads in this process
    /// block meanwhile; a timeout or any exception yields the fallback, and an abandoned mutex
    /// counts as acquired.
    /// </summary>
    private static T WithLock<T>(Key key, T fallback, Func<T> action)
    {
        try
        {
            lock (Gate)
            {
                using (var guard = new Mutex(false, key.Mutex))
                {
                    bool owned = false;
                    try
                    {
                        try { owned = guard.WaitOne(1500); }
                        catch (AbandonedMutexException) { owned = true; }
                        return owned ? action() : fallback;
                    }
                    finally { if (owned) guard.ReleaseMutex(); }
                }
            }
        }
        catch (Exception) { return fallback; }
    }

    private static JavaScriptSerializer Json()
    {
        // A fresh serializer is made per call with input length bounded by MaximumFileBytes and
        // nesting depth limited to 8.
        return new JavaScriptSerializer { MaxJsonLength = MaximumFileBytes, RecursionLimit = 8 };
    }

    private static byte[] Hash(byte[] input)
    {
        using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(input);
    }

    private static string Hex(byte[] bytes)
    {
        // Example: 32 hash bytes give 64 lowercase hex characters without dashes.
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Bundles the per-identity values derived in KeyFor: canonical voice and user, file path,
    /// mutex name and DPAPI entropy.
    /// </summary>
    private sealed class Key
    {
        internal string Voice, User, File, Mutex;
        internal byte[] Entropy;
    }
}
