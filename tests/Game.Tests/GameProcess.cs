using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>Runs the built game as a player or server would, feeding device commands and reading what it prints.</summary>
public sealed class GameProcess : IDisposable
{
    /// <summary>Every process a test started; the test's Dispose ends them, even after a failed step.</summary>
    public static readonly System.Collections.Generic.List<GameProcess> Started = new System.Collections.Generic.List<GameProcess>();
    readonly Process _process;
    readonly StringBuilder _output = new StringBuilder();
    int _read;
    public readonly string Home;

    public static readonly string GameDll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../../src/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0/Game.dll"));

    public GameProcess(string args, string home = null)
    {
        Home = home ?? Directory.CreateTempSubdirectory("game-home").FullName;
        var info = new ProcessStartInfo("dotnet", $"\"{GameDll}\" {args}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
            StandardOutputEncoding = Encoding.UTF8,
        };
        info.Environment["HOME"] = Home;
        _process = Process.Start(info);
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.Append(e.Data).Append('\n'); };
        _process.BeginOutputReadLine();
        Started.Add(this);
    }

    public static GameProcess Player(string home = null) => new GameProcess("-ip 127.0.0.1", home);

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public string Log { get { lock (_output) return _output.ToString(); } }

    /// <summary>Sends command lines, one per line.</summary>
    public GameProcess Do(string commands)
    {
        _process.StandardInput.Write(commands.Replace("; ", "\n") + "\n");
        _process.StandardInput.Flush();
        return this;
    }

    /// <summary>Waits until the output after the last read holds text; returns that output.</summary>
    public string WaitFor(string text, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            string log = Log;
            int at = log.IndexOf(text, _read, StringComparison.Ordinal);
            if (at >= 0) { string seen = log.Substring(_read, at + text.Length - _read); _read = at + text.Length; return seen; }
            if (_process.HasExited && log.Length == Log.Length) break;
            Thread.Sleep(50);
        }
        Assert.Fail($"'{text}' not seen. Output:\n{Log.Substring(_read)}");
        return null;
    }

    /// <summary>What the player sees now.</summary>
    public string Screen()
    {
        Do("screen");
        string upTo = WaitFor("=== end");
        return upTo.Substring(upTo.LastIndexOf("=== screen", StringComparison.Ordinal));
    }

    /// <summary>Every screen, a tenth of a second apart, for a while: for what shows only briefly.</summary>
    public string Watch(double seconds)
    {
        Do(string.Join("; ", System.Linq.Enumerable.Repeat("screen; wait 0.1", (int)(seconds * 10))) + "; screen");
        string seen = "";
        for (int i = 0; i <= (int)(seconds * 10); i++) seen += WaitFor("=== end");
        return seen;
    }

    public bool Exited(int seconds = 10) => _process.WaitForExit(seconds * 1000);

    public void Dispose()
    {
        try { if (!_process.HasExited) { _process.Kill(true); _process.WaitForExit(); } }
        catch (System.InvalidOperationException) { }
    }
}
