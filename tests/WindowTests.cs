/*
 * Drives SetupWindow end to end: WindowRun replaces the console's input and output, so lines
 * queued with Send reach the window as page messages, and each line the window writes becomes an
 * entry in Posts. The constructor points the working folder at a scratch folder holding an empty
 * runtime executable, then creates and shows the window on the UI thread through Ui.Run. Dispose
 * ends the input, waits for the window to close, and restores the console and the folder. The
 * tests check which requests the page may load and how F11 and Escape switch fullscreen.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

/// <summary>
/// Runs SetupWindow on the WebView2 stand-in: the lines a test feeds are the page's messages, and
/// what the stand-in writes to standard output is collected.
/// </summary>
sealed class WindowRun : IDisposable
{
    sealed class PageInput : TextReader
    {
        internal readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
        /// <summary>
        /// TryTake with an infinite timeout blocks until a line arrives. It fails only after
        /// CompleteAdding with the queue empty, and the null it then returns reads as end of input.
        /// </summary>
        public override string ReadLine() { string line; return Lines.TryTake(out line, Timeout.Infinite) ? line : null; }
    }

    sealed class PageOutput : TextWriter
    {
        readonly Posts posts;
        readonly StringBuilder line = new StringBuilder();
        internal PageOutput(Posts posts) { this.posts = posts; }
        public override Encoding Encoding { get { return Encoding.UTF8; } }
        /// <summary>
        /// Only the char overload is overridden, so other Write calls of the TextWriter base arrive
        /// here one character at a time. The lock keeps lines from different threads apart, and
        /// '\r' is dropped, so "a\r\n" yields the post "a".
        /// </summary>
        public override void Write(char value)
        {
            lock (line)
            {
                if (value == '\n') { posts.Add(line.ToString()); line.Clear(); }
                else if (value != '\r') line.Append(value);
            }
        }
    }

    readonly Scratch scratch = new Scratch();
    readonly string folder = Environment.CurrentDirectory;
    readonly TextReader input = Console.In;
    readonly TextWriter output = Console.Out;
    readonly PageInput page = new PageInput();
    readonly ManualResetEventSlim closed = new ManualResetEventSlim();
    internal readonly Posts Posts = new Posts();
    internal readonly SetupWindow Window;

    internal WindowRun()
    {
        // The window looks for the WebView2 runtime below the working folder under Mono.
        Environment.CurrentDirectory = scratch.Folder;
        Directory.CreateDirectory(scratch["Microsoft/EdgeWebView/Application/1.0.0.0"]);
        File.WriteAllText(scratch["Microsoft/EdgeWebView/Application/1.0.0.0/msedgewebview2.exe"], "");
        Console.SetIn(page);
        Console.SetOut(new PageOutput(Posts));
        Window = Ui.Run(() => new SetupWindow());
        // Subscribed before Show, so a close at any point of the run still sets the event that
        // Dispose waits on.
        Window.FormClosed += delegate { closed.Set(); };
        Ui.Run(() => Window.Show());
        // Blocks until the window reports the bundled page loaded, so each test starts with the
        // page ready.
        Posts.Take("webview: https://os1.invalid/index.html 200");
    }

    internal void Send(string message) { page.Lines.Add(message); }

    internal CoreWebView2 Core
    {
        get { return Ui.Run(() => Window.Controls.OfType<Microsoft.Web.WebView2.WinForms.WebView2>().Single().CoreWebView2); }
    }

    internal void WaitFor(Func<bool> condition)
    {
        // Polls on the UI thread up to 200 times, 25 ms apart (about five seconds), then asserts
        // once more so a timeout fails the test.
        for (int i = 0; i < 200 && !Ui.Run(condition); i++) Thread.Sleep(25);
        Assert.True(Ui.Run(condition));
    }

    public void Dispose()
    {
        // End of input closes the window, as a person closing it would.
        page.Lines.CompleteAdding();
        closed.Wait(10000);
        Console.SetIn(input);
        Console.SetOut(output);
        Environment.CurrentDirectory = folder;
        scratch.Dispose();
    }
}

public class WindowTests
{
    [Fact]
    public void WindowServesTheBundledPageOnly()
    {
        using (var run = new WindowRun())
        {
            run.Posts.Take("webview: https://os1.invalid/app.js 200");
            var core = run.Core;
            var page = Ui.Run(() => core.Request("https://os1.invalid/index.html"));
            Assert.Equal(200, page.StatusCode);
            Assert.Contains("Content-Security-Policy: script-src 'self'", page.Headers);
            Assert.Contains("text/html", page.Headers);
            var script = Ui.Run(() => core.Request("https://os1.invalid/app.js"));
            Assert.DoesNotContain("Content-Security-Policy", script.Headers);
            Assert.Equal(404, Ui.Run(() => core.Request("https://os1.invalid/missing.js")).StatusCode);
            // A different host is refused even for a path the bundle serves.
            Assert.Equal(404, Ui.Run(() => core.Request("https://example.org/app.js")).StatusCode);
            run.Send("liveStatus");
            run.Posts.Take("liveStatus:");
        }
    }

    [Fact]
    public void F11AndEscapeToggleFullscreen()
    {
        using (var run = new WindowRun())
        {
            var bounds = Ui.Run(() => run.Window.Bounds);
            run.Send("window/F11");
            run.WaitFor(() => run.Window.FormBorderStyle == FormBorderStyle.None && run.Window.Bounds == Screen.FromControl(run.Window).Bounds);
            run.Send("window/Escape");
            run.WaitFor(() => run.Window.FormBorderStyle == FormBorderStyle.Sizable && run.Window.Bounds == bounds);
        }
    }
}
