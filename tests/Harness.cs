using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The tests share the process environment, the console and one UI thread, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One UI thread with a message loop for the whole run, as WinForms code expects.</summary>
static class Ui
{
    static readonly Lazy<Form> Host = new Lazy<Form>(delegate {
        Form form = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(delegate () {
            form = new Form { ShowInTaskbar = false };
            IntPtr handle = form.Handle;
            ready.Set();
            Application.Run();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        ready.Wait();
        return form;
    });

    internal static Control Control { get { return Host.Value; } }
    internal static T Run<T>(Func<T> action) { return (T)Host.Value.Invoke(action); }
    internal static void Run(Action action) { Host.Value.Invoke(action); }
}

/// <summary>Collects what the C# side posts to the page.</summary>
sealed class Posts
{
    readonly List<string> unread = new List<string>();

    internal void Add(string message) { lock (unread) { unread.Add(message); Monitor.PulseAll(unread); } }

    /// <summary>Takes the first unread message starting with prefix, waiting for it.</summary>
    internal string Take(string prefix, int milliseconds = 15000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        lock (unread)
        {
            for (;;)
            {
                string hit = unread.FirstOrDefault(m => m.StartsWith(prefix, StringComparison.Ordinal));
                if (hit != null) { unread.Remove(hit); return hit; }
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) throw new Xunit.Sdk.XunitException("No " + prefix + " among: " + string.Join(" | ", unread.Select(m => m.Length > 200 ? m.Substring(0, 200) : m)));
                Monitor.Wait(unread, left);
            }
        }
    }

    internal bool Any(string prefix) { lock (unread) return unread.Any(m => m.StartsWith(prefix, StringComparison.Ordinal)); }
}

/// <summary>A temporary folder removed after the test.</summary>
sealed class Scratch : IDisposable
{
    internal readonly string Folder = Path.Combine(Path.GetTempPath(), "os1-test-" + Guid.NewGuid().ToString("N"));
    internal Scratch() { Directory.CreateDirectory(Folder); }
    internal string this[string name] { get { return Path.Combine(Folder, name); } }
    public void Dispose() { try { Directory.Delete(Folder, true); } catch (IOException) { } }
}

/// <summary>Answers HTTP requests with a function and records them with their bodies.</summary>
sealed class FakeHttp : HttpMessageHandler
{
    internal readonly List<KeyValuePair<HttpRequestMessage, string>> Requests = new List<KeyValuePair<HttpRequestMessage, string>>();
    readonly Func<HttpRequestMessage, string, HttpResponseMessage> answer;

    internal FakeHttp(Func<HttpRequestMessage, string, HttpResponseMessage> answer) { this.answer = answer; }

    internal static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
    {
        return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
    }

    internal string Body(int index) { lock (Requests) return Requests[index].Value; }
    internal int Count { get { lock (Requests) return Requests.Count; } }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        string body = request.Content == null ? null : await request.Content.ReadAsStringAsync();
        lock (Requests) Requests.Add(new KeyValuePair<HttpRequestMessage, string>(request, body));
        var response = answer(request, body);
        response.RequestMessage = request;
        return response;
    }
}

/// <summary>The stand-in speaker: lines appended here are what the recognizer hears.</summary>
sealed class Speaker : IDisposable
{
    readonly Scratch scratch = new Scratch();
    readonly string path;
    internal Speaker(params string[] lines)
    {
        path = scratch["speech.txt"];
        File.WriteAllText(path, string.Concat(lines.Select(l => l + "\n")));
        Environment.SetEnvironmentVariable("OS1_SPEECH_INPUT", path);
    }
    internal void Say(string line) { File.AppendAllText(path, line + "\n"); }
    public void Dispose() { Environment.SetEnvironmentVariable("OS1_SPEECH_INPUT", null); scratch.Dispose(); }
}

static class Keys
{
    /// <summary>Captures key as OPENAI_API_KEY the way Program does at start.</summary>
    internal static void Capture(string key)
    {
        Environment.SetEnvironmentVariable("OPENAI_API_KEY", key);
        LiveBridge.CaptureEnvironmentKey();
    }
}
