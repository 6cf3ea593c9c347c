/*
 * Runs ClickRun.exe end to end through Launcher.Run, each test with a fresh HOME folder, and
 * checks the exit code, standard output, files left on disk and the update-*.log text. Every run
 * is given a manifest URL. Most tests point it at a loopback port with nothing listening, so the
 * fetch fails and only the bundled payload is used; one test serves a manifest from a local
 * FileServer. Within a test, the later runs depend on what the first run left on disk.
 */
using System.IO;
using System.Text;
using Xunit;

// The launcher's jobs, run as a user runs them: the built ClickRun.exe under mono.
public class JobTests {
    /// <summary>
    /// Counts the occurrences of part by how much text shrinks when they are all removed: "payload
    /// extracted" is 17 characters, so two occurrences shrink the text by 34, and 34 / 17 = 2.
    /// </summary>
    static int Count(string text, string part) {
        return (text.Length - text.Replace(part, "").Length) / part.Length;
    }

    [Fact]
    public void FirstStartInstallsAndStartsRv8AndSecondStartKeepsTheInstall() {
        var home = Launcher.NewFolder();
        var runtime = Path.Combine(Launcher.AppRoot(home), "runtime");
        string output;

        // With no reachable manifest the first run still exits 0, unpacks into AppRoot/runtime,
        // writes payload.sha256 beside it, and starts the program with runtime as its working
        // folder.
        Assert.Equal(0, Launcher.Run(home, Launcher.UnreachableUrl(), out output));
        Assert.Contains("rv8-gui started in " + runtime, output);
        Assert.True(File.Exists(Path.Combine(Launcher.AppRoot(home), "payload.sha256")));
        Assert.Contains("\"version\":\"0.16.0\"", File.ReadAllText(Path.Combine(runtime, "version.json")));

        // A file the user adds to runtime must survive the second run, which shows that the
        // install was not unpacked again.
        File.WriteAllText(Path.Combine(runtime, "added.txt"), "mine");
        Assert.Equal(0, Launcher.Run(home, Launcher.UnreachableUrl(), out output));
        Assert.Contains("rv8-gui started in " + runtime, output);
        Assert.True(File.Exists(Path.Combine(runtime, "added.txt")));
        var log = Launcher.LogText(Path.Combine(Launcher.AppRoot(home), "logs"));
        // Across both runs there is exactly one extraction, and the failed fetch is only logged;
        // it does not stop the start.
        Assert.Equal(1, Count(log, "payload extracted, version 0.16.0"));
        Assert.Contains("manifest fetch failed", log);
    }

    [Fact]
    public void ChangedPayloadIsUnpackedAgainKeepingUserData() {
        var home = Launcher.NewFolder();
        // The --runtime-dir folder lies outside AppRoot, so payload.sha256 and logs are looked for
        // in its parent folder.
        var runtime = Path.Combine(Launcher.NewFolder(), "rt");
        string output;
        // Because --no-update is passed, the log must not contain the fetch failure.
        Assert.Equal(0, Launcher.Run(home, Launcher.UnreachableUrl(), out output, "--quiet", "--no-update", "--runtime-dir", runtime));
        Directory.CreateDirectory(Path.Combine(runtime, "models"));
        File.WriteAllText(Path.Combine(runtime, "models", "m.bin"), "model");
        // User data of three kinds: a models folder, a file with a non-ASCII name and a license
        // file. Each must come through a re-extraction unchanged.
        File.WriteAllText(Path.Combine(runtime, "配置.ini"), "config", Encoding.UTF8);
        File.WriteAllText(Path.Combine(runtime, "rv8-license.json"), "{}");
        // Overwriting the recorded hash makes the bundled payload look changed, which forces a
        // second extraction on the next run.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(runtime), "payload.sha256"), "older");

        Assert.Equal(0, Launcher.Run(home, Launcher.UnreachableUrl(), out output, "--quiet", "--no-update", "--runtime-dir", runtime));
        Assert.Contains("rv8-gui started in " + runtime, output);
        Assert.Equal("model", File.ReadAllText(Path.Combine(runtime, "models", "m.bin")));
        Assert.Equal("config", File.ReadAllText(Path.Combine(runtime, "配置.ini")));
        Assert.True(File.Exists(Path.Combine(runtime, "rv8-license.json")));
        var log = Launcher.LogText(Path.Combine(Path.GetDirectoryName(runtime), "logs"));
        // Counting the shorter phrase matches both extraction lines whatever version follows them.
        Assert.Equal(2, Count(log, "payload extracted"));
        Assert.DoesNotContain("manifest fetch failed", log);
    }

    [Fact]
    public void BadArgumentExitsWithOne() {
        var home = Launcher.NewFolder();
        string output;
        // An unknown argument exits 1 and is logged with its reason, and nothing is installed.
        Assert.Equal(1, Launcher.Run(home, Launcher.UnreachableUrl(), out output, "--bogus"));
        Assert.Contains("bad arguments: unknown argument: --bogus", Launcher.LogText(Path.Combine(Launcher.AppRoot(home), "logs")));
        Assert.False(Directory.Exists(Path.Combine(Launcher.AppRoot(home), "runtime")));
    }

    [Fact]
    public void ManifestNotSignedByTheBuiltInKeyIsRefused() {
        var home = Launcher.NewFolder();
        var runtime = Path.Combine(Launcher.AppRoot(home), "runtime");
        string output;
        // The sig field is 86 'A' characters that the built-in key did not sign, and the package
        // hash is a run of zeros, so the update must be refused at the signature.
        using (var server = new FileServer()) {
            var package = Encoding.UTF8.GetBytes("not a real package");
            server.Files["rv8-0.17.0.zip"] = package;
            server.Files["manifest.json"] = Encoding.UTF8.GetBytes(
                "{\"version\":\"0.17.0\",\"sig\":\"" + new string('A', 86) + "\",\"package\":{\"url\":\"" + server.BaseUrl +
                "rv8-0.17.0.zip\",\"size\":" + package.Length + ",\"sha256\":\"" + new string('0', 64) + "\"}}");
            var url = server.BaseUrl + "manifest.json";

            // --check-only prints installed, remote and the signature verdict and exits 4; the
            // invalid signature gives update=0 even though 0.17.0 is newer.
            Assert.Equal(4, Launcher.Run(home, url, out output, "--check-only"));
            Assert.Contains("installed=0.16.0 remote=0.17.0 signature=invalid update=0", output);

            // The version stamp is recorded after installing without an update, so the refused
            // update can be shown to leave it unchanged.
            Assert.Equal(0, Launcher.Run(home, url, out output, "--quiet", "--no-update"));
            var stamp = File.ReadAllText(Path.Combine(runtime, "version.json"));
            // --update-only against the refused manifest exits 1, leaves version.json alone and
            // starts nothing.
            Assert.Equal(1, Launcher.Run(home, url, out output, "--update-only"));
            Assert.Equal(stamp, File.ReadAllText(Path.Combine(runtime, "version.json")));
            Assert.DoesNotContain("rv8-gui started", output);
            var log = Launcher.LogText(Path.Combine(Launcher.AppRoot(home), "logs"));
            Assert.Contains("update skipped", log);
            Assert.DoesNotContain("signature verification error", log);
        }

        // Once the server is disposed, its port refuses connections; --check-only then reports
        // remote=none and exits 1.
        Assert.Equal(1, Launcher.Run(home, Launcher.UnreachableUrl(), out output, "--check-only"));
        Assert.Contains("installed=0.16.0 remote=none", output);
    }
}
