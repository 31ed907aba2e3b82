/*
 * Loads two embedded lists of first names, one per voice, and serves membership checks and
 * shuffled copies of them. Each list is read once, on first use, through Lazy. A list must decode
 * as strict UTF-8, hold only valid names with no duplicates ignoring case, and contain exactly
 * 2048 entries, or loading throws InvalidDataException. Os1Identity stores Version and the list
 * size next to each catalog pick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

internal static class Os1NameCatalog {
    /// <summary>
    /// Stored with each catalog pick; changing it makes earlier picks stop counting as catalog
    /// picks.
    /// </summary>
    internal const string Version = "ssa-2000-2020-2048-v1";
    private const int ExpectedCount = 2048;

    private static readonly Regex NamePattern = new Regex(@"\A\p{L}[\p{L}\p{M}]*(?:[-‐‑]\p{L}[\p{L}\p{M}]*)?\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Lazy's default mode builds each bank once across threads; a thrown exception is cached and
    /// rethrown on every later access.
    /// </summary>
    private static readonly Lazy<Bank> Female = new Lazy<Bank>(() => Load("names/female.txt"));
    private static readonly Lazy<Bank> Male = new Lazy<Bank>(() => Load("names/male.txt"));

    private sealed class Bank {
        internal readonly string[] Names;
        internal readonly HashSet<string> Membership;

        internal Bank(string[] names, HashSet<string> membership) {
            Names = names;
            Membership = membership;
        }
    }

    /// <summary>
    /// Maps "nuri" to the female list and "flitz" to the male list; any other voice throws.
    /// </summary>
    private static Bank For(string voice) {
        if (voice == "nuri") {
            return Female.Value;
        }
        if (voice == "flitz") {
            return Male.Value;
        }
        throw new ArgumentException("Unbekannte Gesprächsstimme.", "voice");
    }

    /// <summary>
    /// Same length and pattern rules as Os1Identity.IsName, without the reserved-name exclusions.
    /// </summary>
    private static bool Valid(string name) {
        return name != null && name.Length >= 2 && name.Length <= 24 && NamePattern.IsMatch(name);
    }

    private static Bank Load(string resource) {
        List<string> names = new List<string>();
        HashSet<string> membership = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (Stream stream = typeof(Os1NameCatalog).Assembly.GetManifestResourceStream(resource)) {
            if (stream == null || stream.Length > 100000) {
                throw new InvalidDataException("Der Namenskatalog fehlt oder ist beschädigt.");
            }
            // The throwing decoder makes invalid UTF-8 fail instead of being silently replaced.
            using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true))) {
                string line;
                while ((line = reader.ReadLine()) != null) {
                    // An empty line also fails, so the resource may contain no blank lines.
                    if (!Valid(line)) {
                        throw new InvalidDataException("Der Namenskatalog enthält einen ungültigen Namen.");
                    }
                    string normalized = line.Normalize(NormalizationForm.FormC);
                    // Comparison ignores case, so two entries differing only in case count as
                    // duplicates.
                    if (!membership.Add(normalized)) {
                        throw new InvalidDataException("Der Namenskatalog enthält doppelte Namen.");
                    }
                    names.Add(normalized);
                }
            }
        }
        if (names.Count != ExpectedCount) {
            throw new InvalidDataException("Der Namenskatalog ist unvollständig.");
        }
        return new Bank(names.ToArray(), membership);
    }

    internal static int CountFor(string voice) {
        return For(voice).Names.Length;
    }

    internal static bool Contains(string voice, string name) {
        Bank bank = For(voice);
        // Invalid input returns false rather than throwing, but an unknown voice still throws.
        return Valid(name) && bank.Membership.Contains(name.Normalize(NormalizationForm.FormC));
    }

    internal static string[] CandidatesFor(string voice) {
        // Fisher–Yates shuffle over a copy, so the shared bank keeps its order and each call
        // returns a new permutation.
        string[] values = (string[])For(voice).Names.Clone();
        using (RandomNumberGenerator random = RandomNumberGenerator.Create()) {
            byte[] buffer = new byte[4];
            for (int i = values.Length - 1; i > 0; i--) {
                int j = Index(random, buffer, i + 1);
                string item = values[i];
                values[i] = values[j];
                values[j] = item;
            }
        }
        return values;
    }

    private static int Index(RandomNumberGenerator random, byte[] bytes, int upperExclusive) {
        // Rejection sampling redraws any value at or above bound, so every residue is equally
        // likely. For upperExclusive 3, limit % 3 is 1, so only 4294967295 is redrawn; for 2048,
        // bound equals limit and nothing is redrawn.
        ulong limit = (ulong)uint.MaxValue + 1;
        ulong bound = limit - (limit % (uint)upperExclusive);
        uint value;
        do {
            random.GetBytes(bytes);
            value = BitConverter.ToUInt32(bytes, 0);
        } while (value >= bound);
        return (int)(value % (uint)upperExclusive);
    }
}
