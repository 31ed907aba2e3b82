/*
 * Handles page messages for spoken setup answers. It answers status queries, runs one German
 * recognition at a time, feeds streamed audio into it and posts the outcome back. A setupListen
 * message stops any running listen, records its id and kind, loads a grammar for that kind and
 * points the engine at the default microphone or at a new PcmInputStream that setupAudio messages
 * fill. Every outcome, including the 16-second timer, passes through FinishListening, which posts
 * an event tagged with the active id and tears down the engine and the stream.
 */
using System;
using System.Globalization;
using System.Speech.AudioFormat;
using System.Speech.Recognition;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// Offline German recognition for setup answers, fed either from the default microphone or from
// PCM audio streamed by the page.
internal sealed class SetupSpeech : IDisposable
{
    readonly Control ui;
    readonly Action<string> post;
    readonly RecognizerInfo recognizer;
    /// <summary>
    /// This is a WinForms timer, so Tick runs on the UI thread; it caps a listen at 16 s even when
    /// the engine's own timeouts have not fired.
    /// </summary>
    readonly System.Windows.Forms.Timer listenLimit = new System.Windows.Forms.Timer { Interval = 16000 };
    SpeechRecognitionEngine listener;
    PcmInputStream streamedInput;
    string listenId, listenKind;
    bool disposed;

    public SetupSpeech(Control ui, Action<string> post)
    {
        this.ui = ui; this.post = post; recognizer = GermanRecognizer();
        this.listenLimit.Tick += delegate { FinishListening("setupRetry", RetryFor(listenKind)); };
    }

    internal static RecognizerInfo GermanRecognizer()
    {
        // Picks the first installed recognizer whose culture language is German. Any enumeration
        // failure yields null, which Handle reports in speechStatus and Listen turns into an error
        // event.
        try { foreach (RecognizerInfo item in SpeechRecognitionEngine.InstalledRecognizers()) if (item.Culture.TwoLetterISOLanguageName == "de") return item; }
        catch (Exception) { }
        return null;
    }

    public bool Handle(string message)
    {
        if (disposed || message == null) return false;
        // The reply's first field is always 0, and the second is 1 only when a German recognizer
        // was found.
        if (message == "speechStatus") { post("speechStatus:0," + (recognizer == null ? "0" : "1")); return true; }
        if (message == "setupStop" || message == "cancelListen") { StopListening(); return true; }
        if (message.StartsWith("setupAudio:", StringComparison.Ordinal)) { FeedAudio(message); return true; }
        if (message.StartsWith("setupAudioEnd:", StringComparison.Ordinal))
        {
            // 14 is the length of the setupAudioEnd: prefix, and 78 allows an id of up to 64
            // characters. Complete lets Read drain the remaining audio and then end the stream, so
            // the engine can finish.
            if (message.Length <= 78 &&
                message.Substring(14) == listenId && streamedInput != null) streamedInput.Complete();
            return true;
        }
        if (!message.StartsWith("setupListen:", StringComparison.Ordinal)) return false;
        if (message.Length > 160) return true;
        // Example: setupListen:a1:voice splits into three parts and uses the microphone, while
        // setupListen:a1:voice:stream has a fourth part and uses streamed audio; the kind itself
        // is checked later in Listen.
        string[] parts = message.Split(new[] { ':' }, 4);
        if ((parts.Length != 3 && parts.Length != 4) ||
            !Regex.IsMatch(parts[1], @"\A[A-Za-z0-9_-]{1,64}\z") ||
            (parts.Length == 4 && parts[3] != "stream")) return true;
        StopListening();
        if (parts.Length == 4)
        {
            PcmInputStream input = streamedInput = new PcmInputStream();
            Listen(parts[1], parts[2], delegate(SpeechRecognitionEngine engine) {
                engine.SetInputToAudioStream(input,
                    new SpeechAudioFormatInfo(16000, AudioBitsPerSample.Sixteen, AudioChannel.Mono)); });
        }
        else Listen(parts[1], parts[2], delegate(SpeechRecognitionEngine engine) {
            engine.SetInputToDefaultAudioDevice(); });
        return true;
    }

