// Stand-in for System.Speech (Windows speech recognition and synthesis), which does not exist under
// Mono: no German recognizer or SAPI voice can run here. Only the members OS1 calls exist.
// The one installed recognizer (de-DE) has no acoustic model: what it "hears" is text. Each
// recognition takes the next unread line of the file named by OS1_SPEECH_INPUT (the stand-in
// speaker) and matches it against the loaded grammars as a whole utterance, ignoring case. A word
// matched by a grammar phrase counts fully towards the confidence, a dictated word half.
// The synthesizer lists no installed voice.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Speech.AudioFormat;
using System.Speech.Recognition.SrgsGrammar;

namespace System.Speech.AudioFormat
{
    public enum AudioBitsPerSample { Eight = 8, Sixteen = 16 }
    public enum AudioChannel { Mono = 1, Stereo = 2 }

    public class SpeechAudioFormatInfo
    {
        public SpeechAudioFormatInfo(int samplesPerSecond, AudioBitsPerSample bitsPerSample, AudioChannel channel)
        {
            SamplesPerSecond = samplesPerSecond; BitsPerSample = (int)bitsPerSample; ChannelCount = (int)channel;
        }
        public int SamplesPerSecond { get; private set; }
        public int BitsPerSample { get; private set; }
        public int ChannelCount { get; private set; }
    }
}

namespace System.Speech.Recognition
{
    // One way a piece of grammar covers words[at..End): its semantic value and how many words
    // came from phrases or from dictation.
    internal struct Fit
    {
        internal int End, Literal, Dictated;
        internal object Value;
    }

    public abstract class GrammarElement
    {
        internal abstract IEnumerable<Fit> Match(string[] words, int at);

        internal static IEnumerable<Fit> Words(string phrase, string[] words, int at)
        {
            string[] expected = phrase.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (at + expected.Length > words.Length) yield break;
            for (int i = 0; i < expected.Length; i++)
                if (!string.Equals(expected[i], words[at + i], StringComparison.OrdinalIgnoreCase)) yield break;
            yield return new Fit { End = at + expected.Length, Literal = expected.Length };
        }

        internal static Fit Join(Fit first, Fit next)
        {
            return new Fit { End = next.End, Literal = first.Literal + next.Literal, Dictated = first.Dictated + next.Dictated, Value = next.Value ?? first.Value };
        }
    }

    public class RecognizerInfo
    {
        internal RecognizerInfo(CultureInfo culture) { Culture = culture; }
        public CultureInfo Culture { get; private set; }
    }

    public enum RecognizeMode { Single, Multiple }

    public class Choices
    {
        internal readonly List<GrammarBuilder> Alternatives = new List<GrammarBuilder>();
        public Choices() { }
        public Choices(params string[] phrases) { foreach (string phrase in phrases) Alternatives.Add(new GrammarBuilder(phrase)); }
        public void Add(params GrammarBuilder[] alternatives) { Alternatives.AddRange(alternatives); }
        public GrammarBuilder ToGrammarBuilder() { return new GrammarBuilder(this); }
    }

    public class SemanticResultValue
    {
        internal readonly GrammarBuilder Builder;
        internal readonly object Value;
        public SemanticResultValue(GrammarBuilder builder, object value) { Builder = builder; Value = value; }
        public GrammarBuilder ToGrammarBuilder() { return new GrammarBuilder(this); }
    }

    public class GrammarBuilder : GrammarElement
    {
        sealed class Part
        {
            internal Func<string[], int, IEnumerable<Fit>> Match;
            internal int Min, Max;
        }
        readonly List<Part> parts = new List<Part>();

        public GrammarBuilder() { }
        public GrammarBuilder(string phrase) { Add((words, at) => Words(phrase, words, at), 1, 1); }
        public GrammarBuilder(Choices alternateChoices) { Add((words, at) => Any(alternateChoices, words, at), 1, 1); }
        public GrammarBuilder(SemanticResultValue key) { Add((words, at) => Valued(key, words, at), 1, 1); }
        public CultureInfo Culture { get; set; }

