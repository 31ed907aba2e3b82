/*
 * Keeps companion profiles and their confirmed memory entries in one encrypted file per folder,
 * and builds a size-limited JSON context from a list of entries. Each reading or changing method
 * of Os1CompanionMemory runs inside WithLock and reads the whole file through ReadCore. Methods
 * that change something write the whole file back through WriteCore. Edits go through Mutate,
 * which rejects a stale generation, applies the change, raises the generation by one and saves.
 * Callers only ever receive cloned objects. Os1CompanionContext works only on the entries it is
 * given, checks them again, and picks the newest entries that are not superseded and that fit its
 * size limit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/*
 * Os1CompanionMemory holds the local companion's profiles and confirmed
 * memories, their validation and the rules for changing them.
 *
 * Layout of companion.bin before protection: UTF-8 JSON, no BOM, at most
 * 1,048,576 bytes. JavaScriptSerializer plus explicit key sets reject
 * unexpected members. Generation, not a timestamp, controls optimistic
 * concurrency. CLR writes use a random temporary file in the same directory,
 * flush it, then replace or move it. DPAPI CurrentUser plus folder-derived
 * entropy bind the ciphertext to this user profile and this companion folder.
 */
internal sealed class Os1CompanionMemory
{
    /// <summary>
    /// One stored memory. Its nine public properties are exactly the keys ReadEntry counts. Adding
    /// or renaming a property changes what WriteCore emits, and files written after that would fail
    /// the nine-key check.
    /// </summary>
    internal sealed class Entry
    {
        public string Id { get; set; }
        public string Kind { get; set; }
        public string Text { get; set; }
        public string CreatedUtc { get; set; }
        public string UpdatedUtc { get; set; }
        public string ValidUntilUtc { get; set; }
        public string Status { get; set; }
        public string Supersedes { get; set; }
        /// <summary>
        /// ReadEntry accepts only true here, so an entry loaded from disk is always confirmed.
        /// </summary>
        public bool UserConfirmed { get; set; }
    }

