/*
 * Runs SetupVoice, both directly and as LiveBridge creates it, against FakeClip, which answers
 * session messages with a sine-wave clip and a transcript. The tests check that a prompt comes
 * back as WAV audio posted under its request id, and that a repeated request reuses the cached
 * clip. They also check that a welcome stores the catalog name the model spoke, and that bad
 * names, a missing key and quiet clips end in error posts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// Plays the voice model's side of SetupVoice's clip protocol: it speaks the text between « and »,
/// with [Name] taken from the user item's name or, for self-naming, its first candidate other than
/// the previous name.
/// </summary>
sealed class FakeClip : SetupVoice.IConnection
{
    /// <summary>
    /// MaxJsonLength is raised so the large base64 audio messages can be parsed and written.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4000000 };
    /// <summary>
    /// Counts OpenAsync calls across every FakeClip; a test compares the count before and after to
    /// see whether a new connection was opened.
    /// </summary>
    internal static int Opened;
    /// <summary>
    /// Server events wait here until ReceiveAsync hands them out one at a time.
    /// </summary>
    readonly BlockingCollection<string> events = new BlockingCollection<string>();
    readonly short loudness;
    readonly bool waitForCue;
    /// <summary>
    /// Holds the JSON read from the user context item at session start; it stays null until then.
    /// </summary>
    IDictionary<string, object> names;
    /// <summary>
    /// With waitForCue set, the text to speak is held here until input audio with a nonzero byte
    /// arrives.
    /// </summary>
    string unspoken;
    /// <summary>
    /// Keeps every message sent so tests can search the prompt text.
    /// </summary>
    internal readonly List<string> Sent = new List<string>();
    /// <summary>
    /// The name put into the most recent commentary.
    /// </summary>
    internal string Named;

    internal FakeClip(short loudness = 8000, bool waitForCue = false) { this.loudness = loudness; this.waitForCue = waitForCue; }

    public Task OpenAsync(string key, CancellationToken token) { Interlocked.Increment(ref Opened); return Task.FromResult(0); }

    public Task SendAsync(string json, CancellationToken token)
    {
        var message = (IDictionary<string, object>)Json.DeserializeObject(json);
        lock (Sent) Sent.Add(json);
        switch ((string)message["type"])
        {
            case "session.start":
                // Only items with role user are read; the text of their first content part is
                // itself JSON holding either name, or candidates and previousName.
                foreach (IDictionary<string, object> item in (object[])((IDictionary<string, object>)message["audio"])["context"])
                    if ((string)item["role"] == "user")
                        names = (IDictionary<string, object>)Json.DeserializeObject((string)((IDictionary<string, object>)((object[])item["content"])[0])["text"]);
                events.Add("{\"type\":\"session.started\"}");
                break;
            case "session.commentary.append":
                Named = Name();
                // The lazy match takes the first «…» span only; with no span, the text is empty.
                string text = Regex.Match((string)message["text"], "«(.*?)»").Groups[1].Value.Replace("[Name]", Named);
                if (waitForCue) unspoken = text; else Speak(text);
                break;
            case "session.input_audio.append":
                // The model stays silent until the read cue is fed as input audio.
                if (unspoken != null && Convert.FromBase64String((string)message["audio"]).Any(b => b != 0)) { Speak(unspoken); unspoken = null; }
                break;
            case "session.close":
                events.Add("{\"type\":\"session.closed\"}");
                break;
        }
        return Task.FromResult(0);
    }

    string Name()
    {
        // Without session context, the literal [Name] is left in the text.
        if (names == null) return "[Name]";
        object candidates;
        if (names.TryGetValue("candidates", out candidates))
            return ((object[])candidates).Cast<string>().First(name => name != names["previousName"] as string);
        return (string)names["name"];
    }

    void Speak(string text)
    {
        // 24000 bytes hold 12000 16-bit samples of a sine wave whose peak is loudness.
        byte[] pcm = new byte[24000];
        for (int i = 0; i < pcm.Length / 2; i++) BitConverter.GetBytes((short)(loudness * Math.Sin(i * 0.1))).CopyTo(pcm, i * 2);
        // A quiet clip still has one audible click, so the recording ends without waiting for its limit.
        if (loudness < 180) BitConverter.GetBytes((short)200).CopyTo(pcm, 0);
        // The audio delta is queued before the transcript delta.
        events.Add(Json.Serialize(new { type = "session.output_audio.delta", delta = Convert.ToBase64String(pcm) }));
        events.Add(Json.Serialize(new { type = "session.output_transcript.delta", delta = text }));
    }

    /// <summary>
    /// Take blocks until an event is queued or the token is cancelled.
    /// </summary>
    public Task<string> ReceiveAsync(CancellationToken token) { return Task.Run(() => events.Take(token), token); }
    public void Dispose() { }
}

public class VoiceTests
{
    [Fact]
    public void PromptIsRenderedAsWavPostedOnTheUiThreadAndCached()
    {
        var clip = new FakeClip(waitForCue: true);
        using (var bridge = Ui.Run(() => new Bridge(owner: Ui.Control)))
        {
            // LiveBridge makes SetupVoice as the window does; only its connection is the fake model.
            const BindingFlags Field = BindingFlags.NonPublic | BindingFlags.Instance;
            // Reads the bridge's private setupVoice field and swaps its makeConnection factory, so
            // every connection it opens is this clip.
            object voice = typeof(LiveBridge).GetField("setupVoice", Field).GetValue(bridge.Live);
            typeof(SetupVoice).GetField("makeConnection", Field).SetValue(voice, (Func<SetupVoice.IConnection>)(() => clip));
            int opened = FakeClip.Opened;
            Ui.Run(() => bridge.Send("voiceRead:1:voice"));
            // Substring(13) removes "voiceAudio:1:" and leaves the base64 WAV; Take waits up to 30
            // seconds.
            string audio = bridge.Posts.Take("voiceAudio:1:", 30000).Substring(13);
            byte[] wave = Convert.FromBase64String(audio);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(wave, 0, 4));
            // A standard RIFF WAVE header holds the sample rate at byte 24, so the clip is written
            // at 24000 Hz.
            Assert.Equal(24000, BitConverter.ToInt32(wave, 24));
            Assert.Contains("«Welche Stimme möchtest du hören?", string.Join("\n", clip.Sent));
            Ui.Run(() => bridge.Send("voiceRead:2:voice"));
            Assert.Equal("voiceAudio:2:" + audio, bridge.Posts.Take("voiceAudio:2:"));
            // The second read returns the same bytes while only one connection was opened, so it
            // came from the cache.
            Assert.Equal(opened + 1, FakeClip.Opened);
        }
    }

    [Fact]
    public void WelcomeStoresTheCatalogNameTheModelChose()
    {
        var posts = new Posts();
        using (var scratch = new Scratch())
        {
            var identity = new Os1Identity(scratch["identity.json"]);
            var voice = new SetupVoice(posts.Add, () => new FakeClip(), () => new byte[2], identity);
            Assert.True(voice.Handle("voiceRead:1:welcome-nuri", "sk-test"));
            // Substring(16) removes "voiceIdentity:1:" and leaves the name the clip chose from the
            // candidates.
            string name = posts.Take("voiceIdentity:1:", 30000).Substring(16);
            posts.Take("voiceAudio:1:");
            Assert.Equal(name, identity.GetName("nuri"));
            // The chosen name is stored for nuri and marked as coming from the catalog.
            Assert.True(identity.IsFromCatalog("nuri"));
            voice.Dispose();
        }
    }

    [Fact]
    public void ConfirmationNamesAndQuietClipsAreChecked()
    {
        var posts = new Posts();
        // The first clip is normal; the second has a peak of 60 and only one click of 200.
        var clips = new Queue<FakeClip>(new[] { new FakeClip(), new FakeClip(loudness: 60) });
        var voice = new SetupVoice(posts.Add, () => clips.Dequeue(), () => new byte[2], null);
        Assert.True(voice.Handle("voiceRead:1:confirm:42", "sk-test"));
        // "42" is refused as a name before any connection opens, so no clip is dequeued yet.
        Assert.Equal("voiceError:1:Den Namen konnte ich nicht sicher vorlesen. Sag ihn bitte noch einmal.", posts.Take("voiceError:"));
        Assert.True(voice.Handle("voiceRead:2:confirm:Anna-Lena  O'Neil", null));
        // A missing API key fails before a connection too, so the first clip is still next.
        Assert.Equal("voiceError:2:Hinterlege einen OpenAI-API-Schlüssel für die gesprochene Einrichtung.", posts.Take("voiceError:"));
        var first = clips.Peek();
        Assert.True(voice.Handle("voiceRead:3:confirm:Anna-Lena  O'Neil", "sk-test"));
        posts.Take("voiceAudio:3:", 30000);
        // The double space in the name is collapsed before it is spoken.
        Assert.Equal("Anna-Lena O'Neil", first.Named);
        Assert.True(voice.Handle("voiceRead:4:confirm:Bo", "sk-test"));
        // The quiet second clip ends in the too-quiet error.
        Assert.Equal("voiceError:4:Die Sprachaufnahme war zu leise. Versuche es noch einmal.", posts.Take("voiceError:", 30000));
        Assert.True(voice.Handle("voiceRead:5:unknown", "sk-test"));
        Assert.False(voice.Handle("liveStatus", "sk-test"));
        // The unknown kind is claimed but posts nothing, and liveStatus is not claimed.
        Assert.False(posts.Any("voice"));
        voice.Dispose();
    }
}