        public static implicit operator GrammarBuilder(Choices choices) { return new GrammarBuilder(choices); }
        public void Append(GrammarBuilder builder) { Append(builder, 1, 1); }
        public void Append(GrammarBuilder builder, int minRepeat, int maxRepeat) { Add(builder.Match, minRepeat, maxRepeat); }
        public void AppendDictation() { Add(Dictation, 1, 1); }

        internal void Add(Func<string[], int, IEnumerable<Fit>> match, int min, int max) { parts.Add(new Part { Match = match, Min = min, Max = max }); }

        static IEnumerable<Fit> Any(Choices choices, string[] words, int at)
        {
            foreach (GrammarBuilder alternative in choices.Alternatives)
                foreach (Fit fit in alternative.Match(words, at)) yield return fit;
        }

        static IEnumerable<Fit> Valued(SemanticResultValue key, string[] words, int at)
        {
            foreach (Fit fit in key.Builder.Match(words, at)) { Fit valued = fit; valued.Value = key.Value; yield return valued; }
        }

        // Dictation takes one or more words of any kind.
        internal static IEnumerable<Fit> Dictation(string[] words, int at)
        {
            for (int end = at + 1; end <= words.Length; end++) yield return new Fit { End = end, Dictated = end - at };
        }

        internal override IEnumerable<Fit> Match(string[] words, int at) { return Sequence(0, 0, words, new Fit { End = at }); }

        IEnumerable<Fit> Sequence(int index, int repeats, string[] words, Fit sofar)
        {
            if (index == parts.Count) { yield return sofar; yield break; }
            Part part = parts[index];
            if (repeats >= part.Min)
                foreach (Fit rest in Sequence(index + 1, 0, words, sofar)) yield return rest;
            if (repeats < part.Max)
                foreach (Fit fit in part.Match(words, sofar.End))
                    if (fit.End > sofar.End)
                        foreach (Fit rest in Sequence(index, repeats + 1, words, Join(sofar, fit))) yield return rest;
        }
    }

    public class Grammar
    {
        internal readonly GrammarElement Root;
        internal Grammar(GrammarElement root) { Root = root; }
        public Grammar(GrammarBuilder builder) : this((GrammarElement)builder) { }
        public Grammar(SrgsDocument srgsDocument) : this(srgsDocument.Root) { }
    }

    public class DictationGrammar : Grammar
    {
        sealed class FreeText : GrammarElement
        {
            internal override IEnumerable<Fit> Match(string[] words, int at) { return GrammarBuilder.Dictation(words, at); }
        }
        public DictationGrammar() : base(new FreeText()) { }
    }

    public class SemanticValue
    {
        internal SemanticValue(object value) { Value = value; }
        public object Value { get; private set; }
    }

    public class RecognitionResult
    {
        internal RecognitionResult(string text, float confidence, object value) { Text = text; Confidence = confidence; Semantics = new SemanticValue(value); }
        public string Text { get; private set; }
        public float Confidence { get; private set; }
        public SemanticValue Semantics { get; private set; }
    }

