// Stand-in server for the OpenAI API and the OS1 fleet service, which cannot be reached here.
// It speaks the protocols OS1's callers use and computes every answer from the request:
//   plain HTTP on 127.0.0.1:<httpPort> (OPENAI_BASE_URL = http://127.0.0.1:<httpPort>/v1)
//     POST /v1/live/sessions             live talk: a session id and an answer SDP (no media)
//     GET  /v1/live/sessions/<id>/attach WebSocket that closes a live session
//     GET  /v1/live/sessions             WebSocket clip sessions, spoken with espeak-ng and sox
//     POST /v1/responses                 pause review by a few plain rules on the person's turns
//   HTTPS on localhost:<httpsPort> (OS1_MANIFEST_URL = https://localhost:<httpsPort>/updates/stable.json)
//     POST /api/client/register, POST /api/client/heartbeat
// Usage: OS1.StandIn <httpPort> <httpsPort> <certificate.pem> <key.pem>
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// Serves plain HTTP and HTTPS from one Kestrel host, and the HTTPS certificate also supplies the
// fingerprint written into answered offers. Two in-memory maps carry state between endpoints:
// sessions links a created live session to its attach socket, so a session.close succeeds once per
// created id, and tokens links register to heartbeat, so a heartbeat is accepted only with a token
// issued earlier in the same run. On a clip socket, session.start must come first, because the
// names it reads are what replace [Name] in later commentary; without them [Name] is spoken as it
// stands.
var certificate = X509Certificate2.CreateFromPemFile(args[2], args[3]);
var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, int.Parse(args[0]));
    kestrel.Listen(IPAddress.Loopback, int.Parse(args[1]), listen => listen.UseHttps(certificate));
});
var app = builder.Build();
app.UseWebSockets();
var sessions = new ConcurrentDictionary<string, string>();
var tokens = new ConcurrentDictionary<string, string>();

// The OpenAI stand-in asks for a bearer key like the real API; any non-empty key is accepted.
app.Use(async (context, next) =>
{
    string authorization = context.Request.Headers.Authorization;
    if (context.Request.Path.StartsWithSegments("/v1") &&
        (authorization == null || !authorization.StartsWith("Bearer ") || authorization.Length == 7))
    {
        context.Response.StatusCode = 401;
        return;
    }
    await next();
});

app.MapPost("/v1/live/sessions", async (HttpContext context) =>
{
    var request = await JsonNode.ParseAsync(context.Request.Body);
    string offer = (string)request?["sdp"]?["sdp"];
    if ((string)request?["sdp"]?["type"] != "webrtc" || request["session"]?["model"] == null ||
        offer == null || !offer.Contains("\nm=audio "))
        return Results.BadRequest(new { error = new { message = "An offer with an audio section is required." } });
    string id = "sess_" + RandomNumberGenerator.GetHexString(24, true);
    sessions[id] = (string)request["session"]["model"];
    Console.WriteLine("live: session " + id + " created for " + sessions[id] + "; input: " + string.Join(" | ",
        (request["session"]["input"]?.AsArray() ?? new JsonArray()).Select(item => (string)item?["role"] + ": " + Shorten((string)item?["content"]?[0]?["text"]))));
    return Results.Json(new { session = new { id }, transport = new { type = "webrtc", sdp = Answer(offer, certificate) } });
});

app.MapGet("/v1/live/sessions/{id}/attach", async (HttpContext context, string id) =>
{
    if (!context.WebSockets.IsWebSocketRequest) return Results.BadRequest();
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    for (JsonNode message; (message = await Receive(socket)) != null;)
        if ((string)message["type"] == "session.close")
        {
            bool known = sessions.TryRemove(id, out _);
            Console.WriteLine("live: session " + id + (known ? " closed" : " unknown"));
            await Send(socket, known ? new { type = "session.closed" } : new { type = "error" });
            break;
        }
    return Results.Empty;
});

app.MapGet("/v1/live/sessions", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest) return Results.BadRequest();
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    JsonNode names = null;
    for (JsonNode message; (message = await Receive(socket)) != null;)
    {
        switch ((string)message["type"])
        {
            case "session.start":
                // The user input item carries the names as data: a confirmation's name, or the
                // candidates of a self-naming turn.
                foreach (var item in message["audio"]?["context"]?.AsArray() ?? new JsonArray())
                    if ((string)item?["role"] == "user") names = JsonNode.Parse((string)item["content"][0]["text"]);
                await Send(socket, new { type = "session.started" });
                break;
            case "session.commentary.append":
                var quoted = Regex.Match((string)message["text"] ?? "", "«(.*?)»");
                if (!quoted.Success) { await Send(socket, new { type = "error" }); break; }
                string text = quoted.Groups[1].Value.Replace("[Name]", NameFor(names));
                byte[] pcm = await Speak(text);
                for (int offset = 0; offset < pcm.Length; offset += 4800)
                    await Send(socket, new { type = "session.output_audio.delta", delta = Convert.ToBase64String(pcm, offset, Math.Min(4800, pcm.Length - offset)) });
                foreach (Match word in Regex.Matches(text, @"\S+\s*"))
                    await Send(socket, new { type = "session.output_transcript.delta", delta = word.Value });
                break;
            case "session.close":
                await Send(socket, new { type = "session.closed" });
                return Results.Empty;
        }
    }
    return Results.Empty;
});

