/*
 * Runs a host that reads newline-terminated JSON frames from piped standard input, drives a hidden
 * WebView2 page served from in-memory site resources, and writes one JSON line per reply to
 * standard output. The first frame carries a job handle and an "open" request. Run validates the
 * identity, unlock value and profile folder, pins the runtime through RuntimePin.Verify, then
 * starts EnrollmentBrowser inside that job. After the open result and its binding pass their
 * checks, Run replies once and relays further calls until "close". Any exception ends the session,
 * and Main maps it to exit code 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using IxriTia.WebView2;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32.SafeHandles;

static class OwnerHost {
    /// <summary>
    /// Shared by ReadFrame, marker parsing and bridge messages; Limit also caps raw frame and
    /// message lengths.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = Limit, RecursionLimit = 32 };
    /// <summary>
    /// Arguments to GetStdHandle for the two handles Main inspects.
    /// </summary>
    static readonly IntPtr In = new IntPtr(-10), Out = new IntPtr(-11);
    const int Limit = 1_500_000;

    [DllImport("kernel32.dll")] static extern IntPtr GetStdHandle(IntPtr number);
    [DllImport("kernel32.dll")] static extern uint GetFileType(IntPtr file);
    [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll")] static extern bool IsProcessInJob(IntPtr process, IntPtr job, out bool member);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool CreateDirectory(string path, IntPtr attributes);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    /// <summary>
    /// Throws one fixed-message exception, so the caller only learns that a check failed.
    /// </summary>
    internal static void Check(bool okay) { if (!okay) throw new InvalidOperationException("owner_webview2_refused"); }
    /// <summary>
    /// Accepts only a rooted path that is already in full form, of the requested kind, with no
    /// reparse point on it or any ancestor. For example, "C:\p\..\x" fails because GetFullPath
    /// yields "C:\x". A missing path throws from GetAttributes.
    /// </summary>
    internal static string PlainPath(string path, bool directory) {
        string full = Path.GetFullPath(path); Check(Path.IsPathRooted(path) && string.Equals(full, path, StringComparison.OrdinalIgnoreCase));
        FileAttributes attributes = File.GetAttributes(full); Check(((attributes & FileAttributes.Directory) != 0) == directory);
        // Walks upward, so C:\a\b checks C:\a\b, C:\a and C:\, then stops when GetDirectoryName
        // returns null.
        for (string item = full; item != null; item = Path.GetDirectoryName(item)) Check((File.GetAttributes(item) & FileAttributes.ReparsePoint) == 0);
        return full;
    }
    /// <summary>
    /// Requires a dictionary with exactly the listed keys. {"a":1,"b":2} passes for keys a and b,
    /// but fails for key a alone because the counts differ.
    /// </summary>
    internal static IDictionary<string, object> Dict(object value, params string[] keys) {
        IDictionary<string, object> result = value as IDictionary<string, object>; Check(result != null && result.Count == keys.Length &&
            keys.All(result.ContainsKey)); return result;
    }
    /// <summary>
    /// Compares only the keys present in id, using plain Equals on each value; the other side must
    /// still have exactly the four identity keys.
    /// </summary>
    static bool SameIdentity(IDictionary<string, object> id, object other) {
        IDictionary<string, object> value = Dict(other, "account", "user", "device", "store");
        return id.All(pair => Equals(pair.Value, value[pair.Key]));
    }
    /// <summary>
    /// Deep structural comparison. Dictionaries need the same key count and matching values per
    /// key, lists need equal length and element-wise matches, and anything else falls back to
    /// Equals. [1,2] against [1] fails on count.
    /// </summary>
    static bool Same(object left, object right) {
        IDictionary<string, object> l = left as IDictionary<string, object>, r = right as IDictionary<string, object>;
        if (l != null || r != null)
            return l != null && r != null && l.Count == r.Count && l.All(pair => r.ContainsKey(pair.Key) && Same(pair.Value, r[pair.Key]));
        IList a = left as IList, b = right as IList;
        if (a != null || b != null) return a != null && b != null && a.Count == b.Count && a.Cast<object>().Zip(b.Cast<object>(), Same).All(match => match);
        return Equals(left, right);
    }
    /// <summary>
    /// Reads one line character by character. End of input or a carriage return fails, and more
    /// than Limit characters before the newline fails.
    /// </summary>
    static object ReadFrame() {
        StringBuilder text = new StringBuilder();
        for (;;) {
            int c = Console.In.Read(); Check(c >= 0 && c != '\r');
            if (c == '\n') break;
            Check(text.Length < Limit); text.Append((char)c);
        }
        return Json.DeserializeObject(text.ToString());
    }
    /// <summary>
    /// Every successful reply is wrapped as {"ok":true,"result":...} and flushed so the reader sees
    /// it immediately.
    /// </summary>
    static void Reply(object result) { Console.Write(Json.Serialize(new { ok = true, result }) + "\n"); Console.Out.Flush(); }
    /// <summary>
    /// Fails unless the process is a member of the given job.
    /// </summary>
    static void InJob(IntPtr process, SafeFileHandle job) { bool member; Check(IsProcessInJob(process, job.DangerousGetHandle(), out member) && member); }
    static async Task Run(IntPtr window) {
        IDictionary<string, object> top = Dict(await Task.Run(ReadFrame), "job", "request");
        // The number is adopted as an owned handle, so the using block closes it.
        long jobHandle = Convert.ToInt64(top["job"]); Check(jobHandle > 0);
        using (SafeFileHandle job = new SafeFileHandle(new IntPtr(jobHandle), true)) {
            InJob(GetCurrentProcess(), job);
            IDictionary<string, object> frame = Dict(top["request"], "method", "profile", "port", "args");
            // The port must deserialize as an int; it becomes the page origin and the socket
            // reservation below.
            Check(Equals(frame["method"], "open") && frame["port"] is int);
            int port = (int)frame["port"]; string origin = SiteResources.Origin(port);
            IDictionary<string, object> args = Dict(frame["args"], "mode", "identity", "binding", "unlock");
            IDictionary<string, object> id = Dict(args["identity"], "account", "user", "device", "store");
            // Any mode other than "enroll" must be "resume", which the next check enforces.
            string unlock = args["unlock"] as string; bool enroll = Equals(args["mode"], "enroll");
            Guid account;
            // The account must already be in lowercase hyphenated GUID form, because it has to
            // equal its own re-formatted value; an uppercase GUID fails. The unlock value must be
            // 16 to 512 printable non-space ASCII characters.
            Check((enroll ? args["binding"] == null : Equals(args["mode"], "resume")) &&
                unlock != null && Regex.IsMatch(unlock, @"\A[\x21-\x7e]{16,512}\z") && !unlock.StartsWith("key_", StringComparison.Ordinal) &&
                Guid.TryParseExact(id["account"] as string, "D", out account) && Equals(id["account"], account.ToString("D")) &&
                Equals(id["user"], "@" + id["account"] + ":ixritia.local.invalid") &&
                Regex.IsMatch(id["device"] as string ?? "", @"\A[A-Za-z0-9._:-]{1,64}\z") &&
                Regex.IsMatch(id["store"] as string ?? "", @"\A[A-Za-z0-9._:-]{1,128}\z"));
            // The profile folder name must be "profile-" followed by 32 lowercase hex digits.
            string profile = PlainPath((string)frame["profile"], true);
            Check(Regex.IsMatch(Path.GetFileName(profile), @"\Aprofile-[a-f0-9]{32}\z"));
            string markerPath = PlainPath(Path.Combine(profile, ".profile.json"), false);
            Check(new FileInfo(markerPath).Length <= 4096);
            // Enrollment needs a folder containing only the marker file. Resume instead needs the
            // supplied binding's identity to match the request identity.
            if (enroll) Check(Directory.EnumerateFileSystemEntries(profile).SequenceEqual(new[] { markerPath }));
            else {
                IDictionary<string, object> expected = Dict(args["binding"], "account", "user", "device", "store", "public", "database_names");
                Check(id.All(pair => Equals(pair.Value, expected[pair.Key])));
            }
            // The marker must hold exactly a format and an identity, and that identity must match
            // the request.
            IDictionary<string, object> marker = Dict(Json.DeserializeObject(File.ReadAllText(markerPath)), "format", "identity");
            Check(Equals(marker["format"], "ixritia-owner-local-profile-1") && SameIdentity(id, marker["identity"]));

            // Holds an exclusive loopback bind on the port for the whole session while the browser
            // uses that origin.
            using (Socket reservation = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
                reservation.ExclusiveAddressUse = true; reservation.Bind(new IPEndPoint(IPAddress.Loopback, port));
                string browserPath = RuntimePin.Verify();
                SiteResources site = new SiteResources(port, BuildPins.LoadSite());
                string browserDirectory = Path.Combine(profile, "webview2");
                // CreateDirectory fails if the folder exists, so enrollment refuses a leftover
                // browser folder.
                if (enroll) Check(CreateDirectory(browserDirectory, IntPtr.Zero));
                PlainPath(browserDirectory, true);
                // Keeps a handle on the browser folder open for the session.
                using (SafeFileHandle retained = CreateFile(browserDirectory, 0x80u, 3u, IntPtr.Zero, 3u, 0x02200000u, IntPtr.Zero))
                using (EnrollmentBrowser browser = new EnrollmentBrowser(site, origin)) {
                    Check(retained != null && !retained.IsInvalid && !retained.IsClosed);
                    // A resumed profile must already hold browser data.
                    if (!enroll) Check(Directory.EnumerateFileSystemEntries(browserDirectory).Any());
                    await browser.Start(window, browserPath, browserDirectory, job);
                    // The job handle is closed once the browser process has been checked against
                    // it; the later using disposal has nothing left to close.
                    job.Dispose();
                    // The page receives the request arguments plus the origin.
                    object result = await browser.Call("open", new Dictionary<string, object>(args) { ["origin"] = origin });
                    IDictionary<string, object> enrollment = enroll ? Dict(result, "binding", "sdk_version") : null;
                    IDictionary<string, object> binding = Dict(enroll ? enrollment["binding"] : result,
                        "account", "user", "device", "store", "public", "database_names");
                    // The returned binding must carry the request identity; on resume it must also
                    // match the supplied binding structurally through Same.
                    Check(id.All(p => Equals(p.Value, binding[p.Key])) && (enroll || Same(args["binding"], binding)));
                    // Enrollment returns the SDK version with the binding; resume fetches it with
                    // a separate call.
                    object sdkVersion = enroll ? enrollment["sdk_version"] : await browser.Call("sdkVersion", new Dictionary<string, object>());
                    Check(Equals(sdkVersion, "18.9.0"));
                    IDictionary<string, object> keys = Dict(binding["public"], "ed", "curve");
                    // Both public keys, "ed" and "curve", must be 43 characters from the base64
                    // alphabet without padding.
                    Check(keys.Values.All(value => Regex.IsMatch(value as string ?? "", @"\A[A-Za-z0-9+/]{43}\z")));
                    IList rawNames = binding["database_names"] as IList;
                    string[] names = rawNames == null ? null : rawNames.Cast<object>().OfType<string>().ToArray();
                    // 2 to 64 distinct non-empty strings of at most 512 characters. The count
                    // comparison rejects non-string entries. The list must include the store's
                    // journal name; store "s1" needs "s1-application-journal".
                    Check(names != null && names.Length >= 2 && names.Length <= 64 && names.Length == rawNames.Count &&
                        names.All(name => name.Length > 0 && name.Length <= 512) && names.Distinct(StringComparer.Ordinal).Count() == names.Length &&
                        names.Contains(id["store"] + "-application-journal"));
                    browser.AssertNoDeniedRequests();
                    // The single reply to the open frame; later replies answer one request each.
                    Reply(new { binding, origin, port, profile, runtime_version = browser.RuntimeVersion, sdk_version = sdkVersion, external = 0 });

                    for (;;) {
                        IDictionary<string, object> request = await Task.Run(ReadFrame) as IDictionary<string, object>;
                        Check(request != null);
                        // A request without "method" throws here and ends the session.
                        if (Equals(request["method"], "close")) {
                            Dict(request, "method"); await browser.Shutdown(); Reply(new { deadlineMilliseconds = 0 }); break;
                        }
                        Dict(request, "method", "args");
                        string method = request["method"] as string;
                        // Method names cannot reuse the three names the host itself sends to the
                        // page.
                        Check(method != null && Regex.IsMatch(method, @"\A[A-Za-z][A-Za-z0-9]{0,63}\z") &&
                            method != "open" && method != "initialize" && method != "sdkVersion");
                        IDictionary<string, object> callArgs = request["args"] as IDictionary<string, object>;
                        // A "fault" key is allowed only with a null value.
                        Check(callArgs != null && (!callArgs.ContainsKey("fault") || callArgs["fault"] == null));
                        // Enrollment sessions permit only "describe" with no arguments.
                        if (enroll) Check(method == "describe" && callArgs.Count == 0);
                        object value = await browser.Call(method, callArgs); browser.AssertNoDeniedRequests(); Reply(value);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns 2 unless there are no arguments and both standard handles report file type 3.
    /// </summary>
    [STAThread] static int Main(string[] args) {
        if (args.Length != 0 || GetFileType(GetStdHandle(In)) != 3 || GetFileType(GetStdHandle(Out)) != 3) return 2;
        int code = 1;
        // Strict UTF-8 without BOM, so invalid byte sequences throw instead of being replaced.
        Console.InputEncoding = new UTF8Encoding(false, true); Console.OutputEncoding = new UTF8Encoding(false, true);
        // The hidden form supplies a window handle for WebView2 and a message loop on this STA
        // thread. Reading Handle creates the window so BeginInvoke can queue Run. Run's awaits
        // resume on this thread, and ExitThread stops the loop after success or failure.
        using (Form message = new Form()) {
            IntPtr window = message.Handle;
            message.BeginInvoke((Action)(async () => {
                try { await Run(window); code = 0; } catch (Exception) { code = 1; } finally { Application.ExitThread(); }
            }));
            Application.Run();
        }
        return code;
    }

    /// <summary>
    /// Owns one WebView2 controller on one fixed URL and carries out one request/response call at a
    /// time over web messages.
    /// </summary>
    sealed class EnrollmentBrowser : IDisposable {
        /// <summary>
        /// Continuations run asynchronously, so awaiting code never resumes inside a WebView2 event
        /// handler.
        /// </summary>
        readonly SiteResources site; readonly string url; readonly TaskCompletionSource<bool> ready = Signal<bool>(), exited = Signal<bool>();
        CoreWebView2Controller controller; CoreWebView2 core; TaskCompletionSource<object> pending;
        bool navigated, denied, refused; int sequence;
        public string RuntimeVersion { get; private set; }
        public EnrollmentBrowser(SiteResources site, string origin) { this.site = site; url = new Uri(origin + "/").AbsoluteUri; }
        static TaskCompletionSource<T> Signal<T>() => new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Fails if the delay finishes first; the slower task is left running.
        /// </summary>
        static async Task<T> Within<T>(Task<T> task, int milliseconds) {
            Check(await Task.WhenAny(task, Task.Delay(milliseconds)) == task); return await task;
        }
        /// <summary>
        /// Sets the sticky refused flag and faults both the startup wait and any in-flight call.
        /// </summary>
        void Refuse() { refused = true; ready.TrySetException(new InvalidOperationException("owner_webview2_refused")); pending?.TrySetException(new InvalidOperationException("owner_webview2_refused")); }
        /// <summary>
        /// The order matters. The environment and controller are created and the browser process is
        /// verified in the job before any handler is attached, and navigation starts last.
        /// </summary>
        public async Task Start(IntPtr window, string executable, string browserDirectory, SafeFileHandle job) {
            CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions(null, null, null, false) {
                ExclusiveUserDataFolderAccess = true, AdditionalBrowserArguments = "--disable-background-networking"
            };
            CoreWebView2Environment env = await Within(CoreWebView2Environment.CreateAsync(Path.GetDirectoryName(executable), browserDirectory, options), 20000);
            RuntimeVersion = env.BrowserVersionString;
            // Pins the reported browser version and requires the data folder to resolve to exactly
            // browserDirectory.
            Check(RuntimeVersion == "158.0.4370.33" && string.Equals(PlainPath(env.UserDataFolder, true), browserDirectory, StringComparison.OrdinalIgnoreCase));
            // The exit result is true only for a normal browser exit, which Shutdown requires.
            env.BrowserProcessExited += (sender, args) => exited.TrySetResult(args.BrowserProcessExitKind == CoreWebView2BrowserProcessExitKind.Normal);
            controller = await Within(env.CreateCoreWebView2ControllerAsync(window), 20000);
            controller.IsVisible = false; core = controller.CoreWebView2;
            // The main module path must be the pinned executable.
            using (Process browser = Process.GetProcessById(checked((int)core.BrowserProcessId))) {
                InJob(browser.Handle, job); Check(string.Equals(browser.MainModule.FileName, executable, StringComparison.OrdinalIgnoreCase));
            }
            CoreWebView2Settings settings = core.Settings; settings.AreDevToolsEnabled = false; settings.AreHostObjectsAllowed = false;
            settings.AreDefaultScriptDialogsEnabled = false; settings.AreDefaultContextMenusEnabled = false; settings.IsWebMessageEnabled = true;
            // Only the first navigation, and only to url, is allowed; any later or different
            // navigation refuses.
            core.NavigationStarting += (s, e) => { if (navigated || e.Uri != url) { e.Cancel = true; Refuse(); } else navigated = true; };
            core.FrameNavigationStarting += (s, e) => { e.Cancel = true; Refuse(); };
            core.NewWindowRequested += (s, e) => { e.Handled = true; Refuse(); };
            core.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;
            core.DownloadStarting += (s, e) => { e.Cancel = true; Refuse(); };
            core.BasicAuthenticationRequested += (s, e) => e.Cancel = true;
            // Cancels and marks handled, so no client certificate is sent.
            core.ClientCertificateRequested += (s, e) => { e.Cancel = true; e.Handled = true; };
            core.ProcessFailed += (s, e) => Refuse();
            // Every request is intercepted and answered from site; unknown requests get 403, set
            // denied and refuse.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (s, e) => {
                byte[] body; string contentType; bool ok = site.TryRead(e.Request.Method, e.Request.Uri, out body, out contentType);
                if (!ok) denied = true;
                e.Response = env.CreateWebResourceResponse(new MemoryStream(body ?? new byte[0], false),
                    ok ? 200 : 403, ok ? "OK" : "Forbidden",
                    "Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nContent-Security-Policy: default-src 'none'; script-src 'self' 'wasm-unsafe-eval'; connect-src 'self'; base-uri 'none'; form-action 'none'; frame-ancestors 'none'; worker-src 'none'; frame-src 'none'\r\n" +
                    "Referrer-Policy: no-referrer\r\nContent-Type: " + (contentType ?? "text/plain"));
                if (!ok) Refuse();
            };
            core.WebMessageReceived += (s, e) => {
                try {
                    string text = e.WebMessageAsJson;
                    // Messages are accepted only from url, after navigation and before any
                    // refusal.
                    Check(e.Source == url && core.Source == url && navigated && !refused && text.Length <= Limit);
                    // The first message must be the bridge-ready signal; later ones must answer
                    // the current call.
                    if (!ready.Task.IsCompleted) {
                        IDictionary<string, object> message = Dict(Json.DeserializeObject(text), "kind");
                        Check(Equals(message["kind"], "owner_bridge_ready")); Check(ready.TrySetResult(true));
                    } else {
                        // The id must equal the current sequence and ok must be true; anything
                        // else refuses, which faults the pending call.
                        IDictionary<string, object> response = Dict(Json.DeserializeObject(text), "id", "ok", "result");
                        Check(pending != null && Equals(response["id"], sequence) && Equals(response["ok"], true) &&
                            pending.TrySetResult(response["result"]));
                    }
                } catch (Exception) { Refuse(); }
            };
            core.Navigate(url);
            Check(await Within(ready.Task, 15000));
        }
        /// <summary>
        /// Allows one outstanding call at a time; pending is cleared in finally even after a
        /// timeout. A reply arriving later finds pending null, fails the check and refuses the
        /// browser.
        /// </summary>
        public async Task<object> Call(string method, IDictionary<string, object> args) {
            AssertNoDeniedRequests(); Check(pending == null && core.Source == url);
            pending = Signal<object>();
            try {
                // Ids start at 1 and increase by one per call.
                string frame = Json.Serialize(new { id = ++sequence, method, args }); Check(frame.Length <= Limit);
                core.PostWebMessageAsJson(frame);
                // Open gets 30 seconds; other calls get 10.
                object result = await Within(pending.Task, method == "open" ? 30000 : 10000);
                AssertNoDeniedRequests(); return result;
            } finally { pending = null; }
        }
        /// <summary>
        /// Needs the page to answer close with true, then closes the controller and waits up to 15
        /// seconds for a normal browser exit.
        /// </summary>
        public async Task Shutdown() {
            Check(Equals(await Call("close", new Dictionary<string, object>()), true));
            Dispose(); Check(await Within(exited.Task, 15000)); AssertNoDeniedRequests();
        }
        public void AssertNoDeniedRequests() { Check(!refused && !denied); }
        /// <summary>
        /// Idempotent: controller is nulled after closing.
        /// </summary>
        public void Dispose() { if (controller != null) { controller.Close(); controller = null; } }
    }
}
/// <summary>
/// Checks the pinned WebView2 runtime files before the browser is started.
/// </summary>
static class RuntimePin {
    /// <summary>
    /// Sequential layouts passed to WinVerifyTrust; each size field is set to its marshaled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct TrustFile { public uint size; [MarshalAs(UnmanagedType.LPWStr)] public string path; public IntPtr file, known; }
    [StructLayout(LayoutKind.Sequential)] struct TrustData { public uint size; public IntPtr policy, sip; public uint ui, revocation, choice; public IntPtr file; public uint action; public IntPtr state, url; public uint provider, context; public IntPtr signature; }
    [DllImport("wintrust.dll", ExactSpelling = true)]
    static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref TrustData trust);
    /// <summary>
    /// Each listed file must be a plain path under the version folder with a passing signature,
    /// then the executable's file version must equal the pinned version.
    /// </summary>
    public static string Verify() {
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "EdgeWebView", "Application", "158.0.4370.33");
        string executable = Path.Combine(directory, "msedgewebview2.exe");
        foreach (string name in new[] { "msedgewebview2.exe", "msedge.dll", "msedge_elf.dll" }) {
            string path = OwnerHost.PlainPath(Path.Combine(directory, name), false); VerifyPublisher(path);
        }
        OwnerHost.Check(FileVersionInfo.GetVersionInfo(executable).FileVersion == "158.0.4370.33"); return executable;
    }
    static void VerifyPublisher(string path) {
        Guid verifier = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        // The file info is marshaled into unmanaged memory because TrustData refers to it by
        // pointer.
        TrustFile file = new TrustFile { size = (uint)Marshal.SizeOf(typeof(TrustFile)), path = path };
        IntPtr pointer = Marshal.AllocHGlobal((int)file.size);
        try {
            Marshal.StructureToPtr(file, pointer, false);
            TrustData data = new TrustData {
                size = (uint)Marshal.SizeOf(typeof(TrustData)), ui = 2, choice = 1, file = pointer, provider = 0x00001010 };
            // Any nonzero result fails.
            OwnerHost.Check(WinVerifyTrust(new IntPtr(-1), ref verifier, ref data) == 0);
            // The signing certificate's simple name must equal the expected publisher.
            using (X509Certificate2 certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
                OwnerHost.Check(certificate.GetNameInfo(X509NameType.SimpleName, false) == "Microsoft Corporation");
        }
        finally { Marshal.DestroyStructure(pointer, typeof(TrustFile)); Marshal.FreeHGlobal(pointer); }
    }
}
