/*
 * Drives SetupSpeech and ConversationWake through their text message protocol. Each request
 * carries an id, and every reply posted back through the posts callback repeats that id after a
 * prefix such as setupHeard, setupRetry or setupListenError. Construction, Handle and Dispose run
 * on the UI thread via Ui.Run. Results arrive later and are collected by Posts.Take, which waits
 * for a post with the given prefix.
 */
using System;
using Xunit;

public class SpeechTests
{
    /// <summary>
    /// The handler is built on the UI thread with Ui.Control, and every reply it posts goes into
    /// the Posts collector.
    /// </summary>
    static SetupSpeech Speech(Posts posts) { return Ui.Run(() => new SetupSpeech(Ui.Control, posts.Add)); }
    /// <summary>
    /// Handle must return true, meaning this handler claimed the message.
    /// </summary>
    static void Send(SetupSpeech speech, string message) { Ui.Run(() => Assert.True(speech.Handle(message))); }

    [Fact]
    public void SpokenVoiceAnswerIsHeard()
    {
        var posts = new Posts();
        using (new Speaker("weiblich"))
        {
            var speech = Speech(posts);
            Send(speech, "speechStatus");
            Assert.Equal("speechStatus:0,1", posts.Take("speechStatus:"));
            Send(speech, "setupListen:a1:voice");
            posts.Take("setupListening:a1");
            // The spoken answer "weiblich" is reported as the voice key nuri, not as the words
            // heard.
            Assert.Equal("setupHeard:a1:nuri", posts.Take("setupHeard:"));
            Ui.Run(speech.Dispose);
        }
    }

    [Fact]
    public void GrammarsTakeTheirPhrasesOnly()
    {
        var posts = new Posts();
        using (var speaker = new Speaker("ja bitte", "bitte ja", "ich nehme lieber die männliche Stimme bitte",
            "lass uns gemeinsam nachdenken danke", "ich heiße Anna Lena", "du kannst mich Max nennen"))
        {
            var speech = Speech(posts);
            Send(speech, "setupListen:c1:confirm");
            Assert.Equal("setupHeard:c1:yes", posts.Take("setupHeard:"));
            // Confirm answers take no optional words around them.
            Send(speech, "setupListen:c2:confirm");
            Assert.Equal("setupRetry:c2:Sag bitte Ja, wenn der Name stimmt, oder Nein für einen neuen Versuch.", posts.Take("setupRetry:"));
            Send(speech, "setupListen:v1:voice");
            // The key is found inside a longer sentence: asking for the male voice comes back as
            // flitz.
            Assert.Equal("setupHeard:v1:flitz", posts.Take("setupHeard:"));
            Send(speech, "setupListen:s1:style");
            // A sentence about thinking together maps to the style key explore.
            Assert.Equal("setupHeard:s1:explore", posts.Take("setupHeard:"));
            Send(speech, "setupListen:n1:name");
            // A two-part name after "ich heiße" keeps both words and the space.
            Assert.Equal("setupHeard:n1:Anna Lena", posts.Take("setupHeard:"));
            Send(speech, "setupListen:n2:name");
            // A different sentence frame around the name still yields just Max.
            Assert.Equal("setupHeard:n2:Max", posts.Take("setupHeard:"));
            Send(speech, "setupListen:x1:weather");
            // An unknown answer kind is claimed, but it ends in an error instead of a listen.
            Assert.StartsWith("setupListenError:x1:", posts.Take("setupListenError:"));
            Ui.Run(speech.Dispose);
        }
    }

    [Fact]
    public void StreamedAudioIsCheckedChunkByChunk()
    {
        var posts = new Posts();
        using (var speaker = new Speaker())
        {
            var speech = Speech(posts);
            string chunk = Convert.ToBase64String(new byte[3200]);
            Send(speech, "setupListen:p1:confirm:stream");
            posts.Take("setupListening:p1");
            Send(speech, "setupAudio:p1:" + chunk);
            // After a valid 3200-byte chunk of silence, a chunk that is not base64 ends the listen
            // with the interruption error.
            Send(speech, "setupAudio:p1:not*base64");
            Assert.StartsWith("setupListenError:p1:Die Mikrofonaufnahme wurde unterbrochen.", posts.Take("setupListenError:"));
            Send(speech, "setupListen:p2:confirm:stream");
            posts.Take("setupListening:p2");
            // 3202 bytes are refused as an invalid recording, not as an interruption.
            Send(speech, "setupAudio:p2:" + Convert.ToBase64String(new byte[3202]));
            Assert.StartsWith("setupListenError:p2:Die Mikrofonaufnahme ist ungültig.", posts.Take("setupListenError:"));
            // Audio is read to its end before the answer is heard.
            Send(speech, "setupListen:p3:confirm:stream");
            posts.Take("setupListening:p3");
            Send(speech, "setupAudio:p3:" + chunk);
            // Audio addressed to another id is claimed but does not feed p3.
            Send(speech, "setupAudio:other:" + chunk);
            speaker.Say("nein");
            System.Threading.Thread.Sleep(300);
            // The phrase has been spoken, but nothing is heard while p3's stream is still open;
            // setupAudioEnd below closes it.
            Assert.False(posts.Any("setupHeard:"));
            Send(speech, "setupAudioEnd:p3");
            Assert.Equal("setupHeard:p3:no", posts.Take("setupHeard:"));
            Ui.Run(speech.Dispose);
        }
    }

    [Fact]
    public void SilenceAsksAgain()
    {
        var posts = new Posts();
        using (new Speaker())
        {
            var speech = Speech(posts);
            Send(speech, "setupListen:q1:style");
            // With nothing spoken, the style listen runs out and posts a retry prompt; Take waits
            // up to 20 seconds for it.
            Assert.Equal("setupRetry:q1:Ich habe nichts gehört. Sag bitte zuhören oder nachdenken.", posts.Take("setupRetry:", 20000));
            Ui.Run(speech.Dispose);
        }
    }

    [Fact]
    public void WakeHearsTheStoredNameOnly()
    {
        var posts = new Posts();
        using (var scratch = new Scratch())
        using (new Speaker("guten Morgen", "Ali"))
        {
            var identity = new Os1Identity(scratch["identity.json"]);
            var wake = Ui.Run(() => new ConversationWake(Ui.Control, posts.Add, identity));
            Ui.Run(() => Assert.True(wake.Handle("wakeListen:w1:flitz")));
            // No name is stored for flitz, so the wake listen fails at once.
            Assert.StartsWith("wakeError:w1:", posts.Take("wakeError:"));
            identity.Remember("nuri", "Ali");
            Ui.Run(() => Assert.True(wake.Handle("wakeListen:w2:nuri")));
            posts.Take("wakeListening:w2");
            // Once nuri's name is remembered, the listen reports wakeHeard.
            Assert.Equal("wakeHeard:w2", posts.Take("wakeHeard:"));
            // Messages meant for other handlers return false so the caller can pass them on.
            Ui.Run(() => Assert.False(wake.Handle("liveStatus")));
            Ui.Run(wake.Dispose);
        }
    }
}
