/*
 * Starts the app in this process by invoking the private QuabeFen.WinUI.Program.Main through
 * reflection on a background thread, after replacing the console's input and output so that the
 * test feeds in lines and reads every line the app writes. Each run first resets shared state: the
 * MAUI Application.Current, the STANDIN_DISPLAYS variable, the settings file and AppSettings'
 * migration flag. Tests then poll: WaitFor and Answer scan copies of the output, UntilUi checks a
 * condition on the UI thread through MainThread, and Field reads private fields by reflection.
 * Parallel test execution is turned off for the assembly because every run shares the console, the
 * environment and static state.
 */
using System.Collections.Concurrent;
using System.Reflection;
using QuabeFen;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZendeNor.Tests;

/// <summary>Runs the whole app in this process through its own Program.Main, on its own UI thread, with the
/// stand-in browser's page side (standard input and output) connected to the test.</summary>
public sealed class AppRun : IDisposable
{
    public static readonly string ExeDir = Path.GetDirectoryName(Environment.ProcessPath);
    public static readonly string PrintersDir = Environment.GetEnvironmentVariable("STANDIN_PRINTERS") ?? Path.Combine(Path.GetTempPath(), "standin-printers");

    private readonly LineReader _input = new();
    private readonly LineWriter _output = new();
    private readonly Thread _thread;
    private readonly long _logStart;

    static AppRun()
    {
        Directory.CreateDirectory(PrintersDir);
        // The native stand-in (printers, monitor count) reads the process environment itself.
        Environment.SetEnvironmentVariable("STANDIN_PRINTERS", PrintersDir);
        // On Linux, Environment.SetEnvironmentVariable changes only .NET's own copy of the
        // environment, so libc setenv is called as well.
        setenv("STANDIN_PRINTERS", PrintersDir, 1);
    }

