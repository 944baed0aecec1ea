/*
 * Tests Program's private static steps by reflection (SetDerivedPaths, RunAsync,
 * EnsureUpToDateAsync, InitializeRoot, IsNewer). Three HttpListener relays serve a JSON manifest,
 * the launcher jar and a zipped Java image out of one shared Served map, and log each request to
 * Requests. A compiled console exe plays java.exe, which reports a version, and javaw.exe, which
 * records how it was started. The static constructor sets the relay and config environment before
 * Program is first used. Each test instance then gets its own root folder, JAVA_HOME, relay
 * statuses and manifest.
 */
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BrimeLia;

namespace LandeTra.Tests;

// Runs Program's own steps against three relays on 127.0.0.1 and a fake Java, all in temp folders.
// The relays' addresses and the application-data folder are read once, so they are set here before
// Program is first touched. Needs a display (xvfb-run), since StatusWindow is a Form.
public sealed class ProgramTests : IDisposable
{
    private const string ManifestPath = "/launcher-updates/version.json";
    private const string JarPath = "/downloads/LandeTra-windows.jar";
    private const string JrePath = "/jre/jre-21-windows.zip";
    private const string PrestarterPath = "/downloads/LandeTra.exe";
    /// <summary>
    /// Default FAKE_JAVA_VERSION for every test; it is the only version line the SystemJava theory
    /// expects to be accepted.
    /// </summary>
    private const string Java21 = "openjdk version \"21.0.2\" 2024-01-16";

    /// <summary>
    /// Field initializers run before the static constructor and in text order, so Base must stay
    /// above FakeJava, whose compiler writes into it.
    /// </summary>
    private static readonly string Base = Path.Combine(Path.GetTempPath(), "landetra-tests-" + Guid.NewGuid());
    private static readonly string ConfigHome = Path.Combine(Base, "config");
    private static readonly int[] Ports = new int[3];
    private static readonly HttpListener[] Relays = new HttpListener[3];
    // What every relay serves by path; a relay whose Status isn't 200 answers that status to everything.
    private static readonly ConcurrentDictionary<string, byte[]> Served = new();
    /// <summary>
    /// Replaced with a fresh array by each test's constructor; relay loops read it on every
    /// request.
    /// </summary>
    private static int[] Status = null!;
    /// <summary>
    /// Entries are "relayIndex path", e.g. "1 /launcher-updates/version.json" for Finland.
    /// </summary>
    private static ConcurrentQueue<string> Requests = null!;
    private static readonly byte[] FakeJava = CompileFakeJava();

    private readonly string _temp = Path.Combine(Base, Guid.NewGuid().ToString());
    private readonly string _root, _systemJavaw, _ownJavaw;
    private readonly StatusWindow _window = new();

    static ProgramTests()
    {
        // No message loop runs here, so a Form must not take over the tests' awaits.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        // On Mono the application-data folder resolves under XDG_CONFIG_HOME, which puts the
        // default install folder at ConfigHome/LandeTra.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        // Index order is the relay preference order the Relay theory asserts: 0 Japan, 1 Finland,
        // 2 Germany.
        string[] names = { "JAPAN", "FINLAND", "GERMANY" };
        for (int relay = 0; relay < 3; relay++)
        {
            // Port 0 lets the OS pick a free port; the probe is stopped at once so the
            // HttpListener can bind that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Ports[relay] = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Environment.SetEnvironmentVariable("LANDETRA_" + names[relay], $"http://127.0.0.1:{Ports[relay]}");
            StartRelay(relay);
        }

        // The Java image the relays ship: a single top-level folder holding bin/java.exe and bin/javaw.exe.
        using var zip = new MemoryStream();
        // The archive must be disposed before ToArray, since its central directory is only written
        // on disposal.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
        {
            // Both entries carry identical bytes; the fake decides what to do from its own file
            // name.
            foreach (string name in new[] { "java.exe", "javaw.exe" })
                using (var entry = archive.CreateEntry("jdk-21/bin/" + name).Open())
                    entry.Write(FakeJava, 0, FakeJava.Length);
        }
        // Set once, because the image never changes between tests; Windows() hashes it when each
        // manifest is built.
        Served[JrePath] = zip.ToArray();
    }