    public class RecognizeCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal RecognizeCompletedEventArgs(RecognitionResult result, Exception error, bool cancelled, bool initialSilenceTimeout)
            : base(error, cancelled, null)
        {
            Result = result; InitialSilenceTimeout = initialSilenceTimeout;
        }
        public RecognitionResult Result { get; private set; }
        public bool InitialSilenceTimeout { get; private set; }
    }

    public class SpeechRecognitionEngine : IDisposable
    {
        static readonly object InputGate = new object();
        static string inputPath;
        static long inputOffset;
        readonly List<Grammar> grammars = new List<Grammar>();
        Stream audio;
        bool inputSet, running;
        volatile bool cancelled;

        /// <summary>
        /// The recognizer argument is ignored, so every engine here reads the same text input
        /// whatever recognizer it is built for, unlike System.Speech, which builds the engine for
        /// that recognizer's language.
        /// </summary>
        public SpeechRecognitionEngine(RecognizerInfo recognizerInfo) { }

        public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers()
        {
            return new ReadOnlyCollection<RecognizerInfo>(new[] { new RecognizerInfo(new CultureInfo("de-DE")) });
        }

        public TimeSpan InitialSilenceTimeout { get; set; }
        /// <summary>
        /// BabbleTimeout and the two end-silence timeouts are stored but never read in this stub.
        /// Only InitialSilenceTimeout affects a recognition, and a zero or negative value there
        /// means waiting for a line without limit.
        /// </summary>
        public TimeSpan BabbleTimeout { get; set; }
        public TimeSpan EndSilenceTimeout { get; set; }
        public TimeSpan EndSilenceTimeoutAmbiguous { get; set; }
        public event EventHandler<RecognizeCompletedEventArgs> RecognizeCompleted;

        public void LoadGrammar(Grammar grammar) { lock (grammars) grammars.Add(grammar); }

        /// <summary>
        /// The audio format is ignored. The stream's bytes are only read to their end and
        /// discarded, and the words still come from the input file, whereas System.Speech
        /// recognizes the speech in the stream.
        /// </summary>
        public void SetInputToAudioStream(Stream audioSource, SpeechAudioFormatInfo audioFormat) { audio = audioSource; inputSet = true; }

        public void SetInputToDefaultAudioDevice()
        {
            if (Environment.GetEnvironmentVariable("OS1_SPEECH_INPUT") == null)
                throw new InvalidOperationException("Kein Mikrofon: OS1_SPEECH_INPUT ist nicht gesetzt.");
            audio = null; inputSet = true;
        }

        /// <summary>
        /// The mode is ignored, so each call yields one recognition and one RecognizeCompleted,
        /// while System.Speech in RecognizeMode.Multiple keeps recognizing until it is cancelled.
        /// </summary>
        public void RecognizeAsync(RecognizeMode mode)
        {
            if (!inputSet || running) throw new InvalidOperationException("Die Erkennung kann nicht starten.");
            running = true; cancelled = false;
            new Thread(Recognize) { IsBackground = true, Name = "Speech recognition stand-in" }.Start();
        }

        public void RecognizeAsyncCancel() { cancelled = true; }

        /// <summary>
        /// Dispose only cancels a running recognition and leaves the engine usable afterwards,
        /// whereas System.Speech throws ObjectDisposedException on later calls.
        /// </summary>
        public void Dispose() { cancelled = true; }

        void Recognize()
        {
            RecognizeCompletedEventArgs completed;
            try
            {
                if (audio != null)
                {
                    byte[] buffer = new byte[4096];
                    while (!cancelled && audio.Read(buffer, 0, buffer.Length) > 0) { }
                }
                string line = null;
                // A stream closed rather than completed ends the recognition: nothing more is heard.
                bool closed = audio != null && !audio.CanRead;
                Stopwatch waited = Stopwatch.StartNew();
                while (!cancelled && !closed && (line = NextLine()) == null &&
                       (InitialSilenceTimeout <= TimeSpan.Zero || waited.Elapsed < InitialSilenceTimeout))
                    Thread.Sleep(50);
                completed = new RecognizeCompletedEventArgs(line == null || cancelled ? null : Recognize(line), null, cancelled, line == null && !cancelled);
            }
            catch (Exception error) { completed = new RecognizeCompletedEventArgs(null, error, false, false); }
            running = false;
            EventHandler<RecognizeCompletedEventArgs> handler = RecognizeCompleted;
            if (handler != null) handler(this, completed);
        }

        RecognitionResult Recognize(string line)
        {
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            RecognitionResult best = null;
            if (words.Length == 0) return null;
            lock (grammars)
                foreach (Grammar grammar in grammars)
                    foreach (Fit fit in grammar.Root.Match(words, 0))
                    {
                        float confidence = (fit.Literal + 0.5f * fit.Dictated) / words.Length;
                        if (fit.End == words.Length && (best == null || confidence > best.Confidence))
                            best = new RecognitionResult(string.Join(" ", words), confidence, fit.Value);
                    }
            return best;
        }

        // Reads the next whole line of the stand-in speaker's file; lines are heard once per process.
        static string NextLine()
        {
            lock (InputGate)
            {
                string path = Environment.GetEnvironmentVariable("OS1_SPEECH_INPUT");
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                if (path != inputPath) { inputPath = path; inputOffset = 0; }
                using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    file.Position = inputOffset;
                    List<byte> bytes = new List<byte>();
                    for (int value; (value = file.ReadByte()) != -1; bytes.Add((byte)value))
                        if (value == '\n')
                        {
                            inputOffset = file.Position;
                            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
                        }
                    return null;
                }
            }
        }
    }
}

