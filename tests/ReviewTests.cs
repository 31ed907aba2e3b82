/*
 * Checks ConversationReflection.ReviewAsync against fake HTTP replies: what it sends to the
 * responses endpoint, which replies become a note and which give null, and which inputs it refuses
 * without sending anything. Reply puts a reasoning item ahead of the message, so the reflection
 * has to find the output text past other items; Bridge in the live tests reuses Reply for its
 * review fake.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

public class ReviewTests
{
    /// <summary>
    /// Each text becomes one output_text part of a single assistant message;
    /// OnlyAWellFormedReviewCounts passes two texts to show that a second part is refused.
    /// </summary>
    internal static string Reply(params string[] texts)
    {
        return new JavaScriptSerializer().Serialize(new { status = "completed", output = new object[] {
            new { type = "reasoning" },
            new { type = "message", role = "assistant", content = texts.Select(text => new { type = "output_text", text }).ToArray() } } });
    }

    static readonly List<ConversationReflection.Turn> Talk = new List<ConversationReflection.Turn> {
        new ConversationReflection.Turn { Role = "assistant", Text = "Was wäre ein erster Schritt?" },
        new ConversationReflection.Turn { Role = "user", Text = "Bitte keine Tipps." } };

    /// <summary>
    /// reply is used only when no handler is passed. The reflection is disposed after the call, and
    /// the task is waited on through Result.
    /// </summary>
    static string Review(string reply, IList<ConversationReflection.Turn> talk = null, string trigger = "button", FakeHttp http = null)
    {
        http = http ?? new FakeHttp((request, body) => FakeHttp.Json(reply));
        using (var reflection = new ConversationReflection(http))
            return reflection.ReviewAsync("sk-test", talk ?? Talk, trigger, CancellationToken.None).Result;
    }

    [Fact]
    public void ReviewAsksForTheSchemaAndAnswersWithFixedText()
    {
        // The note is fixed text chosen from the verdict's values; the asserts below expect one
        // sentence each for the issue, the approach and short brevity.
        var http = new FakeHttp((request, body) => FakeHttp.Json(Reply("{\"issue\":\"unsolicited_advice\",\"approach\":\"listen\",\"brevity\":\"short\"}")));
        string note = Review(null, http: http);
        Assert.StartsWith("Beachte den ausdrücklich geäußerten Wunsch nur zuzuhören.", note);
        Assert.Contains("Lass die Person erst ausreden", note);
        Assert.Contains("Halte deine Antwort kurz.", note);
        Assert.Equal("https://api.openai.com/v1/responses", http.Requests[0].Key.RequestUri.AbsoluteUri);
        var sent = (IDictionary<string, object>)new JavaScriptSerializer().DeserializeObject(http.Body(0));
        // The request asks that the exchange not be stored and demands a strict JSON schema for
        // the verdict.
        Assert.Equal(false, sent["store"]);
        var format = (IDictionary<string, object>)((IDictionary<string, object>)sent["text"])["format"];
        Assert.Equal("json_schema", format["type"]);
        Assert.Equal(true, format["strict"]);
        // The trigger and the talk travel as JSON text inside the request, hence the escaped
        // quotes.
        Assert.Contains("\\\"trigger\\\":\\\"button\\\"", http.Body(0));
        Assert.Contains("Bitte keine Tipps.", http.Body(0));
    }

    [Fact]
    public void OnlyAWellFormedReviewCounts()
    {
        // Null for no issue, an unknown issue value, an extra field, a second text part, non-JSON
        // text, an incomplete status, and a reply padded with a 70000-character summary; only the
        // plain verdict in the last assert gives a note.
        Assert.Null(Review(Reply("{\"issue\":\"none\",\"approach\":\"continue\",\"brevity\":\"normal\"}")));
        Assert.Null(Review(Reply("{\"issue\":\"rude\",\"approach\":\"continue\",\"brevity\":\"normal\"}")));
        Assert.Null(Review(Reply("{\"issue\":\"too_long\",\"approach\":\"continue\",\"brevity\":\"short\",\"why\":\"x\"}")));
        Assert.Null(Review(Reply("{\"issue\":\"too_long\",\"approach\":\"continue\",\"brevity\":\"short\"}", "{}")));
        Assert.Null(Review(Reply("kein JSON")));
        Assert.Null(Review(Reply("{\"issue\":\"too_long\",\"approach\":\"continue\",\"brevity\":\"short\"}").Replace("completed", "incomplete")));
        Assert.Null(Review(Reply("{\"issue\":\"too_long\",\"approach\":\"continue\",\"brevity\":\"short\"}")
            .Replace("\"reasoning\"", "\"reasoning\",\"summary\":\"" + new string('x', 70000) + "\"")));
        Assert.NotNull(Review(Reply("{\"issue\":\"too_long\",\"approach\":\"continue\",\"brevity\":\"short\"}")));
        // Refused input sends nothing.
        var http = new FakeHttp((request, body) => FakeHttp.Json(Reply("{}")));
        // An unknown trigger, 25 turns or a system turn each give null, and the zero count below
        // shows that no request was sent.
        Assert.Null(Review(null, Talk, "shrug", http));
        Assert.Null(Review(null, Enumerable.Repeat(Talk[1], 25).ToList(), "button", http));
        Assert.Null(Review(null, new List<ConversationReflection.Turn> { new ConversationReflection.Turn { Role = "system", Text = "x" } }, "button", http));
        Assert.Equal(0, http.Count);
    }
}