    // A chunk of at most 3200 bytes encodes to at most 4268 base64 characters.
    void FeedAudio(string message)
    {
        // 11 is the length of the setupAudio: prefix, so the separator must follow an id of 1 to
        // 64 characters. A missing separator gives -1 and the message is ignored, as is any id
        // other than the active one.
        int separator = message.IndexOf(':', 11);
        if (separator <= 11 || separator - 11 > 64 ||
            streamedInput == null || message.Substring(11, separator - 11) != listenId) return;
        int encodedLength = message.Length - separator - 1;
        if (encodedLength == 0 || encodedLength > 4268)
        {
            FinishListening("setupListenError", "Die Mikrofonaufnahme ist ungültig. Starte sie bitte erneut.");
            return;
        }
        byte[] block;
        try { block = Convert.FromBase64String(message.Substring(separator + 1)); }
        catch (FormatException) { FinishListening("setupListenError", "Die Mikrofonaufnahme wurde unterbrochen. Starte sie bitte erneut."); return; }
        // A refused chunk ends the listen with an error. Chunks are refused for an odd length,
        // more than 3200 bytes, no ring space, the total cap being reached, or input already
        // completed.
        if (!streamedInput.TryAppend(block))
            FinishListening("setupListenError", "Die Mikrofonaufnahme konnte nicht rechtzeitig verarbeitet werden. Starte sie bitte erneut.");
    }

    static Grammar ChoicesGrammar(string kind, CultureInfo culture)
    {
        Choices options = new Choices();
        GrammarBuilder builder = new GrammarBuilder { Culture = culture };
        if (kind == "confirm")
        {
            AddAnswer(options, "yes", "ja", "stimmt", "genau", "richtig", "korrekt", "passt",
                "das stimmt", "das ist richtig", "so ist es", "ja genau", "ja richtig", "ja das stimmt",
                "ja bitte", "ja das ist richtig");
            AddAnswer(options, "no", "nein", "nee", "falsch", "stimmt nicht", "das stimmt nicht",
                "nicht ganz", "das ist falsch", "noch einmal", "nochmal", "noch mal", "bitte noch einmal",
                "bitte nochmal", "nein bitte", "nein das stimmt nicht", "nein noch einmal", "nein noch mal",
                "nein nochmal");
            // Confirm answers return here without the optional wording before and after, so only
            // the bare phrases match.
            builder.Append(options); return new Grammar(builder);
        }
        if (kind == "voice")
        {
            AddAnswer(options, "nuri", "weiblich", "weibliche", "eine weibliche", "die weibliche",
                "weibliche Stimme", "eine weibliche Stimme", "die weibliche Stimme",
                "mit einer weiblichen Stimme", "eine Frau", "Frauenstimme", "eine Frauenstimme",
                "die Frauenstimme", "Nuri", "die Stimme von Nuri", "Nuri die weibliche Stimme",
                "die erste Stimme");
            AddAnswer(options, "flitz", "männlich", "männliche", "eine männliche", "die männliche",
                "männliche Stimme", "eine männliche Stimme", "die männliche Stimme",
                "mit einer männlichen Stimme", "ein Mann", "einen Mann", "Männerstimme",
                "eine Männerstimme", "die Männerstimme", "Flitz", "die Stimme von Flitz",
                "Flitz die männliche Stimme", "die zweite Stimme");
        }
        else
        {
            // Every kind other than confirm and voice gets the style choices; Listen lets only
            // style reach this branch.
            AddAnswer(options, "listen", "zuhören", "erst zuhören", "erst einmal zuhören",
                "erst mal zuhören", "einfach zuhören", "einfach nur zuhören", "nur zuhören",
                "hör mir zu", "hör mir einfach zu", "dass du mir zuhörst",
                "dass du mir erst einmal zuhörst", "zuhören und verstehen");
            AddAnswer(options, "explore", "nachdenken", "gemeinsam nachdenken", "zusammen nachdenken",
                "lass uns gemeinsam nachdenken", "lass uns zusammen nachdenken", "mit dir nachdenken",
                "mit dir gemeinsam nachdenken", "gemeinsam überlegen", "zusammen überlegen",
                "gemeinsam darüber nachdenken");
        }
        // Optional choice/politeness wording may surround the option; the inner values remain semantics.
        builder.Append(new Choices("ich möchte", "ich möchte lieber", "ich wähle", "ich nehme",
            "ich nehme lieber", "ich würde gerne", "ich hätte gern", "ich hätte gerne",
            "ich entscheide mich für", "am liebsten", "lieber", "bitte"), 0, 1);
        builder.Append(options);
        builder.Append(new Choices("bitte", "danke", "gefällt mir besser", "wäre gut", "klingt gut"), 0, 1);
        return new Grammar(builder);
    }
    /// <summary>
    /// Wraps the phrase list in a SemanticResultValue, so any of the phrases yields value as the
    /// result's semantic value, which Heard reads with a string cast.
    /// </summary>
    static void AddAnswer(Choices options, string value, params string[] phrases)
    {
        options.Add(new SemanticResultValue(new Choices(phrases).ToGrammarBuilder(), value).ToGrammarBuilder());
    }