    /// <summary>
    /// One profile as serialized. Its seven public properties must match the seven-key check in
    /// ReadProfile.
    /// </summary>
    internal sealed class ProfileState
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Optimistic concurrency token. It starts at 1 in CreateProfile and rises by one on each
        /// successful Mutate.
        /// </summary>
        public long Generation { get; set; }
        public bool KeepHistory { get; set; }
        public bool RememberFacts { get; set; }
        public string Familiarity { get; set; }
        public List<Entry> Entries { get; set; }
    }

    internal const int MaximumProfiles = 12;
    internal const int MaximumEntries = 80;
    internal const int MaximumTextCharacters = 500;
    const int MaximumFileBytes = 1024 * 1024;
    internal const long MaximumGeneration = 9007199254740991L; // JavaScript safe UI bound
    /// <summary>
    /// Static, so threads of this process are serialized across every instance, even instances that
    /// use different folders.
    /// </summary>
    static readonly object Gate = new object();
    /// <summary>
    /// No BOM on output. Throws on invalid data, which is how CleanText rejects unpaired
    /// surrogates.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    readonly string folder;
    readonly string path;
    readonly string mutexName;
    readonly byte[] entropy;

    internal Os1CompanionMemory()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OS1", "Companion"))
    {
    }

    internal Os1CompanionMemory(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            throw new ArgumentException("Ein Speicherort ist erforderlich.", "folder");
        // The full path lets relative and absolute spellings of one folder produce the same
        // identity, entropy and mutex.
        this.folder = Path.GetFullPath(folder);
        path = Path.Combine(this.folder, "companion.bin");
        string identity;
        using (SHA256 sha = SHA256.Create())
        {
            // Hex SHA-256 of the upper-cased path. Folder spellings that differ only in case share
            // one mutex and one key binding.
            identity = BitConverter.ToString(sha.ComputeHash(
                Utf8.GetBytes(this.folder.ToUpperInvariant()))).Replace("-", "");
            // A file protected with different entropy fails Unprotect in ReadCore, so changing
            // this prefix or the folder makes existing files unreadable.
            entropy = sha.ComputeHash(Utf8.GetBytes("OS1-companion-v1\0" + identity));
        }
        // The Local\ prefix makes the mutex visible to processes in the current session, so they
        // coordinate on this folder.
        mutexName = @"Local\OS1.Companion." + identity;
    }

    internal IList<ProfileState> ListProfiles()
    {
        return WithLock<IList<ProfileState>>(delegate { return CloneProfiles(ReadCore()); });
    }

    internal ProfileState GetSnapshot(string profileId)
    {
        ValidateId(profileId, "profileId");
        return WithLock<ProfileState>(delegate { return CloneProfile(Find(ReadCore(), profileId)); });
    }

    /// <summary>
    /// Read-only access for callers that need a profile checked against a generation. The action
    /// runs while the lock is held and receives a clone, so its edits are never saved and the
    /// generation stays the same.
    /// </summary>
    internal T WithProfile<T>(string profileId, long expectedGeneration, Func<ProfileState, T> action)
    {
        ValidateId(profileId, "profileId");
        // Unlike Mutate, this accepts MaximumGeneration itself, because nothing is incremented
        // here.
        if (expectedGeneration < 1 || expectedGeneration > MaximumGeneration)
            throw new ArgumentException("Die Speicherversion ist ungültig.", "expectedGeneration");
        if (action == null)
            throw new ArgumentNullException("action");
        return WithLock<T>(delegate
        {
            ProfileState profile = Find(ReadCore(), profileId);
            if (profile.Generation != expectedGeneration)
                throw new InvalidOperationException(
                    "Die Erinnerungen wurden inzwischen geändert. Lade sie neu und versuche es erneut.");
            // A long-running action here keeps other windows waiting, and they give up after two
            // seconds.
            return action(CloneProfile(profile));
        });
    }

    internal ProfileState CreateProfile(string displayName)
    {
        // Validated before taking the lock. The stored label is the trimmed form, at most 40
        // characters.
        string label = CleanText(displayName, 40, false, "displayName");
        return WithLock<ProfileState>(delegate
        {
            List<ProfileState> profiles = ReadCore();
            if (profiles.Count >= MaximumProfiles)
                throw new InvalidOperationException("Es sind bereits zwölf Profile vorhanden.");
            // New profiles start with generation 1 and both memory switches off. That makes
            // SaveEntry refuse until SetPreferences enables RememberFacts.
            ProfileState created = new ProfileState
            {
                Id = Guid.NewGuid().ToString("D"),
                DisplayName = label,
                Generation = 1,
                KeepHistory = false,
                RememberFacts = false,
                Familiarity = "reserved",
                Entries = new List<Entry>()
            };
            profiles.Add(created);
            // A missing file reads as an empty list, so the first profile created here also
            // creates the folder and the file.
            WriteCore(profiles);
            return CloneProfile(created);
        });
    }

    internal ProfileState RenameProfile(string profileId, long expectedGeneration, string displayName)
    {
        string label = CleanText(displayName, 40, false, "displayName");
        return Mutate(profileId, expectedGeneration, delegate(ProfileState profile)
        {
            profile.DisplayName = label;
        });
    }

    internal ProfileState SetPreferences(string profileId, long expectedGeneration,
        bool keepHistory, bool rememberFacts, string familiarity)
    {
        // Ordinal comparison against the two allowed values. Null and differently cased text are
        // rejected.
        if (familiarity != "reserved" && familiarity != "familiar")
            throw new ArgumentException("Wähle eine gültige Vertrautheit.", "familiarity");
        return Mutate(profileId, expectedGeneration, delegate(ProfileState profile)
        {
            profile.KeepHistory = keepHistory;
            profile.RememberFacts = rememberFacts;
            profile.Familiarity = familiarity;
        });
    }

    /// <summary>
    /// A null or empty id creates a new entry. Any other id must name an existing entry of this
    /// profile. All argument checks run before the lock is taken.
    /// </summary>
    internal ProfileState SaveEntry(string profileId, long expectedGeneration, string id,
        string kind, string text, string validUntilUtc, string status)
    {
        if (!string.IsNullOrEmpty(id))
            ValidateId(id, "id");
        if (kind != "preference" && kind != "event" && kind != "project")
            throw new ArgumentException("Wähle eine gültige Erinnerungsart.", "kind");
        if (status != "open" && status != "done" && status != "cancelled")
            throw new ArgumentException("Wähle einen gültigen Status.", "status");
        string statement = CleanText(text, MaximumTextCharacters, true, "text");
        // The expiry is stored in normalized round-trip form. An empty value means the entry never
        // expires.
        string expiry = string.IsNullOrEmpty(validUntilUtc)
            ? null
            : NormalizeUtc(validUntilUtc, "validUntilUtc");
        return Mutate(profileId, expectedGeneration, delegate(ProfileState profile)
        {
            // Checked inside the lock against the freshly read profile, so this uses the stored
            // flag, not the caller's view of it.
            if (!profile.RememberFacts)
                throw new InvalidOperationException("Aktiviere zuerst bestätigte Erinnerungen.");
            Entry entry = null;
            if (!string.IsNullOrEmpty(id))
            {
                foreach (Entry candidate in profile.Entries)
                    if (candidate.Id == id)
                    {
                        entry = candidate;
                        break;
                    }
                if (entry == null)
                    throw new InvalidOperationException("Diese Erinnerung ist nicht mehr vorhanden.");
            }
            if (entry == null)
            {
                // The 80-entry limit applies only when adding. Editing an existing entry is
                // allowed at the limit.
                if (profile.Entries.Count >= MaximumEntries)
                    throw new InvalidOperationException("Es sind bereits achtzig Erinnerungen vorhanden.");
                // Supersedes stays null for new entries, and updates leave an existing value
                // unchanged.
                entry = new Entry
                {
                    Id = Guid.NewGuid().ToString("D"),
                    CreatedUtc = Utc(DateTime.UtcNow),
                    UserConfirmed = true
                };
                profile.Entries.Add(entry);
            }
            entry.Kind = kind;
            entry.Text = statement;
            DateTime now = DateTime.UtcNow;
            // Keeps UpdatedUtc from moving backwards if the clock does. For example, a previous
            // value of 10:00:05 and a clock reading of 10:00:03 keep 10:00:05. This preserves the
            // CreatedUtc ≤ UpdatedUtc rule that ReadEntry enforces.
            DateTime previous = ParseUtc(entry.UpdatedUtc ?? entry.CreatedUtc);
            entry.UpdatedUtc = Utc(now < previous ? previous : now);
            entry.ValidUntilUtc = expiry;
            entry.Status = status;
            entry.UserConfirmed = true;
        });
    }

    internal ProfileState ForgetEntry(string profileId, long expectedGeneration, string entryId)
    {
        ValidateId(entryId, "entryId");
        return Mutate(profileId, expectedGeneration, delegate(ProfileState profile)
        {
            // Entry ids are unique within a profile, because ReadProfile rejects duplicates, so
            // removing the first match removes the only match.
            int found = profile.Entries.FindIndex(delegate(Entry entry) { return entry.Id == entryId; });
            if (found < 0)
                throw new InvalidOperationException("Diese Erinnerung ist nicht mehr vorhanden.");
            profile.Entries.RemoveAt(found);
        });
    }

    internal ProfileState ForgetAll(string profileId, long expectedGeneration)
    {
        return Mutate(profileId, expectedGeneration, delegate(ProfileState profile)
        {
            profile.Entries.Clear();
        });
    }

    internal IList<Entry> GetActiveEntries(string profileId, DateTime utcNow)
    {
        // Local or Unspecified times are refused rather than converted.
        if (utcNow.Kind != DateTimeKind.Utc)
            throw new ArgumentException("Die Abrufzeit muss UTC sein.", "utcNow");
        ProfileState profile = GetSnapshot(profileId);
        List<Entry> active = new List<Entry>();
        // With memories switched off, the stored entries are kept but none are returned.
        if (!profile.RememberFacts) return active;
        foreach (Entry entry in profile.Entries)
        {
            if (!entry.UserConfirmed || entry.Status != "open") continue;
            // An expiry equal to utcNow already counts as expired.
            if (entry.ValidUntilUtc != null && ParseUtc(entry.ValidUntilUtc) <= utcNow) continue;
            active.Add(CloneEntry(entry));
        }
        return active;
    }

    /// <summary>
    /// The shared edit path. It validates the id and generation, then inside the lock reads
    /// everything, checks the generation, applies the change, increments the generation and
    /// rewrites the file. If change or WriteCore throws, nothing is saved. For example, callers A
    /// and B both hold generation 5: A saves and the stored value becomes 6, then B gets the
    /// conflict message.
    /// </summary>
    ProfileState Mutate(string profileId, long expectedGeneration,
        Action<ProfileState> change)
    {
        ValidateId(profileId, "profileId");
        // MaximumGeneration itself is excluded, so the increment never produces a value above the
        // bound that ReadProfile accepts.
        if (expectedGeneration < 1 || expectedGeneration >= MaximumGeneration)
            throw new ArgumentException("Die Speicherversion ist ungültig.", "expectedGeneration");
        return WithLock<ProfileState>(delegate
        {
            List<ProfileState> profiles = ReadCore();
            ProfileState profile = Find(profiles, profileId);
            if (profile.Generation != expectedGeneration)
                throw new InvalidOperationException(
                    "Die Erinnerungen wurden inzwischen geändert. Lade sie neu und versuche es erneut.");
            change(profile);
            profile.Generation += 1;
            WriteCore(profiles);
            return CloneProfile(profile);
        });
    }

    /// <summary>
    /// Returns the live object from the list, which Mutate edits in place before writing that same
    /// list.
    /// </summary>
    static ProfileState Find(List<ProfileState> profiles, string profileId)
    {
        foreach (ProfileState profile in profiles)
            if (profile.Id == profileId) return profile;
        throw new InvalidOperationException("Wähle ein vorhandenes Profil.");
    }

    /// <summary>
    /// Loads and fully validates the store. A missing file or folder yields an empty list. Any
    /// malformed content raises IOException and leaves the file untouched.
    /// </summary>
    List<ProfileState> ReadCore()
    {
        byte[] encrypted;
        try
        {
            // FileShare.Delete lets another handle replace or delete the file while this read is
            // in progress.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete))
            {
                // The size must fit the same bound WriteCore enforces, and the (int) cast is
                // within range because of it.
                if (stream.Length <= 0 || stream.Length > MaximumFileBytes) throw InvalidStore();
                encrypted = new byte[(int)stream.Length];
                int offset = 0;
                while (offset < encrypted.Length)
                {
                    int read = stream.Read(encrypted, offset, encrypted.Length - offset);
                    // A read returning zero before the expected length means the file shrank while
                    // being read.
                    if (read == 0) throw InvalidStore();
                    offset += read;
                }
                // A further byte means the file grew after Length was taken.
                if (stream.ReadByte() != -1) throw InvalidStore();
            }
        }
        catch (FileNotFoundException)
        {
            return new List<ProfileState>();
        }
        catch (DirectoryNotFoundException)
        {
            return new List<ProfileState>();
        }

        byte[] clear = null;
        try
        {
            try
            {
                // Fails for data protected by another user or with another folder's entropy. That
                // failure is wrapped into the IOException below.
                clear = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);
                if (clear.Length <= 0 || clear.Length > MaximumFileBytes) throw InvalidStore();
                IDictionary<string, object> document =
                    Json().DeserializeObject(Utf8.GetString(clear)) as IDictionary<string, object>;
                object value;
                // The root must have exactly the keys version and profiles, with version equal to
                // the boxed int 1. A string "1" or an extra key fails.
                if (document == null || document.Count != 2 ||
                    !document.TryGetValue("version", out value) || !object.Equals(value, 1) ||
                    !document.TryGetValue("profiles", out value)) throw InvalidStore();
                IList rawProfiles = value as IList;
                if (rawProfiles == null || rawProfiles.Count > MaximumProfiles) throw InvalidStore();
                List<ProfileState> profiles = new List<ProfileState>();
                HashSet<string> profileIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (object rawProfile in rawProfiles)
                {
                    ProfileState profile = ReadProfile(rawProfile as IDictionary<string, object>);
                    // Profile ids are compared ordinally. A second profile with the same id
                    // rejects the whole file.
                    if (!profileIds.Add(profile.Id)) throw InvalidStore();
                    profiles.Add(profile);
                }
                return profiles;
            }
            catch (IOException)
            {
                // IOExceptions, including InvalidStore, pass through unchanged. Every other
                // failure, such as a serializer or DPAPI error, becomes an IOException.
                throw;
            }
            catch (Exception exception)
            {
                throw new IOException("Die gespeicherten Erinnerungen konnten nicht sicher gelesen werden.", exception);
            }
        }
        finally
        {
            // Clears the decrypted bytes whether parsing succeeded or failed.
            if (clear != null) Array.Clear(clear, 0, clear.Length);
        }
    }

    static ProfileState ReadProfile(IDictionary<string, object> row)
    {
        // Exactly seven keys. Names are checked through Field and TryGetValue, so an unknown key
        // takes the place of a required one and fails.
        if (row == null || row.Count != 7) throw InvalidStore();
        string id = Field(row, "Id"), label = Field(row, "DisplayName"), familiarity = Field(row, "Familiarity");
        // Stored text must equal its cleaned form: already trimmed, non-empty, at most 40
        // characters and free of disallowed characters.
        if (!IsId(id) || label != CleanStoredText(label, 40, false) ||
            (familiarity != "reserved" && familiarity != "familiar")) throw InvalidStore();
        object rawGeneration;
        // JavaScriptSerializer yields int or long for integer literals. Any other type, such as a
        // fractional number or a string, is rejected.
        if (!row.TryGetValue("Generation", out rawGeneration) ||
            !(rawGeneration is int) && !(rawGeneration is long)) throw InvalidStore();
        long generation = Convert.ToInt64(rawGeneration, CultureInfo.InvariantCulture);
        if (generation < 1 || generation > MaximumGeneration) throw InvalidStore();
        object keepObject, rememberObject, entriesObject;
        if (!row.TryGetValue("KeepHistory", out keepObject) || !(keepObject is bool) ||
            !row.TryGetValue("RememberFacts", out rememberObject) || !(rememberObject is bool) ||
            !row.TryGetValue("Entries", out entriesObject)) throw InvalidStore();
        IList rawEntries = entriesObject as IList;
        if (rawEntries == null || rawEntries.Count > MaximumEntries) throw InvalidStore();
        ProfileState profile = new ProfileState
        {
            Id = id,
            DisplayName = label,
            Generation = generation,
            KeepHistory = (bool)keepObject,
            RememberFacts = (bool)rememberObject,
            Familiarity = familiarity,
            Entries = new List<Entry>()
        };
        HashSet<string> entryIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (object rawEntry in rawEntries)
        {
            Entry entry = ReadEntry(rawEntry as IDictionary<string, object>);
            if (!entryIds.Add(entry.Id)) throw InvalidStore();
            profile.Entries.Add(entry);
        }
        return profile;
    }

    static Entry ReadEntry(IDictionary<string, object> row)
    {
        // Exactly the nine Entry keys. UserConfirmed must be true. Supersedes may be null or a
        // canonical id.
        if (row == null || row.Count != 9) throw InvalidStore();
        string id = Field(row, "Id"), kind = Field(row, "Kind"), text = Field(row, "Text");
        string status = Field(row, "Status"), created = Field(row, "CreatedUtc");
        string updated = Field(row, "UpdatedUtc"), valid = Field(row, "ValidUntilUtc");
        string supersedes = Field(row, "Supersedes");
        object confirmed, valueValid, valueSupersedes;
        if (!IsId(id) || (kind != "preference" && kind != "event" && kind != "project") ||
            (status != "open" && status != "done" && status != "cancelled") ||
            text != CleanStoredText(text, MaximumTextCharacters, true) ||
            !row.TryGetValue("UserConfirmed", out confirmed) || !object.Equals(confirmed, true) ||
            !row.TryGetValue("ValidUntilUtc", out valueValid) ||
            valueValid != null && !(valueValid is string) ||
            (!row.TryGetValue("Supersedes", out valueSupersedes) ||
             valueSupersedes != null && !IsId(supersedes))) throw InvalidStore();
        // Timestamps must already be in the exact form NormalizeUtc produces, and CreatedUtc must
        // not be later than UpdatedUtc.
        if (created != NormalizeStoredUtc(created) || updated != NormalizeStoredUtc(updated) ||
            ParseUtc(created) > ParseUtc(updated) ||
            valid != null && valid != NormalizeStoredUtc(valid)) throw InvalidStore();
        return new Entry
        {
            Id = id, Kind = kind, Text = text, CreatedUtc = created, UpdatedUtc = updated,
            ValidUntilUtc = valid, Status = status, Supersedes = supersedes, UserConfirmed = true
        };
    }

    /// <summary>
    /// Serializes, encrypts and writes the whole profile list. The data goes to a new temporary
    /// file in the same folder, which then replaces or becomes companion.bin. Any failure surfaces
    /// as IOException.
    /// </summary>
    void WriteCore(List<ProfileState> profiles)
    {
        byte[] cleartext = null;
        string temporaryPath = null;
        try
        {
            // Produces the version and profiles keys that ReadCore checks, with profile and entry
            // keys taken from the property names.
            cleartext = Utf8.GetBytes(Json().Serialize(new { version = 1, profiles }));
            // Keeps 1,024 bytes of headroom so the protected output can still meet the size bound
            // checked after Protect and in ReadCore.
            if (cleartext.Length > MaximumFileBytes - 1024)
                throw new IOException("Die Erinnerungen sind zu umfangreich.");
            byte[] encrypted = ProtectedData.Protect(cleartext, entropy, DataProtectionScope.CurrentUser);
            if (encrypted.Length <= 0 || encrypted.Length > MaximumFileBytes)
                throw new IOException("Die Erinnerungen sind zu umfangreich.");
            Directory.CreateDirectory(folder);
            // A random name with CreateNew avoids reusing an existing file. Being in the same
            // folder keeps Replace and Move on one volume.
            temporaryPath = Path.Combine(folder, ".companion-" + Guid.NewGuid().ToString("N") + ".tmp");
            using (FileStream stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write,
                FileShare.None))
            {
                stream.Write(encrypted, 0, encrypted.Length);
                // Flush(true) pushes the data to disk before the temporary file takes the place of
                // the store.
                stream.Flush(true);
            }
            // Replace is used when a store exists and Move when it does not. The null argument
            // means no backup copy is kept.
            if (File.Exists(path)) File.Replace(temporaryPath, path, null);
            else File.Move(temporaryPath, path);
        }
        catch (IOException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new IOException("Die Erinnerungen konnten nicht gespeichert werden.", exception);
        }
        finally
        {
            // After a successful Replace or Move the temporary path no longer exists. After a
            // failure it is deleted, and errors from that deletion are ignored.
            if (cleartext != null) Array.Clear(cleartext, 0, cleartext.Length);
            if (temporaryPath != null)
                try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Holds the in-process Gate, then the session-wide named mutex for this folder, while action
    /// runs.
    /// </summary>
    T WithLock<T>(Func<T> action)
    {
        lock (Gate)
        {
            // A new handle is opened on each call and disposed afterwards. The name is what ties
            // the callers together.
            using (Mutex mutex = new Mutex(false, mutexName))
            {
                bool owns = false;
                try
                {
                    // AbandonedMutexException means the previous owner exited while holding the
                    // mutex. Ownership passes to this thread, so it is treated as acquired.
                    try { owns = mutex.WaitOne(2000); }
                    catch (AbandonedMutexException) { owns = true; }
                    // After two seconds without the mutex, the call fails instead of waiting
                    // further.
                    if (!owns) throw new IOException(
                        "Die Erinnerungen werden gerade in einem anderen OS1-Fenster geändert.");
                    return action();
                }
                finally { if (owns) mutex.ReleaseMutex(); }
            }
        }
    }

    /// <summary>
    /// Returns the trimmed value. The length limit applies after trimming.
    /// </summary>
    static string CleanText(string value, int limit, bool multiline, string parameter)
    {
        if (value == null) throw new ArgumentException("Ein Text ist erforderlich.", parameter);
        string clean = value.Trim();
        if (clean.Length == 0 || clean.Length > limit)
            throw new ArgumentException("Der Text ist leer oder zu lang.", parameter);
        // Control characters are refused, except CR, LF and TAB when multiline is true. The line
        // and paragraph separators U+2028 and U+2029 are refused in all cases.
        foreach (char c in clean)
            if ((char.IsControl(c) && !(multiline && (c == '\r' || c == '\n' || c == '\t'))) ||
                c == '\u2028' || c == '\u2029')
                throw new ArgumentException("Der Text enthält ungültige Zeichen.", parameter);
        // The strict encoder throws on unpaired surrogates, which are reported as invalid
        // characters.
        try { Utf8.GetByteCount(clean); }
        catch (EncoderFallbackException) { throw new ArgumentException("Der Text enthält ungültige Zeichen.", parameter); }
        return clean;
    }

    /// <summary>
    /// Converts validation failures on stored data into InvalidStore, so a bad file is reported as
    /// invalid rather than as bad input.
    /// </summary>
    static string CleanStoredText(string value, int limit, bool multiline)
    {
        try { return CleanText(value, limit, multiline, "text"); }
        catch (ArgumentException) { throw InvalidStore(); }
    }

    /// <summary>
    /// Accepts only lowercase hyphenated GUID text that round-trips exactly, and never the all-zero
    /// GUID. Uppercase or braced forms fail the round-trip comparison.
    /// </summary>
    static bool IsId(string value)
    {
        Guid guid;
        return value != null && Guid.TryParseExact(value, "D", out guid) &&
               guid.ToString("D") == value && guid != Guid.Empty;
    }

    static void ValidateId(string value, string parameter)
    {
        if (!IsId(value)) throw new ArgumentException("Die Kennung ist ungültig.", parameter);
    }

    /// <summary>
    /// Requires at most 40 characters, a trailing Z and a parse with Kind Utc. The result is
    /// reformatted with "o", so a value with whole seconds comes back with seven fractional digits.
    /// </summary>
    static string NormalizeUtc(string value, string parameter)
    {
        DateTime parsed;
        if (value == null || value.Length > 40 || !value.EndsWith("Z", StringComparison.Ordinal) ||
            !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed) ||
            parsed.Kind != DateTimeKind.Utc)
            throw new ArgumentException("Das Datum muss als UTC-Zeit angegeben werden.", parameter);
        return Utc(parsed);
    }

    static string NormalizeStoredUtc(string value)
    {
        try { return NormalizeUtc(value, "date"); }
        catch (ArgumentException) { throw InvalidStore(); }
    }

    /// <summary>
    /// Does no validation and throws FormatException on bad text. Callers pass only values that
    /// ReadEntry or NormalizeUtc already checked.
    /// </summary>
    static DateTime ParseUtc(string value)
    {
        return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }

    static string Utc(DateTime value) { return value.ToString("o", CultureInfo.InvariantCulture); }

    /// <summary>
    /// A missing key and a non-string value both return null, so the validation that follows
    /// rejects them.
    /// </summary>
    static string Field(IDictionary<string, object> data, string key)
    {
        object value;
        if (!data.TryGetValue(key, out value)) return null;
        return value as string;
    }

    static IOException InvalidStore()
    {
        return new IOException("Die gespeicherten Erinnerungen sind ungültig und wurden nicht verändert.");
    }

    static JavaScriptSerializer Json()
    {
        // The length limit matches the file bound. The nesting limit reuses the value 12, well
        // above the five levels the store document uses.
        return new JavaScriptSerializer { MaxJsonLength = MaximumFileBytes, RecursionLimit = MaximumProfiles };
    }

    static List<ProfileState> CloneProfiles(List<ProfileState> profiles)
    {
        List<ProfileState> clone = new List<ProfileState>();
        foreach (ProfileState profile in profiles)
            clone.Add(CloneProfile(profile));
        return clone;
    }

    /// <summary>
    /// Deep copy, so callers never share lists or entries with the list that Mutate edits and
    /// WriteCore serializes.
    /// </summary>
    static ProfileState CloneProfile(ProfileState profile)
    {
        List<Entry> clone = new List<Entry>();
        foreach (Entry entry in profile.Entries)
            clone.Add(CloneEntry(entry));
        return new ProfileState
        {
            Id = profile.Id,
            DisplayName = profile.DisplayName,
            Generation = profile.Generation,
            KeepHistory = profile.KeepHistory,
            RememberFacts = profile.RememberFacts,
            Familiarity = profile.Familiarity,
            Entries = clone
        };
    }

    static Entry CloneEntry(Entry entry)
    {
        return new Entry
        {
            Id = entry.Id,
            Kind = entry.Kind,
            Text = entry.Text,
            CreatedUtc = entry.CreatedUtc,
            UpdatedUtc = entry.UpdatedUtc,
            ValidUntilUtc = entry.ValidUntilUtc,
            Status = entry.Status,
            Supersedes = entry.Supersedes,
            UserConfirmed = entry.UserConfirmed
        };
    }
}

