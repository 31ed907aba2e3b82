/*
 * Turns a name into a space-separated string of phone symbols for a culture. It speaks the name
 * silently with an installed speech voice, collects the phoneme IDs the voice reports, and
 * converts those IDs through the SAPI phone converter. ForName checks the name, looks in a small
 * shared cache under a lock, and otherwise runs Generate on the thread pool for at most 900 ms.
 * Any failure, including a missing voice or converter, yields null, and a null result from a
 * finished run is cached like any other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

static class WakePronunciation
{
    static readonly object CacheGate = new object();
    static readonly Dictionary<string, string> Cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Records keys in insertion order, so eviction removes the oldest entry; cache hits do not
    /// reorder it.
    /// </summary>
    static readonly Queue<string> CacheOrder = new Queue<string>();
    const int MaximumCachedNames = 8;
    const int MaximumWaitMilliseconds = 900;

    internal static string ForName(string name, CultureInfo culture)
    {
        // Accepts 2 to 24 characters: a letter, then letters or combining marks, with at most one
        // hyphen-like dash joining two such parts. "Anne-Marie" passes; "Anne Marie" and "O'Neil"
        // fail.
        if (culture == null || name == null || name.Length < 2 || name.Length > 24 || !Regex.IsMatch(name, @"\A\p{L}[\p{L}\p{M}]*(?:[-‐‑]\p{L}[\p{L}\p{M}]*)?\z")) return null;
        name = name.Normalize(NormalizationForm.FormC);
        // The culture is part of the key, so the same name in two cultures is cached twice, for
        // example "fr-FR:Zoé" and "de-DE:Zoé".
        string key = culture.Name + ":" + name;
        lock (CacheGate)
        {
            string cached;
            if (Cache.TryGetValue(key, out cached)) return cached;
        }
        var cancellation = new CancellationTokenSource();
        var task = Task.Run(delegate { return Generate(name, culture, cancellation.Token); });
        // On timeout the task keeps running until the cancelled token stops it. The token source
        // is disposed only after the task ends, and nothing is cached, so a later call tries
        // again.
        if (!task.Wait(MaximumWaitMilliseconds))
        {
            cancellation.Cancel();
            task.ContinueWith(delegate { cancellation.Dispose(); }, TaskScheduler.Default);
            return null;
        }
        string result = task.Result;
        cancellation.Dispose();
        lock (CacheGate)
        {
            // Another thread may have cached this key while this one was generating.
            if (!Cache.ContainsKey(key))
            {
                while (Cache.Count >= MaximumCachedNames) Cache.Remove(CacheOrder.Dequeue());
                Cache.Add(key, result);
                CacheOrder.Enqueue(key);
            }
        }
        return result;
    }

    static string Generate(string name, CultureInfo culture, CancellationToken cancellation)
    {
        try
        {
            using (var synthesizer = new SpeechSynthesizer())
            using (var finished = new ManualResetEvent(false))
            {
                cancellation.ThrowIfCancellationRequested();
                string voice = null;
                foreach (var installed in synthesizer.GetInstalledVoices())
                {
                    // Takes the first enabled voice whose two-letter language matches, ignoring
                    // region, so an en-GB voice serves en-US.
                    if (installed.Enabled && installed.VoiceInfo.Culture.TwoLetterISOLanguageName == culture.TwoLetterISOLanguageName)
                    {
                        voice = installed.VoiceInfo.Name;
                        break;
                    }
                }
                if (voice == null) return null;
                synthesizer.SelectVoice(voice);
                // Speaking to null output produces the phoneme events without any audible sound.
                synthesizer.SetOutputToNull();
                var rawPhones = new StringBuilder();
                object phonesGate = new object();
                bool failed = false;
                synthesizer.PhonemeReached += delegate(object sender, PhonemeReachedEventArgs args)
                {
                    // Phoneme events can arrive on another thread, hence the lock. Text past 256
                    // characters is dropped.
                    lock (phonesGate) { if (args.Phoneme != null && rawPhones.Length + args.Phoneme.Length <= 256) rawPhones.Append(args.Phoneme); }
                };
                synthesizer.SpeakCompleted += delegate(object sender, SpeakCompletedEventArgs args)
                {
                    failed = args.Error != null || args.Cancelled;
                    finished.Set();
                };
                cancellation.ThrowIfCancellationRequested();
                synthesizer.SpeakAsync(new Prompt(name));
                // Index 0 means the speech finished. Any other index means cancellation came
                // first; the cancelled prompt still raises SpeakCompleted, which is awaited before
                // the handle it sets is disposed.
                if (WaitHandle.WaitAny(new WaitHandle[] { finished, cancellation.WaitHandle }) != 0)
                {
                    synthesizer.SpeakAsyncCancelAll();
                    finished.WaitOne();
                    return null;
                }
                // A prompt that completes with an error or a cancellation gives no usable phones.
                if (failed || cancellation.IsCancellationRequested) return null;
                string phones;
                lock (phonesGate) { phones = rawPhones.ToString(); }
                if (phones.Length == 0) return null;
                short[] ids = new short[phones.Length];
                // Each UTF-16 character of the collected text is treated as one SAPI phone ID.
                for (int index = 0; index < phones.Length; index++) ids[index] = (short)phones[index];
                return ConvertPhones(ids, culture);
            }
        }
        catch (Exception) { return null; }
    }

    static string ConvertPhones(short[] ids, CultureInfo culture)
    {
        // Passing false makes the lookup return null instead of throwing when the converter is not
        // registered.
        var type = Type.GetTypeFromProgID("SAPI.SpPhoneConverter", false);
        if (type == null) return null;
        object converter = Activator.CreateInstance(type);
        try
        {
            // Setting the LCID makes IdToPhone use that language's phone set.
            type.InvokeMember("LanguageId", BindingFlags.SetProperty, null, converter, new object[] { culture.LCID });
            string sapiPhones = type.InvokeMember("IdToPhone", BindingFlags.InvokeMethod, null, converter, new object[] { ids }) as string;
            if (string.IsNullOrWhiteSpace(sapiPhones) || sapiPhones.Length > 512) return null;
            var phones = new List<string>();
            foreach (string phone in sapiPhones.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (phone != "_") phones.Add(phone);
            }
            // Underscore tokens are left out. Only results of 1 to 100 phones are returned.
            return phones.Count > 0 && phones.Count <= 100 ? string.Join(" ", phones.ToArray()) : null;
        }
        finally { if (Marshal.IsComObject(converter)) Marshal.FinalReleaseComObject(converter); }
    }
}