    private AppRun(Action prepare, bool keepSettings)
    {
        Microsoft.Maui.Controls.Application.Current = null;
        Environment.SetEnvironmentVariable("STANDIN_DISPLAYS", null);
        if (!keepSettings) File.Delete(Path.Combine(ExeDir, "ZendeNor.ini"));
        // Clears AppSettings' static _migrationChecked so each run does its check again; the
        // null-conditional skips this when the field does not exist.
        typeof(AppSettings).GetField("_migrationChecked", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, false);
        prepare?.Invoke();
        var displays = Environment.GetEnvironmentVariable("STANDIN_DISPLAYS");
        // The prepare step may set STANDIN_DISPLAYS through .NET, so its resulting value, or its
        // absence, is copied into the native environment here.
        if (displays == null) unsetenv("STANDIN_DISPLAYS"); else setenv("STANDIN_DISPLAYS", displays, 1);
        _logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;

        Console.SetIn(_input);
        Console.SetOut(_output);
        var main = typeof(QuabeFen.WinUI.Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        // Main is private, so reflection finds it; a background thread cannot keep the test
        // process alive if the app never returns.
        _thread = new Thread(() => main.Invoke(null, new object[] { Array.Empty<string>() })) { IsBackground = true, Name = "App UI" };
        _thread.Start();
        Until(() => MainPage != null, 20000, "the main page");
    }

    [System.Runtime.InteropServices.DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
    [System.Runtime.InteropServices.DllImport("libc")] private static extern int unsetenv(string name);

    public static AppRun Start(Action prepare = null, bool keepSettings = false) => new(prepare, keepSettings);

    public MainPage MainPage => Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page as MainPage;
    public CustomerScreenPage CustomerPage => Microsoft.Maui.Controls.Application.Current?.Windows.Select(w => w.Page).OfType<CustomerScreenPage>().FirstOrDefault();
    public List<string> Output => _output.Snapshot();

    private static string LogFile => Path.Combine(ExeDir, "logs", $"log-{DateTime.Now:yyyy-MM-dd}.txt");
    public string Log
    {
        get
        {
            if (!File.Exists(LogFile)) return "";
            using var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Min covers a log shorter than the recorded offset, such as a new day's file once the
            // date in LogFile has changed.
            stream.Position = Math.Min(_logStart, stream.Length);
            return new StreamReader(stream).ReadToEnd();
        }
    }

    public void Send(string line) => _input.Add(line);

    public string WaitFor(Func<string, bool> match, int timeoutMs = 20000)
    {
        string found = null;
        Until(() => (found = _output.Snapshot().FirstOrDefault(match)) != null, timeoutMs, "an output line");
        return found;
    }

    private int _dialogsAnswered;

    /// <summary>Waits for the next dialog the host presents on the console (alert, sheet or file picker), types the
    /// user's answer and returns the dialog's line.</summary>
    public string Answer(string answer)
    {
        string dialog = null;
        // Dialog lines are counted in output order and the first _dialogsAnswered are skipped, so
        // the third call waits for the third dialog line while the earlier ones remain in the
        // output.
        Until(() => (dialog = Output.Where(l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^\[\w+\] (alert|sheet|pick): "))
            .Skip(_dialogsAnswered).FirstOrDefault()) != null, 20000, "a dialog");
        _dialogsAnswered++;
        Send(answer);
        return dialog;
    }

    public Task OnUi(Action action) => MainThread.InvokeOnMainThreadAsync(action);
    public Task<T> OnUi<T>(Func<T> func) => MainThread.InvokeOnMainThreadAsync(func);
    public Task OnUi(Func<Task> func) => MainThread.InvokeOnMainThreadAsync(func);

    /// <summary>A key pressed on the main window's keyboard.</summary>
    public Task<bool> PressKey(Windows.System.VirtualKey key) =>
        OnUi(() => ((Microsoft.UI.Xaml.Window)MainPage.Window.Handler.PlatformView).Content.RaiseKeyDown(key));

    public bool WaitForExit(int timeoutMs = 10000) => _thread.Join(timeoutMs);

    /// <summary>Waits until a condition read on the UI thread holds (queued UI work has run).</summary>
    public async Task UntilUi(Func<bool> condition, int timeoutSeconds = 10)
    {
        // Polls every 50 ms, and once the deadline has passed, Assert.True fails the test.
        for (var end = DateTime.UtcNow.AddSeconds(timeoutSeconds); !await OnUi(condition); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < end, "condition not reached");
    }

    /// <summary>A private field of the main page (its controls are fields).</summary>
    public T Field<T>(string name) => Field<T>(MainPage, name);

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner);

    /// <summary>A port on this machine's loopback that nothing listens on.</summary>
    public static int FreePort()
    {
        // Port 0 lets the system choose an unused port, which is read back from LocalEndpoint
        // before the listener is stopped.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A page on this machine's loopback: every path answers 200.</summary>
    public static readonly string Site = Serve();

    private static string Serve()
    {
        var http = new System.Net.HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{FreePort()}/");
        http.Start();
        // Answers every request on a pool thread with status 200 and a small empty HTML page, for
        // as long as the test process lives.
        _ = Task.Run(async () => { while (true) (await http.GetContextAsync()).Response.Close("<html></html>"u8.ToArray(), false); });
        // The prefix ends in a slash, so callers append paths such as pos directly.
        return http.Prefixes.First();
    }

    public static void Until(Func<bool> condition, int timeoutMs, string what)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException($"Timed out waiting for {what}");
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        _input.End();
        // Ending the input makes the app's next ReadLine return null, and the join then waits up
        // to 10 seconds for the app thread to finish.
        _thread.Join(10000);
    }

    private sealed class LineReader : TextReader
    {
        private readonly BlockingCollection<string> _lines = new();
        public void Add(string line) => _lines.Add(line);
        public void End() => _lines.CompleteAdding();
        /// <summary>
        /// Blocks until a line arrives; after End, once the queue is empty, TryTake fails and the
        /// null marks the end of input.
        /// </summary>
        public override string ReadLine() => _lines.TryTake(out var line, Timeout.Infinite) ? line : null;
    }

    private sealed class LineWriter : TextWriter
    {
        private readonly List<string> _lines = new();
        private readonly System.Text.StringBuilder _current = new();
        public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
        /// <summary>
        /// Copies under the same lock that Write takes, so callers can enumerate the copy while the
        /// app keeps writing.
        /// </summary>
        public List<string> Snapshot() { lock (_lines) return _lines.ToList(); }

        public override void Write(char value)
        {
            lock (_lines)
            {
                // Only a newline completes a line, and a trailing carriage return is removed from
                // it; text after the last newline does not appear in Snapshot.
                if (value == '\n') { _lines.Add(_current.ToString().TrimEnd('\r')); _current.Clear(); }
                else _current.Append(value);
            }
        }
    }
}