    public ProgramTests()
    {
        _root = Path.Combine(_temp, "root");
        Directory.CreateDirectory(_root);
        // Points Program's derived paths, such as JarPath, into this test's private root.
        Call("SetDerivedPaths", _root);

        string javaHome = Path.Combine(_temp, "java-home");
        Directory.CreateDirectory(Path.Combine(javaHome, "bin"));
        _systemJavaw = Path.Combine(javaHome, "bin", "javaw.exe");
        _ownJavaw = Path.Combine(_root, "java", "bin", "javaw.exe");
        File.WriteAllBytes(Path.Combine(javaHome, "bin", "java.exe"), FakeJava);
        File.WriteAllBytes(_systemJavaw, FakeJava);
        // The system Java that Program finds first; tests that need the downloaded Java clear
        // this.
        Environment.SetEnvironmentVariable("JAVA_HOME", javaHome);
        Environment.SetEnvironmentVariable("FAKE_JAVA_VERSION", Java21);

        // Restored per test, because the relay and failure tests change these values.
        Status = new[] { 200, 200, 200 };
        Requests = new ConcurrentQueue<string>();
        // Must be set before Publish, which hashes the jar's current bytes into the manifest.
        Served[JarPath] = Encoding.UTF8.GetBytes("launcher 1.0.0");
        Publish("1.0.0");
    }

    public void Dispose()
    {
        _window.Dispose();
        Directory.Delete(_temp, recursive: true);
    }

    [Fact]
    public async Task NothingOnDisk_InstallsJarAndOwnJava_ThenStartsTheJar()
    {
        // Without JAVA_HOME no system Java is found, so Program has to install its own.
        Environment.SetEnvironmentVariable("JAVA_HOME", null);

        await (Task)Call("RunAsync", _window)!;

        // Lines of the record are the two jar arguments, the BRIMELIA value "1", and the working
        // folder, which must be the root.
        Assert.Equal($"-jar\n{Installed("launcher.jar")}\n1\n{_root}", await LaunchRecord(_ownJavaw));
        Assert.Equal(Served[JarPath], File.ReadAllBytes(Installed("launcher.jar")));
        Assert.Equal("1.0.0", File.ReadAllText(Installed("launcher.jar.version")));
    }

    [Fact]
    public async Task Jar_IsDownloadedWhenNewerOrMissing_AndOnlyThen()
    {
        File.WriteAllText(Installed("launcher.jar"), "launcher 0.9");
        File.WriteAllText(Installed("launcher.jar.version"), "0.9");
        // Installed 0.9 is older than the published 1.0.0, so the jar is downloaded and the
        // version file rewritten.
        await EnsureUpToDate();
        Assert.Equal(Served[JarPath], File.ReadAllBytes(Installed("launcher.jar")));
        Assert.Equal("1.0.0", File.ReadAllText(Installed("launcher.jar.version")));

        File.WriteAllText(Installed("launcher.jar"), "launcher kept");
        // The version file now says 1.0.0, so changed jar content alone does not trigger a
        // download.
        await EnsureUpToDate();
        Assert.Equal("launcher kept", File.ReadAllText(Installed("launcher.jar")));

        File.Delete(Installed("launcher.jar"));
        // A missing jar is downloaded even though its version file is current.
        await EnsureUpToDate();
        Assert.Equal(Served[JarPath], File.ReadAllBytes(Installed("launcher.jar")));
    }

    [Theory]
    [InlineData(200, 200, 0)] // Japan answers in time: Japan, though Finland answers too
    [InlineData(503, 200, 1)] // Japan answers 5xx: Finland
    [InlineData(-1, 200, 1)] // nothing listens on Japan's port: Finland
    [InlineData(503, 503, 2)] // both fail: Germany
    public async Task Relay_IsJapanThenFinlandThenGermany(int japan, int finland, int chosen)
    {
        Status[0] = japan;
        Status[1] = finland;
        // A stopped listener refuses connections, which covers the case of a relay that cannot be
        // reached.
        if (japan < 0) Relays[0].Stop();
        try
        {
            await EnsureUpToDate();
        }
        finally
        {
            // Restarted in finally so later tests still have three relays.
            if (japan < 0) StartRelay(0);
        }
        // Only manifest requests are counted, so anything else sent to the relays is ignored;
        // exactly one manifest fetch must reach the chosen relay.
        Assert.Equal(new[] { $"{chosen} {ManifestPath}" }, Requests.Where(r => r.EndsWith(ManifestPath)));
    }

    [Fact]
    public async Task WrongSha256_ReplacesNothing_AndTheInstalledJarIsStarted()
    {
        File.WriteAllText(Installed("launcher.jar"), "launcher 0.9");
        // A hash that cannot match the served jar.
        Publish("1.0.0", jarSha256: new string('0', 64));

        await Assert.ThrowsAsync<InvalidOperationException>(EnsureUpToDate);
        Assert.Equal("launcher 0.9", File.ReadAllText(Installed("launcher.jar")));
        // The download goes to launcher.jar.tmp first, and that file is gone after the failed
        // check.
        Assert.False(File.Exists(Installed("launcher.jar.tmp")));

        await (Task)Call("RunAsync", _window)!;
        // The failed update is not fatal: the old jar still starts with the system javaw, whose
        // reported version is 21.
        Assert.Equal($"-jar\n{Installed("launcher.jar")}\n1\n{_root}", await LaunchRecord(_systemJavaw));
    }

