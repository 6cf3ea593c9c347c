/*
 * Reaches ClickRun.exe in two ways. Launcher.Run starts it under mono with a private HOME and
 * manifest URL. The other helpers load the same assembly and call its non-public static methods
 * and nested Manifest type by reflection. Both read the exe from the test output folder, where it
 * must exist before Launcher is first touched. FileServer serves in-memory bytes over HttpListener
 * on a loopback port and answers 404 for unknown names, so tests fill Files before the launcher
 * requests them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

// Reaches the launcher the two ways the tests need: the built ClickRun.exe under mono, as a
// user starts it, and its private rules by reflection.
static class Launcher {
    /// <summary>
    /// The assembly is loaded during static initialization, and GetType with true throws if
    /// ClickRunLauncher is absent, which fails the first test that touches Launcher.
    /// </summary>
    public static readonly string ExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClickRun.exe");
    static readonly Type Type = Assembly.LoadFrom(ExePath).GetType("ClickRunLauncher", true);

    public static object Call(string name, params object[] args) {
        var method = Type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
        // Only non-public static methods are found. Unwrapping TargetInvocationException lets
        // Assert.Throws see the launcher's own exception type, such as InvalidDataException.
        try { return method.Invoke(null, args); } catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    public static object Manifest(string json) {
        try {
            // FromJson is invoked with a null target, so it is a static method of the non-public
            // nested Manifest type.
            return Type.GetNestedType("Manifest", BindingFlags.NonPublic).GetMethod("FromJson").Invoke(null, new object[] { json });
        } catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    public static string NewFolder() {
        // A GUID in N format gives a new 32-hex-digit name on each call, so tests never share
        // folders; nothing deletes them afterward.
        var dir = Path.Combine(Path.GetTempPath(), "clickrun-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // The user's local application-data folder under Mono, for a HOME of the test's.
    public static string AppRoot(string home) { return Path.Combine(home, ".local", "share", "rv8"); }

    public static string LogText(string logsDir) {
        var sb = new StringBuilder();
        // Concatenates every update-*.log in the order GetFiles returns them. A missing folder
        // gives an empty string, so DoesNotContain checks pass when nothing was logged.
        if (Directory.Exists(logsDir)) foreach (var f in Directory.GetFiles(logsDir, "update-*.log")) sb.Append(File.ReadAllText(f));
        return sb.ToString();
    }

    public static int FreePort() {
        // Binding to port 0 lets the operating system pick a free port. The port is released at
        // once, so the caller reuses a port that was free a moment earlier.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // A port on this machine with nothing listening on it.
    public static string UnreachableUrl() { return "http://127.0.0.1:" + FreePort() + "/manifest.json"; }

    // Starts ClickRun.exe with its own HOME and waits for it and for the rv8 it starts.
    public static int Run(string home, string manifestUrl, out string output, params string[] args) {
        // Only the exe path is quoted, and the arguments are joined with spaces, so each test
        // argument must be free of spaces.
        var psi = new ProcessStartInfo("mono", "\"" + ExePath + "\" " + string.Join(" ", args)) {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        // HOME fixes the folder that AppRoot(home) predicts. Removing XDG_DATA_HOME and
        // RV8_NO_UPDATE keeps values inherited from the test runner out of the run.
        psi.EnvironmentVariables["HOME"] = home;
        psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
        psi.EnvironmentVariables.Remove("RV8_NO_UPDATE");
        psi.EnvironmentVariables["RV8_UPDATE_MANIFEST_URL"] = manifestUrl;
        using (var process = Process.Start(psi)) {
            // Reading starts before the wait, so a full pipe cannot block the launcher. The read
            // ends only when every holder of the pipe, including the program the launcher starts,
            // has closed it; hence the second, separate wait.
            var reading = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(60000)) { process.Kill(); throw new TimeoutException("ClickRun.exe did not end"); }
            Assert.True(reading.Wait(30000), "rv8 did not end");
            output = reading.Result;
            return process.ExitCode;
        }
    }
}

// A static update server on 127.0.0.1, as the launcher's users run one.
sealed class FileServer : IDisposable {
    readonly HttpListener _listener = new HttpListener();
    public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    public readonly string BaseUrl;

    public FileServer() {
        // HttpListener requires a prefix ending in '/'.
        BaseUrl = "http://127.0.0.1:" + Launcher.FreePort() + "/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve() {
        while (_listener.IsListening) {
            HttpListenerContext context;
            // GetContext throws once Dispose closes the listener, and that ends the background
            // thread.
            try { context = _listener.GetContext(); } catch { return; }
            byte[] body;
            // The request path without its leading slash is the key, so "/manifest.json" finds
            // Files["manifest.json"].
            if (Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out body)) {
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            } else {
                context.Response.StatusCode = 404;
            }
            // Closing sends the response, including an empty 404, so the launcher's request
            // completes.
            context.Response.Close();
        }
    }

    public void Dispose() { _listener.Close(); }
}