app.MapPost("/v1/responses", async (HttpContext context) =>
{
    var request = await JsonNode.ParseAsync(context.Request.Body);
    var data = JsonNode.Parse((string)request["input"][0]["content"][0]["text"]);
    string said = string.Join("\n", data["conversation"].AsArray()
        .Where(turn => (string)turn["role"] == "user").Select(turn => ((string)turn["text"]).ToLowerInvariant()));
    string[] review =
        Regex.IsMatch(said, @"kürzer|fass dich kurz|kurz fassen|zu lang") ? new[] { "too_long", "continue", "short" } :
        Regex.IsMatch(said, @"keine (tipps|ratschläge)|keinen rat|nur zuhören|hör( mir)? (einfach )?(nur )?zu") ? new[] { "unsolicited_advice", "listen", "normal" } :
        new[] { "none", "continue", "normal" };
    Console.WriteLine("review: " + (string)data["trigger"] + " -> " + string.Join("/", review));
    string verdict = JsonSerializer.Serialize(new { issue = review[0], approach = review[1], brevity = review[2] });
    return Results.Json(new { status = "completed", output = new[] { new { type = "message", role = "assistant",
        content = new[] { new { type = "output_text", text = verdict } } } } });
});

app.MapPost("/api/client/register", async (HttpContext context) =>
{
    var body = await JsonNode.ParseAsync(context.Request.Body);
    string token = RandomNumberGenerator.GetHexString(48, true);
    tokens[token] = (string)body["installationId"];
    Console.WriteLine("fleet: registered installationId=" + tokens[token] + " version=" + (string)body["version"]);
    return Results.Json(new { token });
});

app.MapPost("/api/client/heartbeat", async (HttpContext context) =>
{
    string authorization = context.Request.Headers.Authorization;
    if (authorization == null || !authorization.StartsWith("Bearer ") || !tokens.ContainsKey(authorization.Substring(7)))
        return Results.Unauthorized();
    var body = await JsonNode.ParseAsync(context.Request.Body);
    Console.WriteLine("fleet: heartbeat installationId=" + (string)body["installationId"] + " status=" + (string)body["status"] + " version=" + (string)body["version"]);
    return Results.Json(new { });
});

Console.WriteLine("stand-in: http://127.0.0.1:" + args[0] + "/v1 and https://localhost:" + args[1]);
app.Run();

static string Shorten(string text)
{
    return text == null || text.Length <= 60 ? text : text.Substring(0, 60) + "…";
}

static string NameFor(JsonNode names)
{
    if (names?["candidates"] is JsonArray candidates)
    {
        var choices = candidates.Select(name => (string)name).Where(name => name != (string)names["previousName"]).ToArray();
        return choices[Random.Shared.Next(choices.Length)];
    }
    return (string)names?["name"] ?? "[Name]";
}

// espeak-ng speaks German; sox turns it into 24 kHz 16-bit mono raw PCM, as the clip protocol sends.
static async Task<byte[]> Speak(string text)
{
    var start = new ProcessStartInfo("sh", new[] { "-c", "espeak-ng -v de --stdout \"$0\" | sox -t wav - -t raw -r 24000 -b 16 -e signed-integer -c 1 -L -", text })
        { RedirectStandardOutput = true };
    using var process = Process.Start(start);
    using var pcm = new MemoryStream();
    await process.StandardOutput.BaseStream.CopyToAsync(pcm);
    await process.WaitForExitAsync();
    return pcm.ToArray();
}

// An answer to each section of the offer: the audio section is accepted (sendrecv stays sendrecv,
// sendonly becomes recvonly, recvonly sendonly), every other section is refused with port 0. The DTLS fingerprint is
// this server's certificate's.
static string Answer(string offer, X509Certificate2 certificate)
{
    string fingerprint = string.Join(":", certificate.GetCertHash(HashAlgorithmName.SHA256).Select(b => b.ToString("X2")));
    var answer = new StringBuilder("v=0\r\no=- " + RandomNumberGenerator.GetInt32(int.MaxValue) + " 2 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n");
    foreach (string section in Regex.Split(offer.Replace("\r\n", "\n"), "\n(?=m=)").Skip(1))
    {
        string[] lines = section.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        string[] media = lines[0].Split(' ');
        string mid = lines.FirstOrDefault(line => line.StartsWith("a=mid:"));
        if (media[0] != "m=audio")
        {
            answer.Append(media[0] + " 0 " + string.Join(" ", media.Skip(2)) + "\r\n" + (mid != null ? mid + "\r\n" : ""));
            continue;
        }
        answer.Append(lines[0] + "\r\nc=IN IP4 127.0.0.1\r\n" + (mid != null ? mid + "\r\n" : ""));
        foreach (string line in lines.Where(line => line.StartsWith("a=rtpmap:") || line.StartsWith("a=fmtp:") || line == "a=rtcp-mux"))
            answer.Append(line + "\r\n");
        answer.Append(lines.Contains("a=sendonly") ? "a=recvonly\r\n" : lines.Contains("a=recvonly") ? "a=sendonly\r\n" : "a=sendrecv\r\n");
        answer.Append("a=ice-ufrag:" + RandomNumberGenerator.GetHexString(8, true) + "\r\na=ice-pwd:" + RandomNumberGenerator.GetHexString(24, true) +
            "\r\na=fingerprint:sha-256 " + fingerprint + "\r\na=setup:active\r\n");
    }
    return answer.ToString();
}

static async Task<JsonNode> Receive(WebSocket socket)
{
    var buffer = new byte[64 * 1024];
    using var message = new MemoryStream();
    while (socket.State == WebSocketState.Open)
    {
        var part = await socket.ReceiveAsync(buffer, CancellationToken.None);
        if (part.MessageType == WebSocketMessageType.Close) return null;
        message.Write(buffer, 0, part.Count);
        if (part.EndOfMessage) return JsonNode.Parse(message.ToArray());
    }
    return null;
}

static Task Send(WebSocket socket, object value)
{
    return socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(value), WebSocketMessageType.Text, true, CancellationToken.None);
}