/// <summary>
/// Builds the JSON that summarizes confirmed memories. Candidates are open, valid and unexpired
/// entries that are not superseded. They are taken newest first, at most eight, while the output
/// stays at or below 4,000 characters.
/// </summary>
internal static class Os1CompanionContext
{
    internal const int MaximumEntries = 8;
    internal const int MaximumCharacters = 4000;
    static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

    internal static string BuildContext(string familiarity,
        IList<Os1CompanionMemory.Entry> entries, DateTime utcNow)
    {
        // Local times are converted. Unspecified times are taken to be UTC already.
        if (utcNow.Kind == DateTimeKind.Local) utcNow = utcNow.ToUniversalTime();
        else if (utcNow.Kind == DateTimeKind.Unspecified)
            utcNow = DateTime.SpecifyKind(utcNow, DateTimeKind.Utc);
        // Any value other than "familiar", including null, becomes "reserved".
        familiarity = familiarity == "familiar" ? "familiar" : "reserved";
        JavaScriptSerializer parser = new JavaScriptSerializer
        {
            MaxJsonLength = 16 * 1024,
            RecursionLimit = 8
        };
        List<object> selected = new List<object>();
        List<Os1CompanionMemory.Entry> active = new List<Os1CompanionMemory.Entry>();
        HashSet<string> supersededIds = new HashSet<string>(StringComparer.Ordinal);
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        // Only the first 80 entries are looked at. Entries beyond that count neither as candidates
        // nor as omitted.
        int scan = entries == null ? 0 : Math.Min(entries.Count, Os1CompanionMemory.MaximumEntries);
        for (int i = 0; i < scan; i++)
        {
            Os1CompanionMemory.Entry entry = entries[i];
            Guid replacedId;
            // Any confirmed entry among those scanned hides the entry it names, even if the
            // superseding entry is itself done, cancelled or expired.
            if (entry != null && entry.UserConfirmed && Guid.TryParse(entry.Supersedes, out replacedId))
                supersededIds.Add(entry.Supersedes);
            if (IsActive(entry, utcNow)) active.Add(entry);
        }
        // Sorts by UpdatedUtc descending, compared as strings. This follows time order for values
        // in the fixed round-trip format the store writes.
        active.Sort(delegate(Os1CompanionMemory.Entry left, Os1CompanionMemory.Entry right)
        {
            return string.CompareOrdinal(right.UpdatedUtc, left.UpdatedUtc);
        });
        int eligible = 0;
        foreach (Os1CompanionMemory.Entry entry in active)
        {
            // Superseded entries and repeated ids are skipped without being counted as eligible.
            if (supersededIds.Contains(entry.Id) || !seen.Add(entry.Id)) continue;
            eligible++;
            // Entries past the eighth are still counted, so they appear in omittedCount.
            if (selected.Count >= MaximumEntries) continue;
            selected.Add(new
            {
                id = entry.Id,
                kind = entry.Kind,
                text = entry.Text,
                createdUtc = entry.CreatedUtc,
                updatedUtc = entry.UpdatedUtc,
                validUntilUtc = entry.ValidUntilUtc,
                status = entry.Status,
                userConfirmed = true
            });
            // The trial uses scan as the omitted count, which is never smaller than the final
            // count. The final text therefore is no longer than the text this check measured. An
            // entry that does not fit is dropped but stays counted as eligible, and a later,
            // shorter entry may still fit.
            if (Serialize(parser, familiarity, utcNow, selected, scan).Length > MaximumCharacters)
                selected.RemoveAt(selected.Count - 1);
        }
        // The omitted count covers eligible entries left out because of the limit of eight or
        // because they did not fit.
        return Serialize(parser, familiarity, utcNow, selected, Math.Max(0, eligible - selected.Count));
    }