    /// <summary>
    /// Matches an optional greeting and an introduction such as ich heiße, mein Name ist or nenn
    /// mich, plus fillers like einfach. The call group marks du kannst or darfst mich, and
    /// ExtractName then removes that form's trailing verb.
    /// </summary>
    static readonly Regex NameIntroduction = new Regex(@"\A(?:(?:hallo|hi|also)[\s,]+)?(?:ich (?:hei(?:ß|ss)e?|bin)|mein (?:vor)?name (?:ist|lautet)|(?:bitte )?nenn(?:e)? mich|(?<call>du (?:kannst|darfst) mich))\b[\s,:]*(?:(?:einfach|bitte|gerne?)\s+)?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    void Listen(string id, string kind, Action<SpeechRecognitionEngine> selectInput)
    {
        // The id and kind are set before any check, so every early error still posts through
        // FinishListening under this id.
        listenId = id; listenKind = kind;
        if (recognizer == null) { FinishListening("setupListenError", "Windows findet keine deutsche Spracherkennung. Installiere das deutsche Sprachpaket mit Spracherkennung und starte OS1 erneut."); return; }
        if (kind != "name" && kind != "voice" && kind != "style" && kind != "confirm")
        { FinishListening("setupListenError", "Diese Frage kann nicht per Mikrofon beantwortet werden."); return; }
        try
        {
            listener = new SpeechRecognitionEngine(recognizer);
            // Waits 8 s for speech to start and allows 6 s of unrecognised speech. Recognition
            // then ends after 650 ms of silence, or after 1.2 s when the input is ambiguous.
            listener.InitialSilenceTimeout = TimeSpan.FromSeconds(8);
            listener.BabbleTimeout = TimeSpan.FromSeconds(6);
            listener.EndSilenceTimeout = TimeSpan.FromMilliseconds(650);
            listener.EndSilenceTimeoutAmbiguous = TimeSpan.FromMilliseconds(1200);
            if (kind == "name") LoadNameGrammars();
            else listener.LoadGrammar(ChoicesGrammar(kind, recognizer.Culture));
        }
        catch (Exception) { FinishListening("setupListenError", "Die deutsche Windows-Spracherkennung konnte nicht starten. Prüfe das installierte Sprachpaket."); return; }
        try
        {
            // The handler is attached before RecognizeAsync so that a fast completion is not
            // missed, and setupListening is posted only after every step has succeeded.
            selectInput(listener);
            listener.RecognizeCompleted += Heard;
            listener.RecognizeAsync(RecognizeMode.Single);
            listenLimit.Start();
            post("setupListening:" + id);
        }
        catch (Exception error) { FinishListening("setupListenError", MicrophoneError(error)); }
    }

    internal static string MicrophoneError(Exception error)
    {
        // Walks the inner-exception chain; an UnauthorizedAccessException or the access-denied
        // HRESULT anywhere in it selects the privacy-settings message.
        for (Exception item = error; item != null; item = item.InnerException)
            if (item is UnauthorizedAccessException || item.HResult == unchecked((int)0x80070005))
                return "Windows verweigert den Mikrofonzugriff. Erlaube Desktop-Apps das Mikrofon in den Windows-Datenschutzeinstellungen.";
        return "OS1 kann die Mikrofonaufnahme nicht verwenden. Prüfe dein gewähltes Eingabegerät und den Mikrofonzugriff in Windows.";
    }

    static string RetryFor(string kind)
    {
        switch (kind)
        {
            case "voice": return "Sag bitte weiblich oder männlich.";
            case "style": return "Sag bitte zuhören oder nachdenken.";
            case "confirm": return "Sag bitte Ja, wenn der Name stimmt, oder Nein für einen neuen Versuch.";
            default: return "Sag bitte noch einmal den Namen, mit dem ich dich ansprechen soll.";
        }
    }

    static string ExtractName(string text)
    {
        // Strip a leading introduction such as "ich heiße" before taking the name.
        string candidate = Regex.Replace(text.Trim(), @"\s+", " ").TrimEnd('.', '!', '?').Trim();
        // Example: "Hallo, ich heiße Alex." loses its period, the regex removes "Hallo, ich heiße
        // " and leaves Alex; "du kannst mich Alex nennen" also drops the trailing nennen. Results
        // that are empty or longer than 40 characters become null and lead to a retry.
        Match identity = NameIntroduction.Match(candidate);
        if (identity.Success)
        {
            candidate = candidate.Substring(identity.Length).Trim();
            if (identity.Groups["call"].Success) candidate = Regex.Replace(candidate, @"\s+(?:nennen|ansprechen)\z",
                "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        // Remove only guillemets/quotation marks as whole boundaries.
        candidate = candidate.Trim('„', '“', '”', '"', '«', '»').Trim();
        if (candidate.Length <= 0 || candidate.Length > 40)
            return null;
        return candidate;
    }

    /// <summary>
    /// BeginInvoke throws InvalidOperationException when the control has no window handle, and such
    /// a completion is then dropped.
    /// </summary>
    void Heard(object sender, RecognizeCompletedEventArgs args)
    {
        // The recogniser may complete on a background thread; never call UI/page APIs there.
        try { ui.BeginInvoke(new Action(delegate {
            // Completions from an engine that was already stopped or replaced are dropped by
            // comparing the sender with the current listener.
            if (disposed || sender != listener) return;
            if (args.Error != null) { FinishListening("setupListenError", MicrophoneError(args.Error)); return; }
            if (args.Cancelled) { FinishListening("setupListenError", "Die Aufnahme wurde unterbrochen. Versuch es bitte noch einmal."); return; }
            RecognitionResult result = args.Result;
            // A null result means nothing matched; the retry text gains the nothing-heard prefix
            // only when the initial-silence timeout fired.
            if (result == null) { FinishListening("setupRetry", args.InitialSilenceTimeout ? "Ich habe nichts gehört. " + RetryFor(listenKind) : RetryFor(listenKind)); return; }
            string answer = listenKind == "name" ? ExtractName(result.Text) :
                result.Semantics.Value as string;
            // Choice answers need a confidence of at least 0.45, while name answers are accepted
            // at any confidence as long as ExtractName returns a name.
            if (answer == null || (listenKind != "name" && result.Confidence < 0.45f))
            { FinishListening("setupRetry", RetryFor(listenKind)); return; }
            FinishListening("setupHeard", answer);
        })); } catch (InvalidOperationException) { }
    }

    // Free dictation plus an introduction phrase followed by dictation.
    void LoadNameGrammars()
    {
        // Plain dictation is loaded first. If the introduction grammar fails to load, the error is
        // swallowed and dictation alone still serves, with ExtractName stripping any introduction
        // from the text.
        listener.LoadGrammar(new DictationGrammar());
        GrammarBuilder introduction = new GrammarBuilder { Culture = recognizer.Culture };
        introduction.Append(new Choices("ich heiße", "ich bin", "mein Name ist",
            "mein Vorname ist", "nenn mich", "nenne mich", "nenn mich bitte", "bitte nenn mich",
            "nenn mich einfach", "du kannst mich", "du darfst mich"));
        introduction.AppendDictation();
        try { listener.LoadGrammar(new Grammar(introduction)); } catch (Exception) { }
    }

    void FinishListening(string eventType, string value)
    {
        // The id is copied before StopListening clears it. With no active id nothing is posted, so
        // a late timer tick or a second failure stays silent.
        string current = listenId; StopListening();
        if (current != null) post(eventType + ":" + current + ":" + value);
    }

    void StopListening()
    {
        listenLimit.Stop(); listenId = null; listenKind = null;
        SpeechRecognitionEngine current = listener; listener = null;
        PcmInputStream currentInput = streamedInput; streamedInput = null;
        // Disposing the stream first wakes a Read blocked on it so that it returns 0. Heard is
        // unsubscribed before cancelling, so the cancelled completion is not reported, and both
        // engine calls ignore failures.
        if (currentInput != null) currentInput.Dispose();
        if (current == null) return;
        current.RecognizeCompleted -= Heard;
        try { current.RecognizeAsyncCancel(); } catch (Exception) { }
        try { current.Dispose(); } catch (Exception) { }
    }

    public void Dispose()
    {
        if (disposed) return; disposed = true; StopListening(); listenLimit.Dispose();
    }
}
