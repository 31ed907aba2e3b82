/*
 * Exercises LiveBridge through the prefixed text messages it handles and the messages it posts
 * back. The Bridge fixture connects the bridge to fake HTTP handlers that record each request
 * body, to a close callback that only records session ids, and to identity, history and companion
 * stores in a scratch folder. Each test sends a message, then takes the reply it expects by
 * prefix. Posts.Take waits up to 15 seconds, so a reply that never comes fails with the unread
 * posts listed. Later asserts index the recorded requests in order, so the number and order of
 * offers in a test matter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>LiveBridge with fake OpenAI endpoints and its stores in a temporary folder.</summary>
sealed class Bridge : IDisposable
{
    /// <summary>
    /// The backslashes are escaped because Offer pastes this into a JSON string: the C# text holds
    /// each \r\n as four characters, and JSON parsing in the bridge turns them back into CR LF,
    /// giving one audio section.
    /// </summary>
    internal const string Sdp = "v=0\\r\\no=- 1 2 IN IP4 127.0.0.1\\r\\ns=-\\r\\nt=0 0\\r\\nm=audio 9 UDP/TLS/RTP/SAVPF 111\\r\\na=sendrecv\\r\\n";
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    internal readonly Posts Posts = new Posts();
    internal readonly Scratch Scratch = new Scratch();
    internal readonly List<string> Closed = new List<string>();
    internal readonly FakeHttp Http, Review;
    internal readonly Os1Identity Identity;
    internal readonly Os1ConversationMemory Memory;
    internal readonly Os1CompanionMemory Companion;
    internal readonly LiveBridge Live;
    /// <summary>
    /// Counts session-creation requests. Interlocked.Increment numbers them from 1, so the first
    /// offer's session is sess_1, as OfferIsAnsweredAndEndCloses expects in the close list.
    /// </summary>
    int sessions;

    /// <param name="owner">The window's place: posts that come off its thread are marked "offUiThread:".</param>
    internal Bridge(string issue = "none", string approach = "continue", string brevity = "normal", System.Windows.Forms.Control owner = null)
    {
        // Puts the key in OPENAI_API_KEY and has LiveBridge capture it before any offer; the tests
        // expect it back as the bearer token of each session request.
        Keys.Capture("sk-test");
        Identity = new Os1Identity(Scratch["identity.json"]);
        // Binds voice nuri, the voice every Offer names, to the assistant name Ali, which the
        // tests expect in the answer and in the session request.
        Identity.Remember("nuri", "Ali");
        Memory = new Os1ConversationMemory(Scratch["memory"]);
        Companion = new Os1CompanionMemory(Scratch["companion"]);
        // Answers every request alike, whatever its URL or body: a new session id each time and a
        // JSON-escaped answer SDP that begins with v=0 and then the audio line.
        Http = new FakeHttp((request, body) => FakeHttp.Json("{\"session\":{\"id\":\"sess_" + Interlocked.Increment(ref sessions) +
            "\"},\"transport\":{\"type\":\"webrtc\",\"sdp\":\"v=0\\r\\nm=audio 9 UDP/TLS/RTP/SAVPF 111\\r\\na=sendrecv\\r\\n\"}}"));
        // Every review gets the verdict passed to the constructor, wrapped by ReviewTests.Reply in
        // the response shape ConversationReflection parses; the default none/continue/normal gives
        // no note, as OnlyAWellFormedReviewCounts shows.
        Review = new FakeHttp((request, body) => FakeHttp.Json(ReviewTests.Reply(Json.Serialize(new { issue, approach, brevity }))));
        // With an owner control, a post made off that control's thread gets the prefix
        // offUiThread:, so a Take for the plain prefix fails if the bridge posts from the wrong
        // thread; with no owner, messages pass unchanged.
        Action<string> post = message => Posts.Add(owner != null && owner.InvokeRequired ? "offUiThread:" + message : message);
        // The close callback records each session id under a lock, since it may run on another
        // thread, and always reports success, so tests can see which sessions were closed.
        Live = new LiveBridge(owner, post, Http, (session, key) => { lock (Closed) Closed.Add(session); return Task.FromResult(true); },
            Identity, new ConversationReflection(Review), Memory, Companion);
    }

    /// <summary>
    /// Fails the test when Handle returns false, that is when the bridge does not take the message.
    /// </summary>
    internal void Send(string message) { Assert.True(Live.Handle(message)); }

    internal static string Offer(string id, string extra = "")
    {
        // extra is spliced in before the closing brace, so it must begin with a comma: with extra
        // ,"openingContext":"manual" the object ends "style":"listen","openingContext":"manual"}.
        return "liveOffer:{\"id\":\"" + id + "\",\"sdp\":\"" + Sdp + "\",\"voice\":\"nuri\",\"name\":\"Anna\",\"style\":\"listen\"" + extra + "}";
    }

    internal static string History(params string[] turns)
    {
        // Roles alternate by index, starting with user: History(a, b, c) gives user a, assistant
        // b, user c, as a JSON array that callers paste into messages unquoted.
        return Json.Serialize(turns.Select((text, i) => new { role = i % 2 == 0 ? "user" : "assistant", text }).ToArray());
    }

    internal IDictionary<string, object> Answer(string offer)
    {
        Send(offer);
        // Cuts the 11-character prefix liveAnswer: and parses the rest; the answer comes from the
        // posts, not from the return value of Handle.
        return (IDictionary<string, object>)Json.DeserializeObject(Posts.Take("liveAnswer:").Substring(11));
    }

    internal void End(string id)
    {
        Send("liveEnd:" + id);
        // Waits for liveEnded with this id, so the next offer in a test is not refused because the
        // previous talk is still ending.
        Posts.Take("liveEnded:" + id);
    }

    internal IDictionary<string, object> CompanionRequest(string request)
    {
        Send("companionRequest:" + request);
        // Cuts the 15-character prefix companionState: before parsing.
        return (IDictionary<string, object>)Json.DeserializeObject(Posts.Take("companionState:").Substring(15));
    }

    /// <summary>Creates a profile that keeps history and facts; returns its id and generation.</summary>
    internal Tuple<string, int> Profile()
    {
        // The preferences change quotes generation 1, so creation is expected to start there. The
        // generation it returns, 2 as ProfileChangesNeedTheCurrentGeneration relies on, is the one
        // the next change of this profile must quote.
        var state = (IDictionary<string, object>)CompanionRequest("{\"id\":\"c1\",\"action\":\"create\",\"displayName\":\"Anna\"}")["state"];
        string id = (string)state["profileId"];
        state = (IDictionary<string, object>)CompanionRequest("{\"id\":\"c2\",\"action\":\"preferences\",\"profileId\":\"" + id +
            "\",\"generation\":1,\"keepHistory\":true,\"rememberFacts\":true,\"familiarity\":\"familiar\"}")["state"];
        return Tuple.Create(id, (int)state["generation"]);
    }

    /// <summary>
    /// Disposes the bridge before deleting the folder its stores write into.
    /// </summary>
    public void Dispose() { Live.Dispose(); Scratch.Dispose(); }
}

public class LiveBridgeTests
{
    [Fact]
    public void LiveStatusTellsWhetherAKeyIsSet()
    {
        using (var bridge = new Bridge())
        {
            // A value that is not a valid key is expected to be rejected on capture and removed
            // from the environment, which leaves the bridge without a key.
            Keys.Capture("not a key");
            Assert.Null(Environment.GetEnvironmentVariable("OPENAI_API_KEY"));
            bridge.Send("liveStatus");
            Assert.Equal("liveStatus:0", bridge.Posts.Take("liveStatus:"));
            bridge.Send(Bridge.Offer("t0"));
            // Without a key, an offer gets a liveError post instead of an answer.
            Assert.Contains("Hinterlege zuerst einen OpenAI-Projektschlüssel.", bridge.Posts.Take("liveError:"));
            // Spaces around a valid key do not make it invalid.
            Keys.Capture(" sk-test ");
            bridge.Send("liveStatus");
            Assert.Equal("liveStatus:1", bridge.Posts.Take("liveStatus:"));
        }
    }

    [Fact]
    public void OfferIsAnsweredAndEndCloses()
    {
        using (var bridge = new Bridge())
        {
            var answer = bridge.Answer(Bridge.Offer("t1", ",\"openingContext\":\"manual\""));
            Assert.Equal("t1", answer["id"]);
            Assert.Equal("Ali", answer["assistantName"]);
            // The answer SDP is the fake response's, decoded from its JSON string.
            Assert.StartsWith("v=0\r\nm=audio", (string)answer["sdp"]);
            // The offer names no profile, and the answer reports that this talk will not be
            // remembered.
            Assert.Equal(false, answer["rememberConversation"]);
            var request = bridge.Http.Requests[0].Key;
            // Session creation is expected at the public OpenAI URL, with the captured key as
            // bearer token.
            Assert.Equal("https://api.openai.com/v1/live/sessions", request.RequestUri.AbsoluteUri);
            Assert.Equal("Bearer sk-test", request.Headers.Authorization.ToString());
            var body = (IDictionary<string, object>)Bridge.Json.DeserializeObject(bridge.Http.Body(0));
            Assert.Equal("webrtc", ((IDictionary<string, object>)body["sdp"])["type"]);
            // The chosen name travels as JSON inside a string field of the request, hence the
            // escaped quotes.
            Assert.Contains("\\\"selectedName\\\":\\\"Ali\\\"", bridge.Http.Body(0));
            // A second offer waits for the first talk to end.
            bridge.Send(Bridge.Offer("t2"));
            Assert.Contains("Das vorherige Gespräch wird noch beendet.", bridge.Posts.Take("liveError:"));
            bridge.End("t1");
            // Ending t1 hands its session id, sess_1, to the close callback.
            Assert.Equal(new[] { "sess_1" }, bridge.Closed);
        }
    }

    [Fact]
    public void PauseReviewGoesIntoTheResumedTalkUnlessCancelled()
    {
        // The fake review reports overlong answers, which the resumed talk is expected to receive
        // as a brevity note.
        using (var bridge = new Bridge("too_long", "continue", "short"))
        {
            string history = Bridge.History("Bitte fass dich kürzer.", "Gut.");
            // Left open after resumeFrom so that a talk id and the closing quote can be appended:
            // resume + t1" resumes from t1.
            string resume = ",\"openingContext\":\"resume\",\"resumeHistory\":" + history + ",\"resumeFrom\":\"";
            bridge.Answer(Bridge.Offer("t1"));
            bridge.Send("liveReflect:{\"id\":\"t1\",\"trigger\":\"button\",\"history\":" + history + "}");
            bridge.End("t1");
            // The review runs in the background. The loop polls up to 100 × 20 ms = 2 s for its
            // request, and the sleep then allows another second for the result to be stored before
            // the resumed offer.
            for (int i = 0; i < 100 && bridge.Review.Count == 0; i++) Thread.Sleep(20);
            Thread.Sleep(1000);
            Assert.Contains("Bitte fass dich kürzer.", bridge.Review.Body(0));
            bridge.Answer(Bridge.Offer("t2", resume + "t1\""));
            // Http.Body(1) is the second session request, the one for t2; it carries the review's
            // note and the resumed history.
            Assert.Contains("Interne Gesprächsanpassung, nicht vorlesen: Bei der Fortsetzung antworte knapp", bridge.Http.Body(1));
            Assert.Contains("Bitte fass dich kürzer.", bridge.Http.Body(1));
            bridge.Send("liveReflect:{\"id\":\"t2\",\"trigger\":\"spoken\",\"history\":" + history + "}");
            bridge.End("t2");
            // Gives the second review time to finish, so the cancel below comes after the review
            // has completed.
            Thread.Sleep(1000);
            bridge.Send("reflectionCancel:t2");
            bridge.Answer(Bridge.Offer("t3", resume + "t2\""));
            // After reflectionCancel for t2, a talk resumed from t2 carries no note.
            Assert.DoesNotContain("Interne Gesprächsanpassung", bridge.Http.Body(2));
        }
    }

    [Fact]
    public void TalkHistoryIsKeptPerProfileAndOlderHistoryCanBeForgotten()
    {
        using (var bridge = new Bridge())
        {
            // Profile turns on history and facts, so the talk below is kept under this profile.
            var profile = bridge.Profile();
            string withProfile = ",\"profileId\":\"" + profile.Item1 + "\",\"memoryGeneration\":" + profile.Item2;
            bridge.Answer(Bridge.Offer("t1", withProfile));
            bridge.Send("liveRemember:{\"id\":\"t1\",\"history\":" + Bridge.History("Ich war wandern.", "Wo denn?") + "}");
            // Remembered turns are stored under the voice and the profile id; two turns here.
            Assert.Equal(2, bridge.Memory.Read("nuri", profile.Item1).Count);
            bridge.End("t1");
            var answer = bridge.Answer(Bridge.Offer("t2", withProfile));
            Assert.Equal(true, answer["rememberConversation"]);
            // The second offer for the same profile gets the stored turns back in its answer and
            // in its session request.
            Assert.Equal(2, ((object[])answer["transcript"]).Length);
            Assert.Contains("Ich war wandern.", bridge.Http.Body(1));
            bridge.End("t2");
            // Writes history directly under voice flitz and name Bo, so that it can be forgotten
            // by voice and name without any talk.
            bridge.Memory.Remember("flitz", "Bo", new[] { new Os1ConversationMemory.Turn { Role = "user", Text = "Hallo" } });
            bridge.Send("memoryForget:{\"voice\":\"flitz\",\"name\":\"Bo\"}");
            Assert.Equal("memoryForgot:{\"voice\":\"flitz\",\"removed\":true}", bridge.Posts.Take("memoryForgot:"));
            Assert.Empty(bridge.Memory.Read("flitz", "Bo"));
        }
    }

    [Fact]
    public void ProfileChangesNeedTheCurrentGeneration()
    {
        using (var bridge = new Bridge())
        {
            var profile = bridge.Profile();
            string id = profile.Item1;
            // Each change quotes the generation it was based on; the reply carries ok, the current
            // state and, when refused, a message.
            Func<string, int, string, IDictionary<string, object>> change = (action, generation, fields) =>
                bridge.CompanionRequest("{\"id\":\"r\",\"action\":\"" + action + "\",\"profileId\":\"" + id + "\",\"generation\":" + generation + fields + "}");
            Func<IDictionary<string, object>, IDictionary<string, object>> state = reply => (IDictionary<string, object>)reply["state"];
            // An empty entryId is expected to create an entry. Each accepted change raises the
            // generation by one, 2 to 3 here, and so on up to 7 after the rename.
            var saved = change("save", 2, ",\"entryId\":\"\",\"kind\":\"preference\",\"text\":\"mag Tee\",\"status\":\"open\"");
            Assert.Equal(true, saved["ok"]);
            Assert.Equal(3, state(saved)["generation"]);
            string entry = (string)((IDictionary<string, object>)((object[])state(saved)["entries"])[0])["id"];
            Assert.Equal(4, state(change("forgetEntry", 3, ",\"entryId\":\"" + entry + "\""))["generation"]);
            Assert.Equal(5, state(change("forgetAll", 4, ""))["generation"]);
            bridge.Memory.Remember("flitz", "Bo", new[] { new Os1ConversationMemory.Turn { Role = "user", Text = "Hallo" } });
            // Importing moves the flitz/Bo history into this profile: the source is emptied, and
            // one turn appears under nuri and the profile id.
            Assert.Equal(6, state(change("importHistory", 5, ",\"voice\":\"flitz\",\"name\":\"Bo\""))["generation"]);
            Assert.Empty(bridge.Memory.Read("flitz", "Bo"));
            Assert.Single(bridge.Memory.Read("nuri", id));
            var renamed = state(change("rename", 6, ",\"displayName\":\"Anni\""));
            Assert.Equal("Anni", renamed["displayName"]);
            Assert.Equal(7, renamed["generation"]);
            // Quoting generation 6 after the rename made it 7 is refused, leaves the generation at
            // 7 and comes with an explaining message.
            var stale = change("forgetHistory", 6, "");
            Assert.Equal(false, stale["ok"]);
            Assert.Equal(7, state(stale)["generation"]);
            Assert.StartsWith("Der Stand hat sich geändert", (string)stale["message"]);
            // This save quotes the current generation and is still refused, so the refusal comes
            // from its fields.
            Assert.Equal(false, change("save", 7, ",\"entryId\":\"\",\"kind\":\"mood\",\"text\":\"x\",\"status\":\"open\"")["ok"]);
            // The profiles list still holds only the profile created above.
            Assert.Single((object[])state(bridge.CompanionRequest("{\"id\":\"p\",\"action\":\"profiles\"}"))["profiles"]);
        }
    }

    [Fact]
    public void MemoryCommandsInATalk()
    {
        using (var bridge = new Bridge())
        {
            var profile = bridge.Profile();
            string withProfile = ",\"profileId\":\"" + profile.Item1 + "\",\"memoryGeneration\":" + profile.Item2;
            bridge.Answer(Bridge.Offer("t1", withProfile));
            // A draft is expected as a companionDraft post that carries the spoken text.
            bridge.Send("liveMemoryCommand:{\"id\":\"t1\",\"command\":\"draft\",\"text\":\"Ich mag Tee.\"}");
            Assert.Contains("\"text\":\"Ich mag Tee.\"", bridge.Posts.Take("companionDraft:"));
            // Inspecting memory ends the talk: t1 is invalidated, a privacy notice follows, and
            // then liveEnded, so the next offer needs no End call.
            bridge.Send("liveMemoryCommand:{\"id\":\"t1\",\"command\":\"inspect\"}");
            bridge.Posts.Take("liveInvalidate:t1");
            Assert.Contains("Das Gespräch ist beendet.", bridge.Posts.Take("companionPrivacy:"));
            bridge.Posts.Take("liveEnded:t1");
            bridge.Answer(Bridge.Offer("t2", withProfile));
            bridge.Send("liveRemember:{\"id\":\"t2\",\"history\":" + Bridge.History("Hallo") + "}");
            // Going private turns off both kinds of storage and, as the asserts below show, drops
            // the history just remembered for this profile.
            bridge.Send("liveMemoryCommand:{\"id\":\"t2\",\"command\":\"private\"}");
            bridge.Posts.Take("liveInvalidate:t2");
            Assert.Contains("Beide Speicherarten sind aus.", bridge.Posts.Take("companionPrivacy:"));
            var state = bridge.Companion.GetSnapshot(profile.Item1);
            Assert.False(state.KeepHistory);
            Assert.False(state.RememberFacts);
            Assert.Empty(bridge.Memory.Read("nuri", profile.Item1));
        }
    }

    [Fact]
    public void InvalidOffersAreRefused()
    {
        using (var bridge = new Bridge())
        {
            Action<string, string> refused = (offer, message) => {
                bridge.Send(offer);
                Assert.Contains(message, bridge.Posts.Take("liveError:"));
            };
            string resume = ",\"openingContext\":\"resume\",\"resumeHistory\":";
            // Each refusal arrives as a liveError post. The first three change the audio section
            // to video, the voice to juni and the style to lecture.
            refused(Bridge.Offer("a1").Replace("m=audio", "m=video"), "Die Gesprächsdaten sind ungültig.");
            refused(Bridge.Offer("a2").Replace("nuri", "juni"), "Die Gesprächsdaten sind ungültig.");
            refused(Bridge.Offer("a3").Replace("listen", "lecture"), "Die Gesprächsdaten sind ungültig.");
            // An unknown opening context is refused, and so is resume history sent with a manual
            // opening.
            refused(Bridge.Offer("a4", ",\"openingContext\":\"later\""), "Der Gesprächseinstieg ist ungültig.");
            refused(Bridge.Offer("a5", ",\"openingContext\":\"manual\",\"resumeHistory\":" + Bridge.History("Hallo")), "Der Gesprächsverlauf ist ungültig.");
            // These bracket the resume history limits with b3 below: 25 turns, one turn of 2001
            // characters, and nine turns of 1800 characters (16200 in all) are refused, while nine
            // turns of 1700 (15300) pass. A control character in a turn also fails.
            refused(Bridge.Offer("a6", resume + Bridge.History(Enumerable.Repeat("Hallo", 25).ToArray())), "Der Gesprächsverlauf ist ungültig.");
            refused(Bridge.Offer("a7", resume + Bridge.History(new string('a', 2001))), "Der Gesprächsverlauf ist ungültig.");
            refused(Bridge.Offer("a8", resume + Bridge.History(Enumerable.Repeat(new string('a', 1800), 9).ToArray())), "Der Gesprächsverlauf ist ungültig.");
            refused(Bridge.Offer("a9", resume + Bridge.History("Hal\u0007lo")), "Der Gesprächsverlauf ist ungültig.");
            // resumeFrom without a resume opening is refused, and so is a profile id the companion
            // store does not hold.
            refused(Bridge.Offer("b1", ",\"resumeFrom\":\"t0\""), "Die Gesprächsfortsetzung ist ungültig.");
            refused(Bridge.Offer("b2", ",\"profileId\":\"" + Guid.NewGuid() + "\""), "Öffne die Erinnerungen und bestätige das aktuelle Profil.");
            // No refused offer reached the session endpoint.
            Assert.Equal(0, bridge.Http.Count);
            // Within the limits a resume goes through.
            bridge.Answer(Bridge.Offer("b3", resume + Bridge.History(Enumerable.Repeat(new string('a', 1700), 9).ToArray()) + ",\"resumeFrom\":\"t0\""));
        }
    }
}
