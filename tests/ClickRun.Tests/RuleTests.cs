/*
 * Calls the launcher's private install and update steps one at a time by reflection, without
 * starting a process, and checks what each accepts and refuses. Zip builds in-memory archives
 * whose entries contain their own names. Hex gives the lowercase SHA-256 text that a manifest's
 * sha256 field carries. Verify passes a manifest through FromJson and SigningPayload before
 * VerifySignature. The update test chains DownloadPackage, VerifyPackage, PrepareStaging,
 * PreserveUserData and SwapRuntime over one temporary folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// The rules the install and the update rest on, reached by reflection as the launcher calls them.
public class RuleTests {
    // A P-256 key pair made once outside the project; only its public half and one signature are kept.
    const string TestKeyX = "-XZeuepHqDuElnSmwTDuqKhnw--YRrP--kpmHXTxpYg";
    const string TestKeyY = "BXvCErBYxNcRwah223y5WETVdRGuxZhL229Fzvyt85A";
    const string TestSignature = "hV7bgziE_3XgmPc2YQfzhJWMsBrUDjNhgxmY_K9ucK0PJVoesDIJPEr4IxZLoGV4GQlSpdm-94Stx0ju6v75XQ";
    /// <summary>
    /// Verify turns this JSON into its signing payload, and TestSignature must verify against that
    /// payload with TestKeyX and TestKeyY; changing only the version must break it.
    /// </summary>
    const string SignedManifest = "{\"channel\":\"stable\",\"version\":\"0.17.0\",\"min_supported\":\"0.0.0\",\"mandatory\":false," +
        "\"published_at\":\"2026-12-01\",\"notes_ar\":\"إصلاحات\",\"package\":{\"url\":\"https://rv8-updates.example/rv8-0.17.0.zip\"," +
        "\"size\":1234,\"sha256\":\"abababababababababababababababababababababababababababababababab\"}}";

    /// <summary>
    /// Only X varies between calls; Y is always TestKeyY.
    /// </summary>
    static bool Verify(string manifestJson, string signature, string x) {
        var manifest = Launcher.Manifest(manifestJson);
        var payload = (string)manifest.GetType().GetMethod("SigningPayload").Invoke(manifest, null);
        return (bool)Launcher.Call("VerifySignature", payload, signature, x, TestKeyY);
    }

    /// <summary>
    /// Passing true leaves buffer open after the archive is disposed. Disposing writes the end of
    /// the archive, so ToArray returns a complete zip.
    /// </summary>
    static byte[] Zip(params string[] names) {
        var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true)) {
            foreach (var name in names) using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(name);
        }
        return buffer.ToArray();
    }

    static string Hex(byte[] data) {
        // BitConverter gives dash-separated uppercase pairs; dropping the dashes and lowering the
        // case leaves 64 lowercase hex digits.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    [Fact]
    public void ExtractZipRefusesAnEntryThatClimbsOutOfTheTarget() {
        var target = Path.Combine(Launcher.NewFolder(), "runtime");
        Directory.CreateDirectory(target);
        // The second entry, "../x", resolves to the target's parent folder. Extraction must throw
        // InvalidDataException and leave no x beside target.
        Assert.Throws<InvalidDataException>(() => Launcher.Call("ExtractZip", new MemoryStream(Zip("rv8-gui.exe", "../x")), target));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(target), "x")));
    }

    [Fact]
    public void SignatureIsAcceptedOnlyForTheSignedFieldsAndAWellFormedKey() {
        // Only the original payload passes. A changed version, a signature cut to 80 characters or
        // an X cut to 40 characters must each return false rather than throw.
        Assert.True(Verify(SignedManifest, TestSignature, TestKeyX));
        Assert.False(Verify(SignedManifest.Replace("0.17.0", "0.17.1"), TestSignature, TestKeyX));
        Assert.False(Verify(SignedManifest, TestSignature.Substring(0, 80), TestKeyX));
        Assert.False(Verify(SignedManifest, TestSignature, TestKeyX.Substring(0, 40)));
    }

    [Fact]
    public void ManifestNeedsItsFieldsAndAnHttpsOrLoopbackPackageAndVersionsCompareByNumber() {
        const string valid = "{\"version\":\"0.17.0\",\"package\":{\"url\":\"URL\",\"sha256\":\"ab\"}}";
        Assert.Throws<InvalidDataException>(() => Launcher.Manifest(valid.Replace("\"version\":\"0.17.0\",", "")));
        Assert.Throws<InvalidDataException>(() => Launcher.Manifest(valid.Replace("URL", "http://rv8-updates.example/p.zip")));
        Assert.NotNull(Launcher.Manifest(valid.Replace("URL", "http://127.0.0.1:8000/p.zip")));

        // CompareVersions is reached through the manifest's type and invoked with a null target,
        // so it is static.
        var compare = Launcher.Manifest(valid.Replace("URL", "https://x/p.zip")).GetType().GetMethod("CompareVersions");
        Func<string, string, int> cmp = (a, b) => (int)compare.Invoke(null, new object[] { a, b });
        // Parts compare as numbers: 16 > 9 gives 1, 9 < 17 gives -1, and 1.0 equals 1.0.0.
        Assert.Equal(1, cmp("0.16.0", "0.9.0"));
        Assert.Equal(-1, cmp("0.9.0", "0.17.0"));
        Assert.Equal(0, cmp("1.0", "1.0.0"));
    }

    // TryUpdate's steps once a manifest's signature has passed, which no manifest made here does.
    [Fact]
    public void UpdateStepsDownloadVerifyStageKeepUserDataAndSwap() {
        var root = Launcher.NewFolder();
        var runtime = Path.Combine(root, "runtime");
        var staging = Path.Combine(root, "update", "staging");
        var package = Path.Combine(root, "update", "rv8-0.17.0.zip");
        Directory.CreateDirectory(Path.Combine(runtime, "models"));
        File.WriteAllText(Path.Combine(runtime, "models", "m.bin"), "model");
        File.WriteAllText(Path.Combine(runtime, "配置.ini"), "config");
        File.WriteAllText(Path.Combine(root, "outside"), "not user data");
        Directory.CreateDirectory(Path.Combine(root, "update"));

        using (var server = new FileServer()) {
            var good = Zip("rv8-gui.exe", "lib/core.dll");
            server.Files["good.zip"] = good;
            server.Files["bare.zip"] = Zip("readme.txt");
            Func<string, long, string, object> manifest = (name, size, sha) => Launcher.Manifest(
                "{\"version\":\"0.17.0\",\"package\":{\"url\":\"" + server.BaseUrl + name + "\",\"size\":" + size + ",\"sha256\":\"" + sha + "\"}}");

            // The size 0 and hash "00" do not stop DownloadPackage; the zip lacks rv8-gui.exe, so
            // PrepareStaging refuses it.
            var bare = manifest("bare.zip", 0, "00");
            Launcher.Call("DownloadPackage", bare, package, null);
            Assert.Throws<InvalidDataException>(() => Launcher.Call("PrepareStaging", package, staging));

            Launcher.Call("DownloadPackage", manifest("good.zip", 0, "00"), package, null);
            // The second download replaces the earlier file with exactly the served bytes.
            Assert.Equal(good, File.ReadAllBytes(package));
            // A size off by one or the hash of other data throws. The correct hash in upper case
            // passes, so the hex comparison ignores case.
            Assert.Throws<InvalidDataException>(() => Launcher.Call("VerifyPackage", manifest("good.zip", good.Length + 1, Hex(good)), package));
            Assert.Throws<InvalidDataException>(() => Launcher.Call("VerifyPackage", manifest("good.zip", good.Length, Hex(new byte[1])), package));
            Launcher.Call("VerifyPackage", manifest("good.zip", good.Length, Hex(good).ToUpperInvariant()), package);
        }

        // The server is disposed by now, so staging works from the downloaded file alone.
        Launcher.Call("PrepareStaging", package, staging);
        // "../outside" points past runtime and must not be copied, so no outside file appears next
        // to staging.
        Launcher.Call("PreserveUserData", runtime, staging, new[] { "models", "配置.ini", "../outside" });
        Assert.Equal("model", File.ReadAllText(Path.Combine(staging, "models", "m.bin")));
        Assert.Equal("config", File.ReadAllText(Path.Combine(staging, "配置.ini")));
        Assert.False(File.Exists(Path.Combine(root, "update", "outside")));

        // Staging's content takes runtime's place with the preserved models included, and neither
        // staging nor runtime.previous remains.
        Launcher.Call("SwapRuntime", runtime, staging);
        Assert.True(File.Exists(Path.Combine(runtime, "lib", "core.dll")));
        Assert.True(File.Exists(Path.Combine(runtime, "models", "m.bin")));
        Assert.False(Directory.Exists(staging));
        Assert.False(Directory.Exists(runtime + ".previous"));
    }
}
