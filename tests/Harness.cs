/*
 * Runs each test against its own world: the constructor copies the sample server data into a fresh
 * temporary folder, picks a free loopback port and starts LauncherServer.exe under mono on that
 * copy. Launch then runs Example.exe in a separate working folder, feeds it every command at once
 * on standard input and returns its printed output once it exits. Shows cuts that output into the
 * blocks printed by each `show` command. Both programs get the server address through the
 * LAUNCHER_SERVER_URL variable, so Url must be set before any process starts, and Dispose kills
 * the server and deletes the whole folder.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

// The launcher keeps its state in the working folder and the environment, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The server stand-in over a fresh copy of the sample data, and the launcher run in its own
/// working folder with typed commands, as a user starts them.
/// </summary>
public sealed class Harness : IDisposable
{
    /// <summary>
    /// The server's copy of the sample data; tests edit or remove files here to change what the
    /// server answers.
    /// </summary>
    public readonly string Data;
    /// <summary>
    /// The launcher's working folder, where it keeps cfg.bin, downloads and installed builds.
    /// </summary>
    public readonly string Work;
    public readonly string Url;
    /// <summary>
    /// Filled from the server's output on a reader thread, so writers lock on the builder itself.
    /// </summary>
    public readonly StringBuilder ServerLog = new StringBuilder();
    private readonly string _root;
    private readonly Process _server;

    public Harness()
    {
        // A new GUID per harness keeps the data and working folders of one test apart from every
        // other test.
        _root = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
        Data = Path.Combine(_root, "data");
        Work = Path.Combine(_root, "work");
        Directory.CreateDirectory(Work);
        string _sample = Path.Combine(RepoFolder(), "stubs", "LauncherServer", "data");
        foreach (string _file in Directory.GetFiles(_sample, "*", SearchOption.AllDirectories))
        {
            // Cutting the sample folder's path and its separator leaves the path relative to that
            // folder, so the copy keeps the same tree under Data.
            string _copy = Path.Combine(Data, _file.Substring(_sample.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(_copy));
            File.Copy(_file, _copy);
        }

        // Binding port 0 lets the system choose a free port; the listener is stopped at once so
        // the server can bind that port.
        TcpListener _probe = new TcpListener(IPAddress.Loopback, 0);
        _probe.Start();
        int _port = ((IPEndPoint)_probe.LocalEndpoint).Port;
        _probe.Stop();
        Url = "http://127.0.0.1:" + _port + "/";

        // The server takes the port and the quoted data folder as arguments. Url is already set,
        // which matters because Mono puts it into every process's environment.
        _server = Mono("LauncherServer.exe", _port + " \"" + Data + "\"", _root);
        _server.OutputDataReceived += (s, e) => { lock (ServerLog) ServerLog.AppendLine(e.Data); };
        _server.BeginOutputReadLine();
        // Polls up to 200 times at 50 ms, about 10 seconds, for the server's "Listening" line, and
        // carries on either way.
        for (int i = 0; i < 200 && !ServerLog.ToString().Contains("Listening"); i++)
            Thread.Sleep(50);
    }

    /// <summary>Runs the launcher on these commands until it quits and returns what it printed.</summary>
    public string Launch(params string[] commands)
    {
        Process _launcher = Mono("Example.exe", string.Empty, Work);
        StringBuilder _output = new StringBuilder();
        _launcher.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
        _launcher.BeginOutputReadLine();
        // All commands go in at once, one per line, and closing the input lets the launcher see
        // that no more commands will come.
        _launcher.StandardInput.Write(string.Join("\n", commands) + "\n");
        _launcher.StandardInput.Close();
        // Gives the launcher 120000 ms, two minutes, and kills it if it is still running. The
        // second WaitForExit without a timeout also waits for the redirected output to be fully
        // read, so the assertion message and the result hold every line.
        bool _ended = _launcher.WaitForExit(120000);
        if (!_ended)
            _launcher.Kill();
        _launcher.WaitForExit();
        Assert.True(_ended, "the launcher did not quit:\n" + _output);
        lock (_output)
            return _output.ToString();
    }

    /// <summary>The commands that log a sample user in and let the launcher settle.</summary>
    public static string[] LogIn(string username, params string[] more)
    {
        // Each sample user's password is the username followed by "123". The first wait lets the
        // login screen appear and the last lets the launcher settle after logging in.
        string[] _login = { "wait 2", "type username " + username, "type password " + username + "123", "click Login", "wait 1.5" };
        string[] _all = new string[_login.Length + more.Length];
        _login.CopyTo(_all, 0);
        more.CopyTo(_all, _login.Length);
        return _all;
    }

    public void StopServer()
    {
        _server.Kill();
    }

    /// <summary>
    /// Reads the config the launcher saved in its working folder, deserialized through
    /// VersionDeserializationBinder.
    /// </summary>
    public ConfigData Config()
    {
        using (FileStream _file = File.OpenRead(Path.Combine(Work, "cfg.bin")))
        {
            BinaryFormatter _formatter = new BinaryFormatter();
            _formatter.Binder = new VersionDeserializationBinder();
            return (ConfigData)_formatter.Deserialize(_file);
        }
    }

    public void Dispose()
    {
        // The server may already be gone after StopServer, so it is killed only while it runs, and
        // waited for before its folder is deleted.
        if (!_server.HasExited)
            _server.Kill();
        _server.WaitForExit();
        Directory.Delete(_root, true);
    }

    /// <summary>What each `show` in a launcher's output printed, in order.</summary>
    public static string[] Shows(string output)
    {
        // Part 0 is the text before the first show and is skipped. Each later part is cut at the
        // next line that starts with "---", so every show block must be closed by such a line; for
        // "a--- show\nX\n---" the result is one entry, "\nX".
        string[] _parts = output.Split(new[] { "--- show" }, StringSplitOptions.None);
        string[] _shows = new string[_parts.Length - 1];
        for (int i = 1; i < _parts.Length; i++)
            _shows[i - 1] = _parts[i].Substring(0, _parts[i].IndexOf("\n---"));
        return _shows;
    }

    private Process Mono(string program, string arguments, string folder)
    {
        // The programs sit beside the test assembly and are run through mono.
        string _exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'), program);
        ProcessStartInfo _info = new ProcessStartInfo("mono", "\"" + _exe + "\" " + arguments);
        _info.WorkingDirectory = folder;
        _info.UseShellExecute = false;
        _info.RedirectStandardInput = true;
        _info.RedirectStandardOutput = true;
        _info.EnvironmentVariables["LAUNCHER_SERVER_URL"] = Url;
        return Process.Start(_info);
    }

    private static string RepoFolder()
    {
        // Walks up from the test assembly's folder until one holds a "stubs" folder, taken as the
        // repository root.
        string _folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        while (!Directory.Exists(Path.Combine(_folder, "stubs")))
            _folder = Path.GetDirectoryName(_folder);
        return _folder;
    }
}
