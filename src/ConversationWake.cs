using System;
using System.Speech.Recognition;
using System.Speech.Recognition.SrgsGrammar;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// Listens on the default microphone during a talk pause for the assistant's stored name; hearing
// it lifts the pause, as the Character text promises.
internal sealed class ConversationWake : IDisposable
{
    readonly Control ui;
    readonly Action<string> post;
    readonly Os1Identity identity;
    readonly RecognizerInfo recognizer;
    SpeechRecognitionEngine listener;
    string wakeId;
    bool disposed;

    public ConversationWake(Control ui, Action<string> post) : this(ui, post, new Os1Identity()) { }

    internal ConversationWake(Control ui, Action<string> post, Os1Identity identity)
    {
        this.ui = ui; this.post = post; this.identity = identity; recognizer = SetupSpeech.GermanRecognizer();
    }

    public bool Handle(string message)
    {
        if (disposed || message == null) return false;
        if (message == "wakeStop") { StopListening(); return true; }
        if (!message.StartsWith("wakeListen:", StringComparison.Ordinal)) return false;
        string[] parts = message.Split(':');
        if (parts.Length != 3 || !Regex.IsMatch(parts[1], @"\A[A-Za-z0-9_-]{1,64}\z") ||
            (parts[2] != "nuri" && parts[2] != "flitz")) return true;
        // A new request replaces any earlier one.
        StopListening();
        wakeId = parts[1];
        if (recognizer == null) { Fail("Windows findet keine deutsche Spracherkennung. Installiere das deutsche Sprachpaket mit Spracherkennung und starte OS1 erneut."); return true; }
        string name = identity.GetName(parts[2]);
        if (name == null) { Fail("Es ist noch kein Name gespeichert, auf den ich hören kann. Wähle Fortsetzen."); return true; }
        try
        {
            listener = new SpeechRecognitionEngine(recognizer);
            // The grammar is the name alone; where SAPI knows its phones, they are its pronunciation.
            SrgsToken token = new SrgsToken(name);
            string phones = WakePronunciation.ForName(name, recognizer.Culture);
            if (phones != null) token.Pronunciation = phones;
            listener.LoadGrammar(new Grammar(new SrgsDocument(new SrgsRule("name", token))
                { Culture = recognizer.Culture, PhoneticAlphabet = SrgsPhoneticAlphabet.Sapi }));
            listener.SetInputToDefaultAudioDevice();
            listener.RecognizeCompleted += Heard;
            listener.RecognizeAsync(RecognizeMode.Single);
            post("wakeListening:" + wakeId);
        }
        catch (Exception error) { Fail(SetupSpeech.MicrophoneError(error)); }
        return true;
    }

    void Heard(object sender, RecognizeCompletedEventArgs args)
    {
        // The recogniser may complete on a background thread; never call UI/page APIs there.
        try { ui.BeginInvoke(new Action(delegate {
            if (disposed || sender != listener) return;
            if (args.Error != null) { Fail(SetupSpeech.MicrophoneError(args.Error)); return; }
            // The same confidence floor as SetupSpeech's choice answers.
            if (args.Result != null && args.Result.Confidence >= 0.45f)
            {
                string id = wakeId; StopListening(); post("wakeHeard:" + id); return;
            }
            // Silence or anything but the name: listen again.
            try { listener.RecognizeAsync(RecognizeMode.Single); }
            catch (Exception error) { Fail(SetupSpeech.MicrophoneError(error)); }
        })); } catch (InvalidOperationException) { }
    }

    void Fail(string text)
    {
        string id = wakeId; StopListening();
        post("wakeError:" + id + ":" + text);
    }

    void StopListening()
    {
        wakeId = null;
        SpeechRecognitionEngine current = listener; listener = null;
        if (current == null) return;
        // Unhooking before cancelling keeps the cancel from being taken as a completion.
        current.RecognizeCompleted -= Heard;
        try { current.RecognizeAsyncCancel(); } catch (Exception) { }
        try { current.Dispose(); } catch (Exception) { }
    }

    public void Dispose()
    {
        if (disposed) return; disposed = true; StopListening();
    }
}