    [Fact]
    public async Task UpdateFailing_WithNothingOnDisk_EndsOnTheErrorScreen()
    {
        Environment.SetEnvironmentVariable("JAVA_HOME", null);
        // No relay answers and no Java is on disk, so nothing can be installed or started.
        Status = new[] { 503, 503, 503 };

        await (Task)Call("RunAsync", _window)!;

        // The label is private to StatusWindow, so it is read by reflection.
        var status = (Label)typeof(StatusWindow).GetField("_status", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(_window)!;
        Assert.Equal("Ошибка", status.Text);
        Assert.False(File.Exists(Installed("launcher.jar")));
    }

    [Theory]
    [InlineData(Java21, true)]
    [InlineData("openjdk version \"17.0.15\" 2025-04-15", false)]
    [InlineData("java version \"1.8.0_392\"", false)]
    public async Task SystemJava_IsUsedFrom21_ElseOwnJavaIsDownloaded(string versionLine, bool used)
    {
        Environment.SetEnvironmentVariable("FAKE_JAVA_VERSION", versionLine);

        // EnsureUpToDateAsync returns the javaw path to launch. When the system Java is rejected,
        // the zip's jdk-21/bin lands at root/java/bin, which means the top-level folder is dropped
        // on extraction.
        Assert.Equal(used ? _systemJavaw : _ownJavaw, await EnsureUpToDate());
        Assert.Equal(!used, File.Exists(_ownJavaw));
    }

    [Fact]
    public async Task NewerPrestarter_WithWrongSha256_IsSkipped_AndTheJarStillInstalled()
    {
        // Never a matching hash here: a self-update would replace the test host and exit.
        Served[PrestarterPath] = Encoding.UTF8.GetBytes("prestarter 999.0");
        // Spliced into the manifest after the "jre" entry, using version 999.0.
        Publish("1.0.0", prestarter: $$""", "prestarter": {"version": "999.0", {{Windows(PrestarterPath, new string('0', 64))}}}""");

        await EnsureUpToDate();

        // The failed self-update is logged to prestarter.log under the root, and the jar update
        // goes on.
        Assert.Contains("Self-update download failed", File.ReadAllText(Installed("prestarter.log")));
        Assert.Equal(Served[JarPath], File.ReadAllBytes(Installed("launcher.jar")));
    }

    [Fact]
    public async Task InstallFolder_ComesFromTheMarker_ElseTheDefaultWithoutAsking()
    {
        string defaultRoot = Path.Combine(ConfigHome, "LandeTra");
        string marker = Path.Combine(defaultRoot, "location.txt");
        Directory.CreateDirectory(defaultRoot);

        // Surrounding whitespace and the newline are trimmed, and JarPath is derived from the
        // resulting root.
        File.WriteAllText(marker, " /games/LandeTra \n");
        Call("InitializeRoot");
        Assert.Equal("/games/LandeTra", Field("Root"));
        Assert.Equal("/games/LandeTra/launcher.jar", Field("JarPath"));

        // A blank marker falls back to the default folder.
        File.WriteAllText(marker, "  ");
        Call("InitializeRoot");
        Assert.Equal(defaultRoot, Field("Root"));

        File.Delete(marker);
        File.WriteAllText(Path.Combine(defaultRoot, "launcher.jar"), "");
        // Run off this thread with a ten-second limit, because a folder prompt would block
        // forever.
        var initialize = Task.Run(() => Call("InitializeRoot"));
        Assert.Same(initialize, await Task.WhenAny(initialize, Task.Delay(10000))); // else it asked for a folder
        Assert.Equal(defaultRoot, Field("Root"));
        // Removed so the default folder's jar is not seen by other tests.
        Directory.Delete(defaultRoot, recursive: true);
    }

    [Fact]
    public void IsNewer_ComparesDottedVersionsPartByPart()
    {
        bool IsNewer(string remote, string current) => (bool)Call("IsNewer", remote, current)!;
        Assert.True(IsNewer("1.3", "1.2.9"));
        // Parts compare as numbers, so 10 beats 9.
        Assert.True(IsNewer("1.10", "1.9"));
        Assert.True(IsNewer("1.2.1", "1.2"));
        Assert.False(IsNewer("1.2", "1.2.1"));
        // A missing trailing part does not make the longer version older: 1.2 is not newer than
        // 1.2.0.
        Assert.False(IsNewer("1.2", "1.2.0"));
        // Any version is newer than an empty current version.
        Assert.True(IsNewer("1.0.0", ""));
        // A part that is not a number never wins, but it loses to a numeric one.
        Assert.False(IsNewer("1.beta", "1.0"));
        Assert.True(IsNewer("1.1", "1.beta"));
    }

    private string Installed(string name) => Path.Combine(_root, name);

    private Task<string> EnsureUpToDate() => (Task<string>)Call("EnsureUpToDateAsync", _window)!;

    /// <summary>
    /// A renamed or missing member makes the null-forgiving lookup throw here, before any Invoke.
    /// </summary>
    private static object? Call(string method, params object[] args) =>
        typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    private static object? Field(string name) =>
        typeof(Program).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);