    static string Serialize(JavaScriptSerializer parser, string familiarity,
        DateTime now, List<object> selected, int omitted)
    {
        return parser.Serialize(new
        {
            version = 1,
            source = "selected_confirmed_memories",
            familiarity,
            now = now.ToString("o", CultureInfo.InvariantCulture),
            entries = selected,
            omittedCount = omitted
        });
    }

    /// <summary>
    /// Checks passed-in entries again, since they may not come from the store. Guid.TryParse here
    /// accepts any GUID format, and timestamps only need to end in Z and parse.
    /// </summary>
    static bool IsActive(Os1CompanionMemory.Entry entry, DateTime now)
    {
        Guid id;
        if (entry == null || !entry.UserConfirmed || entry.Status != "open" ||
            !Guid.TryParse(entry.Id, out id) ||
            (entry.Kind != "preference" && entry.Kind != "event" && entry.Kind != "project") ||
            string.IsNullOrWhiteSpace(entry.Text) || entry.Text.Length > Os1CompanionMemory.MaximumTextCharacters ||
            !IsUtc(entry.CreatedUtc) || !IsUtc(entry.UpdatedUtc))
            return false;
        // CR, LF and TAB are the only control characters allowed in text.
        foreach (char c in entry.Text)
            if (char.IsControl(c) && c != '\n' && c != '\r' && c != '\t') return false;
        try { StrictUtf8.GetByteCount(entry.Text); }
        catch (EncoderFallbackException) { return false; }
        if (!string.IsNullOrEmpty(entry.ValidUntilUtc))
        {
            DateTime parsed;
            // An unparsable expiry or one at or before now excludes the entry.
            if (!TryUtc(entry.ValidUntilUtc, out parsed) || parsed <= now) return false;
        }
        return true;
    }

    static bool IsUtc(string value) { DateTime parsed; return TryUtc(value, out parsed); }

    /// <summary>
    /// Assumes UTC and adjusts to UTC, so the parsed value compares directly with the UTC now.
    /// </summary>
    static bool TryUtc(string value, out DateTime parsed)
    {
        parsed = default(DateTime);
        return value != null && value.Length <= 40 && value.EndsWith("Z", StringComparison.Ordinal) &&
            DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed);
    }
}