namespace System.Speech.Recognition.SrgsGrammar
{
    public enum SrgsPhoneticAlphabet { Sapi, Ipa, Ups }

    public abstract class SrgsElement : System.Speech.Recognition.GrammarElement { }

    // Without an acoustic model the pronunciation is kept but the token is matched by its text.
    public class SrgsToken : SrgsElement
    {
        public SrgsToken(string text) { Text = text; }
        public string Text { get; set; }
        public string Pronunciation { get; set; }
        internal override IEnumerable<System.Speech.Recognition.Fit> Match(string[] words, int at) { return Words(Text, words, at); }
    }

    public class SrgsRule : SrgsElement
    {
        readonly System.Speech.Recognition.GrammarBuilder sequence = new System.Speech.Recognition.GrammarBuilder();
        public SrgsRule(string id, params SrgsElement[] elements)
        {
            Id = id;
            foreach (SrgsElement element in elements) sequence.Add(element.Match, 1, 1);
        }
        public string Id { get; private set; }
        internal override IEnumerable<System.Speech.Recognition.Fit> Match(string[] words, int at) { return sequence.Match(words, at); }
    }

    public class SrgsDocument
    {
        public SrgsDocument(SrgsRule grammarRootRule) { Root = grammarRootRule; }
        public SrgsRule Root { get; private set; }
        /// <summary>
        /// Culture and PhoneticAlphabet are kept but never read when matching.
        /// </summary>
        public CultureInfo Culture { get; set; }
        public SrgsPhoneticAlphabet PhoneticAlphabet { get; set; }
    }
}

namespace System.Speech.Synthesis
{
    public class VoiceInfo
    {
        public string Name { get; private set; }
        public CultureInfo Culture { get; private set; }
    }

    public class InstalledVoice
    {
        public bool Enabled { get; private set; }
        public VoiceInfo VoiceInfo { get; private set; }
    }

    public class Prompt
    {
        public Prompt(string textToSpeak) { }
    }

    public class PhonemeReachedEventArgs : EventArgs { public string Phoneme { get; private set; } }

    public class SpeakCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal SpeakCompletedEventArgs(Exception error, bool cancelled) : base(error, cancelled, null) { }
    }

    public class SpeechSynthesizer : IDisposable
    {
        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices() { return new ReadOnlyCollection<InstalledVoice>(new InstalledVoice[0]); }
        /// <summary>
        /// Any name is refused here because no voice exists, whereas System.Speech throws this only
        /// for a voice that is not installed or is disabled.
        /// </summary>
        public void SelectVoice(string name) { throw new ArgumentException("Diese Stimme ist nicht installiert.", "name"); }
        public void SetOutputToNull() { }
        public event EventHandler<PhonemeReachedEventArgs> PhonemeReached;
        public event EventHandler<SpeakCompletedEventArgs> SpeakCompleted;
        /// <summary>
        /// Speaking always fails here, so PhonemeReached and SpeakCompleted are never raised,
        /// whereas System.Speech would speak the prompt asynchronously and raise them.
        /// </summary>
        public void SpeakAsync(Prompt prompt) { throw new InvalidOperationException("Es ist keine Stimme installiert."); }
        public void SpeakAsyncCancelAll() { }
        public void Dispose() { }
    }
}
