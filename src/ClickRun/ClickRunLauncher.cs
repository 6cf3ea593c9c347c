/*
 * Unpacks a zip embedded in the assembly into a per-user runtime folder, can replace that runtime
 * from a signed remote manifest, and then starts the GUI executable from it. Main parses the
 * arguments and hands off to Run. Run sets the log folder and calls EnsurePayload, which
 * re-extracts whenever the embedded zip's SHA-256 differs from the stored marker or the exe is
 * missing. Run then calls TryUpdate, which fetches the manifest and checks its ECDSA signature and
 * version. Unless the update is mandatory, it asks the user. Then, under a named mutex, it
 * downloads the package, checks its size and hash, extracts it to staging, carries user data over
 * and swaps the folders. First-time extraction and updates both go through ExtractZip,
 * PreserveUserData and SwapRuntime.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Apart from constants, the only shared state is the static _logDir, which Run sets and Log reads.
/// </summary>
static class ClickRunLauncher {
    /// <summary>
    /// These must match resource names built into the assembly. If they don't,
    /// GetManifestResourceStream returns null: EnsurePayload then throws, and EmbeddedVersion falls
    /// back to "0.0.0".
    /// </summary>
    const string ResourceName = "rv8ClickRun.payload.zip";
    const string VersionResourceName = "rv8ClickRun.version.txt";
    const string AppFolderName = "rv8";
    const string RuntimeFolderName = "runtime";
    /// <summary>
    /// The marker lives in the parent of the runtime folder, not inside it, so it survives
    /// SwapRuntime replacing the whole runtime folder.
    /// </summary>
    const string MarkerFileName = "payload.sha256";
    /// <summary>
    /// version.json sits inside the runtime folder, so every swap must be followed by WriteVersion;
    /// both the extraction path and the update path do this.
    /// </summary>
    const string VersionFileName = "version.json";
    const string ExeName = "rv8-gui.exe";

    const string DefaultManifestUrl = "https://rv8-updates.example/downloads/updates/manifest.json";

    /// <summary>
    /// The "Local\" prefix scopes this mutex to the current Windows session.
    /// </summary>
    const string UpdateMutexName = @"Local\rv8-update-single-instance";

    // Hard ceiling so a dead update server can never hang a launch.
    const int HttpTimeoutSeconds = 10;

    sealed class Options {
        public bool NoUpdate;
        public bool UpdateOnly;
        public bool Quiet;
        public bool CheckOnly;
        /// <summary>
        /// The environment value is read when Parse creates the instance, so a later --manifest-url
        /// argument replaces it.
        /// </summary>
        public string ManifestUrl = Environment.GetEnvironmentVariable("RV8_UPDATE_MANIFEST_URL") ?? DefaultManifestUrl;
        /// <summary>
        /// Stays null unless --runtime-dir is given; Run then uses LocalAppData\rv8\runtime.
        /// </summary>
        public string RuntimeDir;

        /// <summary>
        /// Flags may repeat; a repeated value option keeps its last value. An unknown argument or a
        /// missing value throws ArgumentException, which Main logs before returning 1. For example,
        /// ["--runtime-dir", "x", "--quiet"] gives RuntimeDir as the full path of x and Quiet true.
        /// </summary>
        public static Options Parse(string[] args) {
            var opts = new Options();
            for (var i = 0; i < args.Length; i++) {
                var arg = args[i];
                switch (arg) {
                    case "--no-update": opts.NoUpdate = true; break;
                    case "--update-only": opts.UpdateOnly = true; break;
                    case "--quiet": opts.Quiet = true; break;
                    case "--check-only": opts.CheckOnly = true; break;
                    case "--runtime-dir": opts.RuntimeDir = Path.GetFullPath(NeedValue(args, ref i, arg)); break;
                    case "--manifest-url": opts.ManifestUrl = NeedValue(args, ref i, arg); break;
                    default: throw new ArgumentException("unknown argument: " + arg);
                }
            }
            // --update-only implies quiet, so no splash window or prompt appears during an
            // update-only run.
            if (opts.UpdateOnly) opts.Quiet = true;
            return opts;
        }

        /// <summary>
        /// Through ref, the caller's index is moved onto the consumed value, so the loop's own i++
        /// then lands on the next flag.
        /// </summary>
        static string NeedValue(string[] args, ref int index, string name) {
            if (index + 1 >= args.Length) throw new ArgumentException("missing value for " + name);
            return args[++index];
        }
    }

    // What to do with a failed or unavailable update attempt.
    sealed class UpdateOutcome {
        /// <summary>
        /// Each factory sets at most one of these flags. Run reads Blocked and FailedUpdate to
        /// choose the exit code.
        /// </summary>
        public bool Changed;
        public bool Blocked;            // mandatory update that could not come through
        public bool FailedUpdate;       // tried to update but the download/verify failed
        public string Detail = "";

        /// <summary>
        /// Nothing was installed and nothing went wrong; Run carries on to launch with exit code 0.
        /// </summary>
        public static UpdateOutcome No(string detail) { return new UpdateOutcome { Detail = detail }; }
        /// <summary>
        /// Logged and mapped by Run to exit code 1, but the existing runtime is still launched.
        /// </summary>
        public static UpdateOutcome Failed(string detail) {
            var o = new UpdateOutcome { FailedUpdate = true, Detail = detail };
            Log("update skipped: " + detail);
            return o;
        }
        /// <summary>
        /// Run stops with exit code 2 and does not start the application.
        /// </summary>
        public static UpdateOutcome Block(string detail) {
            var o = new UpdateOutcome { Blocked = true, Detail = detail };
            Log("update blocked: " + detail);
            return o;
        }
        public static UpdateOutcome Updated(string version) { return new UpdateOutcome { Changed = true, Detail = version }; }
    }

    /// <summary>
    /// Field defaults apply only to a directly constructed instance. FromJson resets Version to ""
    /// when the key is absent so that its required-field check rejects the manifest.
    /// </summary>
    sealed class Manifest {
        public string Channel = "stable";
        public string Version = "0.0.0";
        public string MinSupported = "0.0.0";
        public bool Mandatory;
        public string PublishedAt = "";
        public string Notes = "";
        public string PackageUrl = "";
        public long Size;
        public string Sha256 = "";
        public string Signature = "";
        public string KeyId = "";
        public string[] Preserve;

        /// <summary>
        /// If the top-level JSON is not an object, the cast throws. Like any other parse error,
        /// this reaches TryUpdate's catch, where it is reported the same way as a failed
        /// connection.
        /// </summary>
        public static Manifest FromJson(string json) {
            if (json == null || json.Trim().Length == 0) throw new InvalidDataException("empty manifest");
            var parser = new JavaScriptSerializer();
            var data = (Dictionary<string, object>)parser.DeserializeObject(json);
            var m = new Manifest();
            m.Channel = Text(data, "channel", "stable");
            m.Version = Text(data, "version", "");
            m.MinSupported = Text(data, "min_supported", "0.0.0");
            m.PublishedAt = Text(data, "published_at", "");
            m.Notes = Text(data, "notes_ar", "");
            m.Signature = Text(data, "sig", "");
            m.KeyId = Text(data, "key_id", "");
            object md;
            // Counts as mandatory only when the JSON value is the boolean true; a string "true" or
            // the number 1 leaves it false.
            m.Mandatory = data.TryGetValue("mandatory", out md) && md is bool && (bool)md;

            object pkg;
            if (!data.TryGetValue("package", out pkg) || !(pkg is Dictionary<string, object>))
                throw new InvalidDataException("manifest has no package block");
            var p = (Dictionary<string, object>)pkg;
            m.PackageUrl = Text(p, "url", "");
            m.Sha256 = Text(p, "sha256", "");
            object size;
            // Convert.ToInt64 accepts the numeric types the serializer produces. A non-numeric
            // string here throws and rejects the manifest.
            if (p.TryGetValue("size", out size) && size != null) m.Size = Convert.ToInt64(size);

            object preserve;
            // Preserve is read only when the JSON holds an array. Otherwise it stays null, and
            // PreserveUserData then uses DefaultPreserve.
            if (data.TryGetValue("preserve", out preserve) && preserve is object[]) {
                var list = (object[])preserve;
                m.Preserve = new string[list.Length];
                for (var i = 0; i < list.Length; i++) m.Preserve[i] = Convert.ToString(list[i]);
            }

            if (m.Version.Length == 0 || m.PackageUrl.Length == 0 || m.Sha256.Length == 0)
                throw new InvalidDataException("manifest is missing required fields");
            if (!IsAcceptablePackageUrl(m.PackageUrl))
                throw new InvalidDataException("manifest package URL must use https");
            return m;
        }

        static string Text(Dictionary<string, object> data, string key, string fallback) {
            object value;
            if (!data.TryGetValue(key, out value) || value == null) return fallback;
            return Convert.ToString(value);
        }

        static bool IsAcceptablePackageUrl(string url) {
            if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return true;
            if (url.StartsWith("http://127.0.0.1:", StringComparison.OrdinalIgnoreCase)) return true;
            if (url.StartsWith("http://localhost:", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Builds the exact text the signature covers: a fixed tag line, then the fields in fixed
        /// order separated by '\n', ending with the SHA-256 hex of the UTF-8 notes. Size is
        /// formatted with the invariant culture and the hash lowercased, so locale and hex case do
        /// not change the text. Signature and KeyId are not part of it. Reordering or reformatting
        /// any line makes every existing signature fail.
        /// </summary>
        public string SigningPayload() {
            var notesHash = Sha256Hex(Encoding.UTF8.GetBytes(Notes ?? ""));
            var sb = new StringBuilder();
            sb.Append("rv8-update-v1").Append('\n');
            sb.Append(Channel).Append('\n');
            sb.Append(Version).Append('\n');
            sb.Append(MinSupported).Append('\n');
            sb.Append(Mandatory ? "1" : "0").Append('\n');
            sb.Append(PublishedAt).Append('\n');
            sb.Append(PackageUrl).Append('\n');
            sb.Append(Size.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            sb.Append(Sha256.ToLowerInvariant()).Append('\n');
            sb.Append(notesHash);
            return sb.ToString();
        }

        /// <summary>
        /// An empty signature is rejected at once. Otherwise VerifySignature checks it against a
        /// fixed public key given as base64url X and Y coordinates.
        /// </summary>
        public bool IsSignatureValid() {
            if (Signature.Length == 0 || "LCC3gK50V2Hgm-STR0VQBxjrrd7mwYz1FsdyvLHHHMQ".Length == 0) return false;
            return VerifySignature(SigningPayload(), Signature, "LCC3gK50V2Hgm-STR0VQBxjrrd7mwYz1FsdyvLHHHMQ", "kDidnmIBAJ939ggg-tskml9UAl7WE-hsJ14fReC4Wd4");
        }

        /// <summary>
        /// Strictly greater, so a manifest with the installed version is not treated as an update.
        /// </summary>
        public bool IsNewerThan(string installed) {
            return CompareVersions(Version, installed) > 0;
        }

        // Numeric, dot separated comparison: "0.17.0" > "0.16.0" > "0.9.0".
        public static int CompareVersions(string left, string right) {
            // "1.2" against "1.2.0": the lengths are 2 and 3, and the missing part counts as 0, so
            // the result is 0. "0.17.0" against "0.9.0": the second parts give 17 > 9, so the
            // result is 1.
            var a = Parse(left);
            var b = Parse(right);
            var length = Math.Max(a.Length, b.Length);
            for (var i = 0; i < length; i++) {
                var x = i < a.Length ? a[i] : 0;
                var y = i < b.Length ? b[i] : 0;
                if (x != y) return x > y ? 1 : -1;
            }
            return 0;
        }

        /// <summary>
        /// Each dot-separated part keeps only its leading digits: "2-beta" gives 2, "rc1" gives 0,
        /// and digits too large for int also give 0. A null or empty value gives [0].
        /// </summary>
        static int[] Parse(string value) {
            if (string.IsNullOrEmpty(value)) return new[] { 0 };
            var parts = value.Split('.');
            var numbers = new int[parts.Length];
            for (var i = 0; i < parts.Length; i++) {
                var digits = "";
                foreach (var c in parts[i]) { if (c < '0' || c > '9') break; digits += c; }
                int n;
                numbers[i] = int.TryParse(digits, out n) ? n : 0;
            }
            return numbers;
        }
    }

    /// <summary>
    /// A small top-most window with a marquee bar. No message loop runs for it, so each change is
    /// followed by Application.DoEvents to make it repaint on the calling thread.
    /// </summary>
    sealed class Splash : IDisposable {
        readonly Form _form;
        readonly Label _label;
        readonly ProgressBar _bar;

        public Splash(string text) {
            _form = new Form {
                Text = AppFolderName,
                Width = 460,
                Height = 150,
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ControlBox = false,
                TopMost = true
            };
            _label = new Label {
                Text = text,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = 60,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold)
            };
            _bar = new ProgressBar {
                Style = ProgressBarStyle.Marquee,
                Dock = DockStyle.Bottom,
                Height = 24,
                MarqueeAnimationSpeed = 30
            };
            _form.Controls.Add(_label);
            _form.Controls.Add(_bar);
            // Shown and pumped once so it is visible before the blocking extraction or download
            // starts on this same thread.
            _form.Show();
            Application.DoEvents();
        }

        public void SetText(string text) {
            // Errors are swallowed so that a UI failure can never abort extraction or an update.
            try { _label.Text = text; Application.DoEvents(); } catch {}
        }

        /// <summary>
        /// The first call switches the bar from marquee to continuous mode; after that, values are
        /// clamped to 0..100.
        /// </summary>
        public void SetProgress(int percent) {
            try {
                if (_bar.Style != ProgressBarStyle.Continuous) {
                    _bar.Style = ProgressBarStyle.Continuous;
                    _bar.MarqueeAnimationSpeed = 0;
                }
                _bar.Value = Math.Max(0, Math.Min(100, percent));
                Application.DoEvents();
            } catch {}
        }

        public void Dispose() {
            try { _form.Close(); _form.Dispose(); } catch {}
        }
    }

    /// <summary>
    /// Paths relative to the runtime folder. Used when the manifest gives no preserve list, and
    /// always when the embedded payload is re-extracted over an existing runtime.
    /// </summary>
    static readonly string[] DefaultPreserve = new[] { "models", "配置.ini", "rv8-license.json" };
    /// <summary>
    /// Null until Run sets it; Log falls back to LocalAppData\rv8\logs while it is unset.
    /// </summary>
    static string _logDir;

    /// <summary>
    /// WinForms windows and MessageBox need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        Options options;
        try {
            options = Options.Parse(args);
        } catch (Exception ex) {
            Log("bad arguments: " + ex.Message);
            return 1;
        }

        try {
            return Run(options);
        } catch (Exception ex) {
            Log("fatal: " + ex);
            // The error dialog appears only in interactive runs; quiet and update-only runs just
            // log it.
            if (!options.UpdateOnly && !options.Quiet) {
                MessageBox.Show("تعذر تشغيل rv8:\n\n" + ex.Message, AppFolderName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return 1;
        }
    }

    static int Run(Options options) {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appRoot = Path.Combine(localAppData, AppFolderName);
        var runtimeDir = options.RuntimeDir ?? Path.Combine(appRoot, RuntimeFolderName);
        Directory.CreateDirectory(appRoot);
        // With --runtime-dir D:\x\rt, logs go to D:\x\logs. Without it, they go to the default
        // logs folder under LocalApplicationData\rv8.
        _logDir = options.RuntimeDir != null
            ? Path.Combine(Path.GetDirectoryName(runtimeDir) ?? appRoot, "logs")
            : Path.Combine(appRoot, "logs");

        var embeddedVersion = EmbeddedVersion();

        // Check-only returns before any extraction or splash window, so it never changes the disk
        // apart from the log.
        if (options.CheckOnly) return CheckOnly(runtimeDir, options, embeddedVersion);

        var interactive = !(options.Quiet || options.UpdateOnly);
        Splash splash = interactive ? new Splash("جاري تجهيز rv8…") : null;

        int exitCode = 0;
        try {
            // Runs even with --no-update, so the runtime exists before any update or launch.
            EnsurePayload(runtimeDir, splash, embeddedVersion);

            // Skipped by --no-update or by the RV8_NO_UPDATE environment variable.
            if (!options.NoUpdate && !UpdateDisabledByEnvironment()) {
                var outcome = TryUpdate(runtimeDir, options, splash);
                if (outcome.Blocked) {
                    if (interactive) {
                        MessageBox.Show(
                            "هذه النسخة لم تعد مدعومة ولا يمكن تحميل التحديث المطلوب الآن.\n\n" +
                            outcome.Detail +
                            "\n\nحمّل النسخة الجديدة من:\nhttps://rv8-updates.example/download",
                            "rv8 — تحديث مطلوب", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    // The finally block still closes the splash window before returning 2; the
                    // application is not started.
                    return 2;
                }
                if (outcome.FailedUpdate) {
                    // The failure is reflected in the exit code, but launch continues with the
                    // runtime already in place.
                    exitCode = 1;
                }
            }
        } finally {
            if (splash != null) splash.Dispose();
        }

        // Update-only mode ends here and never starts the GUI.
        if (options.UpdateOnly) return exitCode;

        var exe = Path.Combine(runtimeDir, ExeName);
        if (!File.Exists(exe)) throw new FileNotFoundException("لم يتم العثور على rv8-gui.exe بعد التجهيز.");

        // The working directory is set to the runtime folder; the launcher returns 0 as soon as
        // the process starts, without waiting for it.
        var psi = new ProcessStartInfo(exe) {
            WorkingDirectory = runtimeDir,
            UseShellExecute = true
        };
        Process.Start(psi);
        return 0;
    }

    /// <summary>
    /// Re-extracts when the SHA-256 of the embedded zip differs from the stored marker or the exe
    /// is missing. The marker is written only after a successful swap, so a failed extraction is
    /// retried on the next launch. A remote update does not touch the marker; a launcher whose
    /// embedded payload hashes differently therefore re-extracts and stamps the embedded version.
    /// </summary>
    static void EnsurePayload(string runtimeDir, Splash splash, string embeddedVersion) {
        var markerPath = Path.Combine(Path.GetDirectoryName(runtimeDir) ?? runtimeDir, MarkerFileName);
        var exePath = Path.Combine(runtimeDir, ExeName);

        var assembly = Assembly.GetExecutingAssembly();
        using (var stream = assembly.GetManifestResourceStream(ResourceName)) {
            if (stream == null) throw new InvalidOperationException("Payload resource is missing.");

            var embeddedHash = Sha256Hex(stream);
            // Rewinds the stream after hashing so ExtractZip reads the zip from its start.
            stream.Position = 0;
            var markerHash = File.Exists(markerPath) ? File.ReadAllText(markerPath).Trim() : "";

            if (!embeddedHash.Equals(markerHash, StringComparison.OrdinalIgnoreCase) || !File.Exists(exePath)) {
                if (splash != null) splash.SetText("جاري تجهيز rv8 لأول مرة…");
                ExtractWithRollback(stream, runtimeDir, splash);
                File.WriteAllText(markerPath, embeddedHash, Encoding.ASCII);
                WriteVersion(runtimeDir, embeddedVersion);
                Log("payload extracted, version " + embeddedVersion);
            } else if (!File.Exists(Path.Combine(runtimeDir, VersionFileName))) {
                // Older install without a version stamp: record what shipped with the wrapper.
                WriteVersion(runtimeDir, embeddedVersion);
            }
        }
    }

    static UpdateOutcome TryUpdate(string runtimeDir, Options options, Splash splash) {
            // A missing or unreadable version.json gives "0.0.0", so any remote version above that
            // counts as newer.
            var installed = ReadVersion(runtimeDir);
            if (splash != null) splash.SetText("جاري التحقق من التحديثات…");

            Manifest manifest;
            try {
                manifest = FetchManifest(options.ManifestUrl);
            } catch (Exception manifestEx) {
                Log("manifest fetch failed: " + manifestEx.Message);
                return UpdateOutcome.No("لا يوجد اتصال بخادم التحديثات.");
            }
            if (manifest == null) return UpdateOutcome.No("لا يوجد اتصال بخادم التحديثات.");

            // The signature is checked before the version, so a badly signed manifest counts as a
            // failed update (exit 1), not as "up to date".
            if (!manifest.IsSignatureValid()) {
                Log("manifest signature rejected for version " + manifest.Version);
                return UpdateOutcome.Failed("توقيع بيان التحديث غير صالح.");
            }
            if (!manifest.IsNewerThan(installed)) {
                Log("up to date: installed=" + installed + " remote=" + manifest.Version);
                return UpdateOutcome.No("أنت على أحدث نسخة.");
            }

            // For example, installed "0.9.0" with min_supported "0.10.0" compares 9 < 10, so the
            // update becomes mandatory even when the manifest flag is false.
            var mandatory = manifest.Mandatory || IsBelowMinimum(installed, manifest.MinSupported);
            Log("update available: " + installed + " -> " + manifest.Version + (mandatory ? " (mandatory)" : ""));

            // Only optional updates in interactive runs ask the user, and RV8_NO_UPDATE_PROMPT can
            // turn that off; mandatory updates install without asking.
            if (!mandatory && !options.Quiet && !options.UpdateOnly
                && !PromptDisabledByEnvironment() && !ConfirmUpdate(manifest, installed, splash)) {
                Log("update postponed by user: " + manifest.Version);
                return UpdateOutcome.No("تم تأجيل التحديث.");
            }

            // The update folder sits beside the runtime folder, and the package file is named by
            // version, for example rv8-0.17.0.zip.
            var updateDir = Path.Combine(Path.GetDirectoryName(runtimeDir) ?? runtimeDir, "update");
            Directory.CreateDirectory(updateDir);
            var packagePath = Path.Combine(updateDir, "rv8-" + manifest.Version + ".zip");
            var stagingDir = Path.Combine(updateDir, "staging");

            // Only one updater at a time, so the package and staging folders are never shared.
            using (var gate = new Mutex(false, UpdateMutexName)) {
            var acquired = false;
            try {
                // Waits up to 30 seconds. AbandonedMutexException means the previous owner exited
                // without releasing the mutex; ownership still passes to this thread, so it is
                // treated as acquired.
                try { acquired = gate.WaitOne(TimeSpan.FromSeconds(30)); } catch (AbandonedMutexException) { acquired = true; }
                if (!acquired) {
                    Log("another updater is running; skipping");
                    return UpdateOutcome.No("تحديث آخر قيد التشغيل.");
                }

                if (splash != null) splash.SetText("جاري تنزيل التحديث " + manifest.Version + "…");
                // The order matters: download, verify, stage, preserve, swap, stamp. Any throw
                // before SwapRuntime leaves the current runtime untouched.
                DownloadPackage(manifest, packagePath, splash);
                VerifyPackage(manifest, packagePath);

                if (splash != null) splash.SetText("جاري تثبيت التحديث…");
                PrepareStaging(packagePath, stagingDir);
                PreserveUserData(runtimeDir, stagingDir, manifest.Preserve);
                SwapRuntime(runtimeDir, stagingDir);
                // The stamp is written after the swap because version.json lives inside the newly
                // moved-in folder.
                WriteVersion(runtimeDir, manifest.Version);
                Log("updated to " + manifest.Version);
                // The package is removed only on success. After a failure it stays, and the next
                // DownloadPackage replaces it.
                CleanupPackage(packagePath);
                return UpdateOutcome.Updated(manifest.Version);
            } catch (Exception updateEx) {
                Log("update failed: " + updateEx);
                SafeDelete(stagingDir);
                var message = Describe(updateEx);
                // The same failure blocks the launch when the update is mandatory, and only lowers
                // the exit code when it is optional.
                return mandatory
                    ? UpdateOutcome.Block("فشل التحديث المطلوب إلى " + manifest.Version + ".\n" + message)
                    : UpdateOutcome.Failed(message);
            } finally {
                // Released only if owned, and before the using block disposes the handle.
                if (acquired) { try { gate.ReleaseMutex(); } catch {} }
            }
            }
    }

    /// <summary>
    /// Any non-empty value except "0" suppresses the prompt. This differs from RV8_NO_UPDATE, which
    /// accepts only "1" or "true".
    /// </summary>
    static bool PromptDisabledByEnvironment() {
        var value = Environment.GetEnvironmentVariable("RV8_NO_UPDATE_PROMPT");
        return !string.IsNullOrEmpty(value) && value != "0";
    }

    /// <summary>
    /// Returns true only when the user picks Yes; Yes is the default button.
    /// </summary>
    static bool ConfirmUpdate(Manifest manifest, string installed, Splash splash) {
        var notes = string.IsNullOrWhiteSpace(manifest.Notes) ? "" : "\n\n" + manifest.Notes;
        var text = "يتوفر تحديث جديد\n\nالنسخة المثبتة: " + installed +
                   "\nالنسخة الجديدة: " + manifest.Version + notes +
                   "\n\nهل تريد التحديث الأن؟";
        var result = MessageBox.Show(text, "rv8 — تحديث", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
        return result == DialogResult.Yes;
    }

    /// <summary>
    /// The OR adds TLS 1.2 while keeping protocols already enabled. A non-success status or the
    /// 10-second timeout throws, and TryUpdate and CheckOnly catch it.
    /// </summary>
    static Manifest FetchManifest(string url) {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        using (var http = new HttpClient()) {
            http.Timeout = TimeSpan.FromSeconds(HttpTimeoutSeconds);
            http.DefaultRequestHeaders.Add("User-Agent", "rv8-launcher/" + LauncherVersion());
            var body = http.GetStringAsync(url).GetAwaiter().GetResult();
            return Manifest.FromJson(body);
        }
    }

    /// <summary>
    /// Streams into a ".part" file and renames it only after the whole body is read, so an
    /// interrupted download never appears at the package path.
    /// </summary>
    static void DownloadPackage(Manifest manifest, string targetPath, Splash splash) {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        var partPath = targetPath + ".part";
        if (File.Exists(partPath)) File.Delete(partPath);

        using (var http = new HttpClient()) {
            http.Timeout = TimeSpan.FromMinutes(30);
            using (var response = http.GetAsync(manifest.PackageUrl, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult()) {
                response.EnsureSuccessStatusCode();
                // The progress total comes from Content-Length, or from the manifest size when
                // that header is absent; when both are 0, progress is never reported.
                var total = response.Content.Headers.ContentLength ?? manifest.Size;
                using (var input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (var output = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    var buffer = new byte[81920];
                    long received = 0;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                        output.Write(buffer, 0, read);
                        received += read;
                        if (splash != null && total > 0) {
                            // Computed in long arithmetic; for example, 40 MB received of 160 MB
                            // gives 25.
                            splash.SetProgress((int)Math.Min(100, (received * 100) / total));
                        }
                    }
                }
            }
        }

        // File.Move fails when the destination exists, so any older file with the same name is
        // deleted first.
        if (File.Exists(targetPath)) File.Delete(targetPath);
        File.Move(partPath, targetPath);
    }

    /// <summary>
    /// The size check is skipped when the manifest size is 0. The SHA-256 comparison ignores case,
    /// so upper- or lowercase hex in the manifest both match.
    /// </summary>
    static void VerifyPackage(Manifest manifest, string packagePath) {
        var info = new FileInfo(packagePath);
        if (manifest.Size > 0 && info.Length != manifest.Size) {
            throw new InvalidDataException("حجم حزمة التحديث غير مطابق للبيان.");
        }
        var digest = Sha256HexFile(packagePath);
        if (!digest.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("بصمة حزمة التحديث غير مطابقة.");
        }
    }

    /// <summary>
    /// Starts from an empty staging folder each time. The exe check rejects a package that would
    /// leave the runtime unable to start, before anything is swapped.
    /// </summary>
    static void PrepareStaging(string packagePath, string stagingDir) {
        SafeDelete(stagingDir);
        Directory.CreateDirectory(stagingDir);
        using (var archive = File.OpenRead(packagePath)) {
            ExtractZip(archive, stagingDir);
        }
        if (!File.Exists(Path.Combine(stagingDir, ExeName))) {
            throw new InvalidDataException("حزمة التحديث لا تحتوي على rv8-gui.exe.");
        }
    }

    /// <summary>
    /// Copies the listed paths from the current runtime into the new folder before the swap. A file
    /// replaces the staged copy, while a directory is merged so that staged files win. Blank
    /// entries and entries containing ".." are skipped. A failure on one entry is logged, and the
    /// rest continue.
    /// </summary>
    static void PreserveUserData(string runtimeDir, string stagingDir, string[] preserve) {
        if (preserve == null || preserve.Length == 0) preserve = DefaultPreserve;
        foreach (var relative in preserve) {
            if (string.IsNullOrWhiteSpace(relative)) continue;
            if (relative.IndexOf("..", StringComparison.Ordinal) >= 0) continue;
            var source = Path.Combine(runtimeDir, relative);
            var target = Path.Combine(stagingDir, relative);
            try {
                if (File.Exists(source)) {
                    File.Copy(source, target, true);
                } else if (Directory.Exists(source)) {
                    MergeDirectory(source, target);
                }
            } catch (Exception ex) {
                Log("preserve failed for " + relative + ": " + ex.Message);
            }
        }
    }

    // Move the old runtime aside, move the staging folder in, and only delete
    // the old one once the new folder is confirmed in place. A failure between
    // the two moves leaves the previous runtime intact.
    static void SwapRuntime(string runtimeDir, string stagingDir) {
        var previous = runtimeDir + ".previous";
        // Clears a leftover ".previous" folder, because Directory.Move fails when its destination
        // exists.
        SafeDelete(previous);
        if (Directory.Exists(runtimeDir)) {
            Directory.Move(runtimeDir, previous);
        }
        try {
            Directory.Move(stagingDir, runtimeDir);
        } catch {
            // Put the previous runtime back so the app still starts.
            SafeDelete(runtimeDir);
            if (Directory.Exists(previous)) Directory.Move(previous, runtimeDir);
            throw;
        }
        // SafeDelete only logs failures, so a locked old folder does not undo a completed swap.
        SafeDelete(previous);
    }

    /// <summary>
    /// Prints one line, for example "installed=0.16.0 remote=0.17.0 signature=ok update=1". Exit
    /// codes: 0 when signed and newer, 3 when not newer, 4 when the signature is invalid, 1 when
    /// the fetch fails. With no runtime folder, the embedded version stands in as the installed
    /// one.
    /// </summary>
    static int CheckOnly(string runtimeDir, Options options, string embeddedVersion) {
        var installed = Directory.Exists(runtimeDir) ? ReadVersion(runtimeDir) : embeddedVersion;
        Manifest manifest;
        try {
            manifest = FetchManifest(options.ManifestUrl);
        } catch (Exception ex) {
            Log("check-only fetch failed: " + ex.Message);
            Console.WriteLine("fetch error: " + ex);
            Console.WriteLine("installed=" + installed + " remote=none");
            return 1;
        }
        if (manifest == null) { Console.WriteLine("installed=" + installed + " remote=none"); return 1; }
        var signed = manifest.IsSignatureValid();
        var newer = manifest.IsNewerThan(installed);
        Console.WriteLine("installed=" + installed + " remote=" + manifest.Version +
                          " signature=" + (signed ? "ok" : "invalid") +
                          " update=" + ((newer && signed) ? "1" : "0"));
        // The signature is checked first, so an invalid but newer manifest returns 4, not 0.
        if (!signed) return 4;
        return newer ? 0 : 3;
    }

    /// <summary>
    /// Reads the version text shipped inside the assembly, trimmed; any failure gives "0.0.0".
    /// </summary>
    static string EmbeddedVersion() {
        try {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(VersionResourceName)) {
                if (stream == null) return "0.0.0";
                using (var reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd().Trim();
            }
        } catch { return "0.0.0"; }
    }

    /// <summary>
    /// Reads the "version" key from version.json; a missing file, missing key or parse error gives
    /// "0.0.0".
    /// </summary>
    static string ReadVersion(string runtimeDir) {
        var path = Path.Combine(runtimeDir, VersionFileName);
        try {
            if (!File.Exists(path)) return "0.0.0";
            var json = File.ReadAllText(path, Encoding.UTF8);
            var data = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
            object v;
            return data.TryGetValue("version", out v) && v != null ? Convert.ToString(v) : "0.0.0";
        } catch (Exception ex) {
            Log("version read failed: " + ex.Message);
            return "0.0.0";
        }
    }

    /// <summary>
    /// Written as UTF-8 without a BOM. Failures are only logged, so the next ReadVersion returns
    /// "0.0.0" and any remote version then counts as newer.
    /// </summary>
    static void WriteVersion(string runtimeDir, string version) {
        try {
            var serializer = new JavaScriptSerializer();
            var data = new Dictionary<string, object> {
                { "version", version },
                { "installed_at", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") }
            };
            var json = serializer.Serialize(data);
            File.WriteAllText(Path.Combine(runtimeDir, VersionFileName), json, new UTF8Encoding(false));
        } catch (Exception ex) {
            Log("version write failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Expects a 64-byte signature (r followed by s, 32 bytes each) and 32-byte X and Y
    /// coordinates; any other length returns false. Any exception is logged and also returns false.
    /// </summary>
    static bool VerifySignature(string payload, string signatureB64, string xB64, string yB64) {
        try {
            var sig = Base64UrlToBytes(signatureB64);
            if (sig.Length != 64) return false;
            var xCoord = Base64UrlToBytes(xB64);
            var yCoord = Base64UrlToBytes(yB64);
            if (xCoord.Length != 32 || yCoord.Length != 32) return false;

            // BCRYPT_ECCPUBLIC_BLOB for P-256: magic, cbKey, X, Y.
            var blob = new byte[8 + 64];
            // Layout: the magic value at offset 0, the key length 32 at offset 4, X at offset 8
            // and Y at offset 40.
            BitConverter.GetBytes(0x31534345).CopyTo(blob, 0);
            BitConverter.GetBytes(32).CopyTo(blob, 4);
            Buffer.BlockCopy(xCoord, 0, blob, 8, 32);
            Buffer.BlockCopy(yCoord, 0, blob, 40, 32);

            using (var key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
            using (var ecdsa = new ECDsaCng(key)) {
                // Makes VerifyData hash the UTF-8 payload with SHA-256 before checking the
                // signature.
                ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                return ecdsa.VerifyData(Encoding.UTF8.GetBytes(payload), sig);
            }
        } catch (Exception ex) {
            Log("signature verification error: " + ex.Message);
            return false;
        }
    }

    static byte[] Base64UrlToBytes(string value) {
        // Converts the base64url alphabet to standard base64, then restores padding. For example,
        // a 43-character value has length % 4 of 3, gets one "=", and becomes 44 characters, which
        // decode to 32 bytes. A remainder of 1 is left for FromBase64String to reject.
        var s = value.Trim().Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4) {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }

    static string Sha256Hex(Stream stream) {
        using (var sha = SHA256.Create()) return ToHex(sha.ComputeHash(stream));
    }

    static string Sha256Hex(byte[] data) {
        using (var sha = SHA256.Create()) return ToHex(sha.ComputeHash(data));
    }

    static string Sha256HexFile(string path) {
        using (var stream = File.OpenRead(path))
        using (var sha = SHA256.Create()) return ToHex(sha.ComputeHash(stream));
    }

    /// <summary>
    /// Two lowercase hex digits per byte, so a 32-byte SHA-256 becomes 64 characters.
    /// </summary>
    static string ToHex(byte[] data) {
        var sb = new StringBuilder(data.Length * 2);
        foreach (var b in data) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    static bool IsBelowMinimum(string installed, string minimum) {
        return Manifest.CompareVersions(installed, minimum) < 0;
    }

    /// <summary>
    /// Extracts into a "runtime.extracting" folder beside the runtime, carries user data over from
    /// any existing runtime, then swaps. After a successful swap the finally block finds nothing to
    /// delete; after a failure it removes the partial extraction.
    /// </summary>
    static void ExtractWithRollback(Stream payload, string runtimeDir, Splash splash) {
        var appRoot = Path.GetDirectoryName(runtimeDir) ?? runtimeDir;
        var extractDir = Path.Combine(appRoot, "runtime.extracting");
        try {
            SafeDelete(extractDir);
            Directory.CreateDirectory(extractDir);
            ExtractZip(payload, extractDir);
            // If an older runtime already exists, carry user data (license, models, config) across.
            if (Directory.Exists(runtimeDir)) {
                try { PreserveUserData(runtimeDir, extractDir, DefaultPreserve); } catch (Exception ex) { Log("preserve on extract failed: " + ex.Message); }
            }
            SwapRuntime(runtimeDir, extractDir);
        } finally {
            SafeDelete(extractDir);
        }
    }

    static void ExtractZip(Stream source, string targetDir) {
        var fullTargetDir = Path.GetFullPath(targetDir);
        // leaveOpen is true, so the caller's stream stays open; EnsurePayload's using block
        // disposes it.
        using (var archive = new ZipArchive(source, ZipArchiveMode.Read, true)) {
            foreach (var entry in archive.Entries) {
                var entryPath = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                // Each entry is resolved to a full path and must start with the target folder, or
                // the whole extraction throws.
                var destination = Path.GetFullPath(Path.Combine(fullTargetDir, entryPath));
                if (!destination.StartsWith(fullTargetDir, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("Unsafe path inside payload zip.");
                }

                // Entries with an empty Name are directory entries, ending in '/', so only the
                // folder is created.
                if (string.IsNullOrEmpty(entry.Name)) {
                    Directory.CreateDirectory(destination);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? fullTargetDir);
                using (var input = entry.Open())
                using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    input.CopyTo(output);
                }
            }
        }
    }

    /// <summary>
    /// Recursive; files already present in the target are kept, and only missing ones are copied.
    /// </summary>
    static void MergeDirectory(string source, string target) {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source)) {
            var dest = Path.Combine(target, Path.GetFileName(file));
            if (!File.Exists(dest)) File.Copy(file, dest, false);
        }
        foreach (var dir in Directory.GetDirectories(source)) {
            MergeDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
        }
    }

    /// <summary>
    /// Deletes a folder recursively or a single file; a path that does not exist is a no-op, and
    /// errors are logged, not thrown.
    /// </summary>
    static void SafeDelete(string path) {
        try {
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else if (File.Exists(path)) File.Delete(path);
        } catch (Exception ex) { Log("cleanup failed for " + path + ": " + ex.Message); }
    }

    static void CleanupPackage(string packagePath) {
        try { File.Delete(packagePath); } catch { }
    }

    /// <summary>
    /// Network exceptions, including timeouts surfacing as TaskCanceledException, become one
    /// generic message; other exceptions keep their own message.
    /// </summary>
    static string Describe(Exception ex) {
        if (ex is HttpRequestException || ex is WebException || ex is TaskCanceledException) {
            return "تعذر الاتصال بخادم التحديثات.";
        }
        return ex.Message;
    }

    /// <summary>
    /// Appends to one file per local day, named update-yyyyMMdd.log. Every error is swallowed so
    /// logging can never stop a launch.
    /// </summary>
    static void Log(string message) {
        try {
            var dir = _logDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolderName, "logs");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "update-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine, new UTF8Encoding(false));
        } catch { }
    }

    /// <summary>
    /// Only "1" or "true" (any case) turns updates off; other values, including "yes", leave them
    /// on.
    /// </summary>
    static bool UpdateDisabledByEnvironment() {
        var value = Environment.GetEnvironmentVariable("RV8_NO_UPDATE");
        return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Used only to build the User-Agent header for the manifest request.
    /// </summary>
    static string LauncherVersion() {
        return "1.1";
    }}
