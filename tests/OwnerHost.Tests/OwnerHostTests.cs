/*
 * Runs the host program through sh under mono and checks its exit codes and output, and calls the
 * site reader and path check directly. Start appends a shell tail to the command, feeds the given
 * text as input and returns the exit code with everything written. The other tests build a site or
 * a temporary folder and assert which inputs are accepted or refused.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IxriTia.WebView2;
using Xunit;

public class OwnerHostTests {
    // The program as the README starts it; the tests themselves run inside xvfb-run.
    static readonly string Program = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../src/bin/Debug/net48/OwnerHost.exe"));

    // The shell line may add arguments or redirections after "mono OwnerHost.exe".
    static (int code, string output) Start(string line, string input) {
        // exec replaces sh with mono, so the exit code returned is the program's own rather than
        // the shell's.
        ProcessStartInfo start = new ProcessStartInfo("sh", "-c 'exec mono \"$OWNER_HOST\"" + line + "'") {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.EnvironmentVariables["OWNER_HOST"] = Program;
        using (Process process = Process.Start(start)) {
            // Closing input sends end-of-file, so a program that reads until the end can finish.
            process.StandardInput.Write(input); process.StandardInput.Close();
            // Output is read to the end before waiting, so a full pipe can't stall the child while
            // the test waits; the wait is bounded at 60 seconds.
            string output = process.StandardOutput.ReadToEnd(); Assert.True(process.WaitForExit(60000));
            return (process.ExitCode, output);
        }
    }

    [Fact] public void WrongStartExitsTwoAndRefusedFrameExitsOneWritingNothing() {
        // A stray argument and input redirected from /dev/null both expect exit 2 with no output,
        // while a frame with an unexpected key expects exit 1.
        Assert.Equal((2, ""), Start(" extra", ""));
        Assert.Equal((2, ""), Start(" < /dev/null", ""));
        Assert.Equal((1, ""), Start("", "{\"job\":1,\"request\":{},\"extra\":0}\n"));
    }

    [Fact] public void SiteServesOnlyGetsOfItsFilesAtItsOrigin() {
        SiteResources site = new SiteResources(47123, BuildPins.LoadSite());
        byte[] body; string type;
        Assert.True(site.TryRead("GET", "http://127.0.0.1:47123/", out body, out type));
        Assert.Equal("text/html", type); Assert.Contains("owner.mjs", System.Text.Encoding.UTF8.GetString(body));
        Assert.True(site.TryRead("GET", "http://127.0.0.1:47123/sdk/pkg/matrix_sdk_crypto_wasm_bg.wasm", out body, out type));
        // The first four bytes are the standard WebAssembly magic number.
        Assert.Equal("application/wasm", type); Assert.Equal(new byte[] { 0, 0x61, 0x73, 0x6d }, body.Take(4));
        // The refused cases are a non-GET method, another port, a query string and an unknown
        // file, and each must leave both out values null.
        foreach (var (method, uri) in new[] { ("POST", "http://127.0.0.1:47123/"), ("GET", "http://127.0.0.1:47124/"),
            ("GET", "http://127.0.0.1:47123/?a=1"), ("GET", "http://127.0.0.1:47123/missing.js") }) {
            Assert.False(site.TryRead(method, uri, out body, out type)); Assert.Null(body); Assert.Null(type);
        }
    }

    [Fact] public void PlainPathAcceptsOnlyCanonicalFoldersWithNoLinks() {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), link = folder + "-link";
        Directory.CreateDirectory(Path.Combine(folder, "inner")); File.WriteAllText(Path.Combine(folder, "file"), "");
        // The symbolic link lets the test check that a path through a link is refused.
        Process.Start("ln", "-s \"" + folder + "\" \"" + link + "\"").WaitForExit();
        Assert.Equal(folder, OwnerHost.PlainPath(folder, true));
        // The refused paths are a relative path, a path that goes through "..", and a path through
        // the link.
        foreach (string refused in new[] { "relative", Path.Combine(folder, "inner", "..", "inner"), Path.Combine(link, "inner") })
            Assert.Throws<InvalidOperationException>(() => OwnerHost.PlainPath(refused, true));
        Assert.Throws<InvalidOperationException>(() => OwnerHost.PlainPath(Path.Combine(folder, "file"), true));
    }
}
