/*
 * Keeps a chosen first name for each of the two voices, "nuri" and "flitz", in a small JSON file,
 * and extracts a name from a spoken greeting. Reads go through Load, which turns a missing,
 * oversized or malformed file into an empty identity. Writes go through ChangeName, which
 * validates the name, takes an in-process lock and then a mutex shared between processes. SaveName
 * then re-reads the file strictly and writes it out whole through a temporary file. Whether a name
 * counts as a catalog pick is stored next to it and rechecked against Os1NameCatalog on every
 * query.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal sealed class Os1Identity {
    /// <summary>
    /// Upper size of the identity file in bytes; Load ignores larger files and also uses this value
    /// as the serializer's length limit.
    /// </summary>
    private const int MaxFileBytes = 4096;
    /// <summary>
    /// Shared by every instance, so threads in this process serialize all reads and writes even
    /// when instances point at different paths.
    /// </summary>
    private static readonly object Gate = new object();
    /// <summary>
    /// Accepts letters with combining marks, optionally followed by a second such part joined by
    /// one of three hyphen characters; length is checked separately in IsName.
    /// </summary>
    private static readonly Regex NamePattern = new Regex(@"\A\p{L}[\p{L}\p{M}]*(?:[-‐‑]\p{L}[\p{L}\p{M}]*)?\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches the whole transcript against one fixed greeting phrase, ignoring case and tolerating
    /// punctuation and whitespace between words, and captures the name in the "name" group with the
    /// same shape as NamePattern.
    /// </summary>
    private static readonly Regex IntroductionPattern = new Regex(@"\A\s*Hallo[\p{P}\s]+Da\s+bin\s+ich[\p{P}\s]+Ich\s+hei(?:ß|ss)e\s+(?<name>\p{L}[\p{L}\p{M}]*(?:[-‐‑]\p{L}[\p{L}\p{M}]*)?)[\p{P}\s]+Schön[\p{P}\s]+dich\s+kennen\s*zu\s*lernen[\p{P}\s]*\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Records which catalog version and size a stored name was picked from, so IsFromCatalog can
    /// detect a later catalog change.
    /// </summary>
    private sealed class CatalogChoice {
        public string version;
        public int count;
    }
    private sealed class SavedIdentity {
        internal readonly Dictionary<string, string> Names = new Dictionary<string, string>();
        internal readonly Dictionary<string, CatalogChoice> Catalog = new Dictionary<string, CatalogChoice>();
    }

    private readonly string path;
    /// <summary>
    /// Name of the cross-process mutex that guards writes to this path.
    /// </summary>
    private readonly string mutexName;

    /// <summary>
    /// The default location is an OS1 folder under the user's local application data.
    /// </summary>
    internal Os1Identity()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OS1", "identity.json")) {
    }

    internal Os1Identity(string path) {
        if (string.IsNullOrWhiteSpace(path)) {
            throw new ArgumentException("Ein Speicherort ist erforderlich.", "path");
        }
        this.path = Path.GetFullPath(path);
        // Hashing the upper-cased full path gives the same mutex name to paths that differ only in
        // letter case. The "Local\" prefix limits the mutex to the current session, and the hex
        // digest keeps path separators out of the name.
        using (SHA256 sha = SHA256.Create()) {
            mutexName = "Local\\OS1.Identity." + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(this.path.ToUpperInvariant()))).Replace("-", "");
        }
    }

    private static void ValidateVoice(string voice) {
        if (voice != "nuri" && voice != "flitz") {
            throw new ArgumentException("Unbekannte Gesprächsstimme.", "voice");
        }
    }

    /// <summary>
    /// Rejects null, values outside 2 to 24 characters, values that fail NamePattern, and the
    /// voices' own names plus one further reserved name, all compared ignoring case. A single
    /// letter fails the length check; a value with two hyphens fails the pattern.
    /// </summary>
    internal static bool IsName(string value) {
        if (value == null || value.Length < 2 || value.Length > 24 || !NamePattern.IsMatch(value)) {
            return false;
        }
        return !string.Equals(value, "Nuri", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(value, "Flitz", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(value, "Samantha", StringComparison.OrdinalIgnoreCase);
    }

    internal static string ReadIntroduction(string transcript) {
        // The 256-character cap bounds the regex work before matching is attempted.
        if (transcript == null || transcript.Length > 256) {
            return null;
        }
        Match match = IntroductionPattern.Match(transcript);
        if (!match.Success) {
            return null;
        }
        // The captured name is normalized to composed form before validation, so the returned
        // value matches how names are stored.
        string value = match.Groups["name"].Value.Normalize(NormalizationForm.FormC);
        return IsName(value) ? value : null;
    }

    /// <summary>
    /// Reads the file afresh on every call, so names saved by other windows are seen; a read error
    /// yields null.
    /// </summary>
    internal string GetName(string voice) {
        ValidateVoice(voice);
        lock (Gate) {
            SavedIdentity identity = Load();
            string value;
            return identity.Names.TryGetValue(voice, out value) ? value : null;
        }
    }

    internal bool IsFromCatalog(string voice) {
        ValidateVoice(voice);
        lock (Gate) {
            SavedIdentity identity = Load();
            string value;
            CatalogChoice choice;
            // True only when a name is stored, its catalog record matches the current catalog
            // version and size, and the name is still in that catalog. A name saved through
            // Remember has no record and returns false.
            return identity.Names.TryGetValue(voice, out value)
                && identity.Catalog.TryGetValue(voice, out choice)
                && choice.version == Os1NameCatalog.Version
                && choice.count == Os1NameCatalog.CountFor(voice)
                && Os1NameCatalog.Contains(voice, value);
        }
    }

    /// <summary>
    /// Stores the name only when the voice has none yet; otherwise the stored name is returned and
    /// the argument is ignored.
    /// </summary>
    internal string Remember(string voice, string name) {
        return ChangeName(voice, name, false, null, false);
    }

    /// <summary>
    /// Same first-write-wins rule as Remember, but the name must be in the voice's catalog, and a
    /// catalog record is saved with it.
    /// </summary>
    internal string RememberFromCatalog(string voice, string name) {
        return ChangeName(voice, name, true, null, false);
    }

    /// <summary>
    /// Overwrites only when the stored name still equals expectedOld exactly; otherwise SaveName
    /// throws, so a choice made from a stale view is not saved.
    /// </summary>
    internal string ReplaceFromCatalog(string voice, string expectedOld, string name) {
        if (!IsName(expectedOld)) {
            throw new ArgumentException("Der bisherige Systemname ist ungültig.", "expectedOld");
        }
        expectedOld = expectedOld.Normalize(NormalizationForm.FormC);
        // This check runs before name is normalized; ChangeName repeats it afterwards.
        if (string.Equals(expectedOld, name, StringComparison.OrdinalIgnoreCase)) {
            throw new ArgumentException("Wähle einen anderen Vornamen als den bisherigen.", "name");
        }
        return ChangeName(voice, name, true, expectedOld, true);
    }

    /// <summary>
    /// All argument checks run before any lock is taken, so invalid input never waits on other
    /// windows.
    /// </summary>
    private string ChangeName(string voice, string name, bool fromCatalog, string expectedOld, bool replace) {
        ValidateVoice(voice);
        if (!IsName(name)) {
            throw new ArgumentException("Der gewählte Vorname ist ungültig.", "name");
        }
        name = name.Normalize(NormalizationForm.FormC);
        if (fromCatalog && !Os1NameCatalog.Contains(voice, name)) {
            throw new ArgumentException("Der gewählte Vorname gehört nicht zur Namensauswahl dieser Stimme.", "name");
        }
        if (replace && string.Equals(expectedOld, name, StringComparison.OrdinalIgnoreCase)) {
            throw new ArgumentException("Wähle einen anderen Vornamen als den bisherigen.", "name");
        }
        lock (Gate) {
            try {
                // The named mutex is shared with other processes using the same file; Gate alone
                // covers only threads in this process.
                using (Mutex mutex = new Mutex(false, mutexName)) {
                    bool acquired = false;
                    try {
                        try {
                            // Waits up to five seconds; a timeout becomes an IOException asking
                            // the user to retry.
                            acquired = mutex.WaitOne(5000);
                        }
                        catch (AbandonedMutexException) {
                            // An abandoned mutex still passes ownership to this thread, so it must
                            // be released like a normal acquisition.
                            acquired = true;
                        }
                        if (!acquired) {
                            throw new IOException("Der Systemname wird gerade in einem anderen OS1-Fenster gespeichert. Versuche es erneut.");
                        }
                        return SaveName(voice, name, fromCatalog, expectedOld, replace);
                    }
                    finally {
                        // ReleaseMutex is called only when the mutex is owned, because releasing
                        // an unowned mutex throws.
                        if (acquired) {
                            mutex.ReleaseMutex();
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException error) {
                // Access errors are wrapped so callers handle a single IOException type for failed
                // saves.
                throw new IOException("OS1 konnte den gewählten Namen nicht speichern.", error);
            }
        }
    }

    private string SaveName(string voice, string name, bool fromCatalog, string expectedOld, bool replace) {
        // Strict mode makes read errors other than a missing file abort the save, instead of
        // overwriting the file with an empty identity. Unparsable content still reads as empty and
        // is overwritten.
        SavedIdentity identity = Load(true);
        string current;
        bool hasCurrent = identity.Names.TryGetValue(voice, out current);
        if (replace) {
            // This is an exact ordinal comparison, unlike the case-insensitive difference check
            // done before.
            if (!hasCurrent || !string.Equals(current, expectedOld, StringComparison.Ordinal)) {
                throw new IOException("Der Systemname hat sich inzwischen geändert. Öffne die Namensauswahl erneut.");
            }
        }
        else if (hasCurrent) {
            // Without replace, an existing name wins and is returned, so the caller learns what is
            // actually stored.
            return current;
        }
        identity.Names[voice] = name;
        if (fromCatalog) {
            identity.Catalog[voice] = new CatalogChoice {
                version = Os1NameCatalog.Version,
                count = Os1NameCatalog.CountFor(voice)
            };
        }
        else {
            // Dropping the record makes IsFromCatalog report false for a freely chosen name.
            identity.Catalog.Remove(voice);
        }
        string temporary = null;
        try {
            string directory = Path.GetDirectoryName(path);
            Directory.CreateDirectory(directory);
            // The temporary file sits in the target directory, so File.Replace and File.Move stay
            // within one folder. The random GUID keeps concurrent writers from clashing.
            temporary = Path.Combine(directory, ".identity-" + Guid.NewGuid().ToString("N") + ".tmp");
            var values = new Dictionary<string, object>();
            // Load accepts only version 1, so this number must change together with the checks
            // there.
            values.Add("version", 1);
            values.Add("names", identity.Names);
            values.Add("catalog", identity.Catalog);
            string json = new JavaScriptSerializer().Serialize(values);
            File.WriteAllText(temporary, json, new UTF8Encoding(false));
            if (File.Exists(path)) {
                File.Replace(temporary, path, null);
            }
            else {
                File.Move(temporary, path);
            }
            // Cleared after the move, so the finally block deletes only a temporary file left
            // behind by a failure.
            temporary = null;
            return name;
        }
        finally {
            if (temporary != null) {
                try {
                    // Cleanup errors are swallowed so they do not hide the exception that caused
                    // the failure.
                    File.Delete(temporary);
                }
                catch (IOException) {
                }
                catch (UnauthorizedAccessException) {
                }
            }
        }
    }

    /// <summary>
    /// Each voice is checked on its own: an invalid name is skipped while the other voice still
    /// loads, and keys other than "nuri" and "flitz" are ignored.
    /// </summary>
    private SavedIdentity Load(bool strict = false) {
        SavedIdentity result = new SavedIdentity();
        try {
            string json;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                // Oversized files are treated as empty rather than read.
                if (stream.Length > MaxFileBytes) {
                    return result;
                }
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true)) {
                    json = reader.ReadToEnd();
                }
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer {
                MaxJsonLength = MaxFileBytes,
                RecursionLimit = 6
            };
            // A JSON root that is not an object, such as an array, leads to an empty identity.
            IDictionary<string, object> root = serializer.DeserializeObject(json) as IDictionary<string, object>;
            object version;
            object namesValue;
            // object.Equals against the boxed int 1 needs the deserializer to produce an int, so a
            // value such as "1" fails.
            if (root == null || !root.TryGetValue("version", out version) || !object.Equals(version, 1) || !root.TryGetValue("names", out namesValue)) {
                return result;
            }
            var names = namesValue as IDictionary<string, object>;
            if (names == null) {
                return result;
            }
            object catalogValue;
            var catalog = root.TryGetValue("catalog", out catalogValue) ? catalogValue as IDictionary<string, object> : null;
            foreach (string voice in new[] { "nuri", "flitz" }) {
                object value;
                string name = names.TryGetValue(voice, out value) ? value as string : null;
                if (IsName(name)) {
                    result.Names.Add(voice, name.Normalize(NormalizationForm.FormC));
                    object rawChoice;
                    var choice = catalog != null && catalog.TryGetValue(voice, out rawChoice) ? rawChoice as IDictionary<string, object> : null;
                    object versionValue;
                    object countValue;
                    if (choice != null && choice.TryGetValue("version", out versionValue) && choice.TryGetValue("count", out countValue)) {
                        string versionText = versionValue as string;
                        // The catalog record is kept only with a non-blank version of at most 64
                        // characters, free of control and format characters, and an integer count
                        // from 1 to 100000. Otherwise the name is kept without a record.
                        if (!string.IsNullOrWhiteSpace(versionText)
                            && versionText.Length <= 64
                            && !Regex.IsMatch(versionText, @"\p{C}")
                            && countValue is int
                            && (int)countValue > 0
                            && (int)countValue <= 100000) {
                            result.Catalog.Add(voice, new CatalogChoice { version = versionText, count = (int)countValue });
                        }
                    }
                }
            }
        }
        catch (FileNotFoundException) {
        }
        catch (DirectoryNotFoundException) {
        }
        catch (IOException) {
            // Other I/O errors, such as a sharing conflict, are rethrown only in strict mode;
            // plain reads treat them as nothing stored.
            if (strict) {
                throw;
            }
        }
        catch (UnauthorizedAccessException error) {
            if (strict) {
                throw new IOException("OS1 konnte den gespeicherten Systemnamen nicht lesen.", error);
            }
        }
        catch (ArgumentException) {
        }
        catch (InvalidOperationException) {
        }
        // A missing file or folder, or a parse failure reported as ArgumentException or
        // InvalidOperationException, ends up here and returns whatever was collected so far.
        return result;
    }
}