    // What the fake javaw.exe wrote: its arguments, BRIMELIA and its working folder, a line each.
    private static async Task<string> LaunchRecord(string javaw)
    {
        string record = Path.Combine(Path.GetDirectoryName(javaw)!, "launched.txt");
        // The fake javaw is started without waiting, so this polls for up to 100 × 100 ms, about
        // ten seconds.
        for (int i = 0; i < 100 && !File.Exists(record); i++) await Task.Delay(100);
        // The file can exist before its text is fully written, hence the extra pause.
        await Task.Delay(200);
        return File.ReadAllText(record).Trim();
    }

    /// <summary>
    /// In the $$ raw string {{x}} interpolates, so {{{ is a literal brace followed by an
    /// interpolation; the result looks like {"version": "1.0.0", "jar": {"windows": {...}}, "jre":
    /// {...}}.
    /// </summary>
    private static void Publish(string version, string? jarSha256 = null, string prestarter = "") =>
        Served[ManifestPath] = Encoding.UTF8.GetBytes(
            $$"""{"version": "{{version}}", "jar": {{{Windows(JarPath, jarSha256)}}}, "jre": {{{Windows(JrePath)}}}{{prestarter}}}""");

    // A manifest's "windows" entry; its host is not a relay's, since Program swaps in the chosen one.
    private static string Windows(string path, string? sha256 = null) =>
        $"\"windows\": {{\"url\": \"https://relay.example{path}\", \"sha256\": \"{sha256 ?? Sha256(Served[path])}\"}}";

    private static string Sha256(byte[] data)
    {
        using var sha = SHA256.Create();
        // Gives 64 lowercase hex characters with no dashes.
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    private static void StartRelay(int relay)
    {
        // Kept in Relays so a test can Stop it and StartRelay can replace it.
        var listener = Relays[relay] = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{Ports[relay]}/");
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is stopped, which ends this loop.
                try { context = await listener.GetContextAsync(); }
                catch { return; } // stopped
                string path = context.Request.Url.AbsolutePath;
                // Recorded before answering, so failed and 404 requests are counted too.
                Requests.Enqueue($"{relay} {path}");
                var response = context.Response;
                // For example, Status 503 answers 503 to every path, while Status 200 answers 404
                // to a path that is not in Served.
                response.StatusCode = Status[relay] != 200 ? Status[relay] : Served.ContainsKey(path) ? 200 : 404;
                if (response.StatusCode == 200)
                {
                    response.ContentLength64 = Served[path].Length;
                    response.OutputStream.Write(Served[path], 0, Served[path].Length);
                }
                response.Close();
            }
        });
    }

    // One managed exe for both java.exe and javaw.exe, since Mono starts a managed exe that has no run
    // bit: java.exe prints FAKE_JAVA_VERSION as java -version does; javaw.exe writes launched.txt beside it.
    private static byte[] CompileFakeJava()
    {
        // Created here because this runs during field initialization, before the static
        // constructor body.
        Directory.CreateDirectory(Base);
        string exe = Path.Combine(Base, "fake-java.exe");
        var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
            new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe }, """
            using System;
            using System.IO;
            static class FakeJava
            {
                static void Main(string[] args)
                {
                    string exe = typeof(FakeJava).Assembly.Location;
                    if (Path.GetFileName(exe) == "java.exe")
                        Console.Error.WriteLine(Environment.GetEnvironmentVariable("FAKE_JAVA_VERSION"));
                    else
                        File.WriteAllText(Path.Combine(Path.GetDirectoryName(exe), "launched.txt"), string.Join("\n", args)
                            + "\n" + Environment.GetEnvironmentVariable("BRIMELIA") + "\n" + Environment.CurrentDirectory);
                }
            }
            """);
        // A compile error fails type initialization, and with it every test in the class.
        Assert.Empty(result.Errors);
        return File.ReadAllBytes(exe);
    }
}
