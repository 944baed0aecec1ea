using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrimeLia;

internal static class Program
{
    private const int RequiredJavaMajor = 21;

    // Download relays, preferred in this order: Japan, then Finland, else Germany.
    private static readonly string Japan = Environment.GetEnvironmentVariable("LANDETRA_JAPAN") ?? "https://jp.relay-mirror.example";
    private static readonly string Finland = Environment.GetEnvironmentVariable("LANDETRA_FINLAND") ?? "https://launcher.relay-mirror.example";
    private static readonly string Germany = Environment.GetEnvironmentVariable("LANDETRA_GERMANY") ?? "https://prx.relay-mirror.example";
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan GoodSpeedThreshold = TimeSpan.FromMilliseconds(2000);

    // The install folder may be user-chosen (see InitializeRoot below).
    // Initialized in Main before anything else runs.
    private static readonly string DefaultRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LandeTra");
    private static readonly string LocationMarkerFile = Path.Combine(DefaultRoot, "location.txt");
    private static string Root = null!;
    private static string OwnJavaDir = null!;
    private static string OwnJavawExe = null!;
    private static string JarPath = null!;
    private static string JarVersionFile = null!;
    private static string LogFile = null!;

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Clean up last run's self-update leftover (see SelfUpdateAsync).
        try
        {
            // The ".old" file is left behind by a self-update whose delete failed while the old
            // exe was still running. It is removed here on the next start.
            string oldExe = Application.ExecutablePath + ".old";
            if (File.Exists(oldExe)) File.Delete(oldExe);
        }
        catch { }

        // Resolve the install folder FIRST - the .jar and our own Java both
        // go there.
        InitializeRoot();
        // If the remembered folder can't be created, all derived paths are switched to the default
        // folder, not just Root.
        try
        {
            Directory.CreateDirectory(Root);
        }
        catch
        {
            // The chosen folder isn't usable - fall back to the default folder.
            SetDerivedPaths(DefaultRoot);
            Directory.CreateDirectory(Root);
        }

        var window = new StatusWindow();

        // All the real work runs off the UI thread so the window stays
        // responsive while it checks, downloads, and launches.
        _ = Task.Run(() => RunAsync(window));

        Application.Run(window);
    }

    private static void InitializeRoot()
    {
        // The chosen install folder is remembered in a marker file inside the
        // default folder, so later runs don't prompt again.
        string installRoot;
        if (File.Exists(LocationMarkerFile))
        {
            string saved = File.ReadAllText(LocationMarkerFile).Trim();
            // An empty or whitespace-only marker file falls back to the default folder.
            installRoot = !string.IsNullOrEmpty(saved) ? saved : DefaultRoot;
        }
        else if (!File.Exists(Path.Combine(DefaultRoot, "launcher.jar")))
        {
            installRoot = PromptForInstallDirectory();
        }
        else
        {
            // launcher.jar from an earlier run is already in the default
            // folder - don't prompt existing installs.
            installRoot = DefaultRoot;
        }

        SetDerivedPaths(installRoot);
    }

    private static void SetDerivedPaths(string root)
    {
        Root = root;
        OwnJavaDir = Path.Combine(Root, "java");
        OwnJavawExe = Path.Combine(OwnJavaDir, "bin", "javaw.exe");
        JarPath = Path.Combine(Root, "launcher.jar");
        JarVersionFile = Path.Combine(Root, "launcher.jar.version");
        LogFile = Path.Combine(Root, "prestarter.log");
    }

    // Asked only on the very first run (no existing default install at all).
    // A cancelled pick just falls back to the default folder.
    private static string PromptForInstallDirectory()
    {
        // Dialog has to open somewhere that exists already, so
        // the default folder always gets created first.
        Directory.CreateDirectory(DefaultRoot);

        using var dialog = new FolderBrowserDialog
        {
            Description = "Куда установить LandeTra? Можно оставить как есть и нажать «OK».",
            SelectedPath = DefaultRoot,
            ShowNewFolderButton = true,
        };
        if (dialog.ShowDialog() != DialogResult.OK)
            return DefaultRoot;

        string picked = dialog.SelectedPath;
        // "LandeTra" is appended unless the picked folder is already named so (case-insensitive),
        // so picking "D:\Games" installs into "D:\Games\LandeTra".
        string chosen = Path.GetFileName(picked.TrimEnd(Path.DirectorySeparatorChar))
            .Equals("LandeTra", StringComparison.OrdinalIgnoreCase)
            ? picked
            : Path.Combine(picked, "LandeTra");

        // The marker is written only for a non-default location. Choosing the default writes no
        // marker, and later runs skip the prompt because launcher.jar appears there.
        if (!Path.GetFullPath(chosen).Equals(Path.GetFullPath(DefaultRoot), StringComparison.OrdinalIgnoreCase))
        {
            // The marker lives inside the default folder, so it must exist.
            Directory.CreateDirectory(DefaultRoot);
            File.WriteAllText(LocationMarkerFile, chosen);
        }
        return chosen;
    }

    private static async Task RunAsync(StatusWindow window)
    {
        string javawExe;
        try
        {
            javawExe = await EnsureUpToDateAsync(window);
        }
        catch (Exception ex)
        {
            Log($"Update check failed: {ex}");
            // Network failure shouldn't brick a working install - fall
            // back to whatever's already on disk and just launch that.
            string? fallback = FindSuitableSystemJava()
                ?? (File.Exists(OwnJavawExe) ? OwnJavawExe : null);
            if (fallback == null || !File.Exists(JarPath))
            {
                window.ShowError(
                    "Не удалось скачать лаунчер, и на диске ничего не установлено.\n\n" + ex.Message);
                return;
            }

            window.SetStatus("Обновление недоступно - запускаю уже установленную версию...");
            // The short pause keeps the fallback message readable before the window closes.
            await Task.Delay(1200);
            javawExe = fallback;
        }

        // Started detached - this updater has no reason to outlive the jar.
        var launch = new ProcessStartInfo
        {
            FileName = javawExe,
            WorkingDirectory = Root,
            UseShellExecute = false,
            CreateNoWindow = true,
            Environment = { ["BRIMELIA"] = "1" },
            Arguments = $"-jar \"{JarPath}\"",
        };
        // The window closes only after Process.Start returns. If starting throws, the exception
        // escapes the fire-and-forget task and the window stays open.
        Process.Start(launch);
        window.CloseWhenReady();
    }

    private static async Task<string> EnsureUpToDateAsync(StatusWindow window)
    {
        // The five-minute timeout covers whole downloads, including the Java archive. Probes use
        // their own shorter cancellation on top of it.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        window.SetStatus("Поиск быстрого сервера...");
        string host = await ResolveFastestHostAsync(http);

        window.SetStatus("Проверка обновлений...");
        string manifestJson = await http.GetStringAsync($"{host}/launcher-updates/version.json");
        // A missing "version" property throws here, which sends RunAsync to its
        // launch-what's-on-disk fallback.
        var manifest = JsonDocument.Parse(manifestJson).RootElement;

        string remoteVersion = manifest.GetProperty("version").GetString() ?? "";

        // The prestarter's own update is checked independently of the jar
        // version below, whenever the manifest has a prestarter entry.
        if (manifest.TryGetProperty("prestarter", out var prestarterEntry))
        {
            string prestarterVersion = prestarterEntry.GetProperty("version").GetString() ?? "";
            if (IsNewer(prestarterVersion, OwnVersion()))
            {
                await SelfUpdateAsync(http, prestarterEntry, host, prestarterVersion, window);
            }
        }

        window.SetStatus("Проверка версии Java...");
        // A system Java 21+ is preferred. The private copy is downloaded only when none is found
        // and none is already installed.
        string javawExe = FindSuitableSystemJava()
            ?? await EnsureOwnJreAsync(http, manifest, host, window);

        string installedVersion = File.Exists(JarVersionFile)
            ? File.ReadAllText(JarVersionFile).Trim()
            : "";

        // A missing jar forces an install even when the version file claims it is current. A
        // missing version file reads as "", which is all zeros, so any non-zero remote version is
        // newer.
        if (!File.Exists(JarPath) || IsNewer(remoteVersion, installedVersion))
        {
            await InstallJarAsync(http, manifest, remoteVersion, host, window);
        }

        window.SetStatus("Запуск игры...");
        window.SetProgress(0, 0);
        return javawExe;
    }

    private static string OwnVersion()
        => FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileVersion ?? "0.0.0.0";

    // Windows can't overwrite or delete its own running executable, but it
    // CAN rename it - so download the new exe to a sidecar path, move the
    // running one aside, swap the new one in, and relaunch. The leftover
    // .old is cleaned up at the top of Main() on the next startup.
    private static async Task SelfUpdateAsync(
        HttpClient http, JsonElement entry, string host, string remoteVersion, StatusWindow window)
    {
        var asset = entry.GetProperty("windows");
        // The manifest's host is replaced with the chosen relay; only the path and query are kept.
        string url = RehostUrl(asset.GetProperty("url").GetString()!, host);
        string sha256 = asset.GetProperty("sha256").GetString()!;
        window.SetStatus($"Обновление LandeTra до {remoteVersion}...");

        string currentExe = Application.ExecutablePath;
        string tmpExe = Path.Combine(Root, "prestarter-download.exe.tmp");

        try
        {
            await DownloadAndVerifyAsync(http, url, sha256, tmpExe, window);
        }
        catch (Exception ex)
        {
            // Never block the whole launcher on a failed self-update - the
            // current exe still works, just one version behind until next run.
            Log($"Self-update download failed, continuing with current version: {ex}");
            return;
        }

        string oldExe = currentExe + ".old";
        try
        {
            if (File.Exists(oldExe)) File.Delete(oldExe);
        }
        catch { /* already gone */ }

        try
        {
            // The running exe can be renamed but not overwritten, so it is moved aside first. If
            // this fails, the temp download is removed and the current version keeps running.
            File.Move(currentExe, oldExe);
        }
        catch (Exception ex)
        {
            Log($"Self-update: couldn't rename running exe, skipping this run: {ex}");
            try { File.Delete(tmpExe); } catch { }
            return;
        }

        try
        {
            // If the new exe can't be moved into place, the old one is moved back so the next
            // launch still finds an executable at currentExe.
            File.Move(tmpExe, currentExe);
        }
        catch (Exception ex)
        {
            Log($"Self-update: couldn't place new exe, rolling back: {ex}");
            try { File.Move(oldExe, currentExe); } catch { }
            try { File.Delete(tmpExe); } catch { }
            return;
        }

        // Best-effort cleanup; a leftover .old is removed at the top of
        // Main() on next startup anyway.
        try { File.Delete(oldExe); } catch { }

        Log($"Self-updated to {remoteVersion}, relaunching");
        Process.Start(new ProcessStartInfo
        {
            FileName = currentExe,
            WorkingDirectory = Path.GetDirectoryName(currentExe)!,
            UseShellExecute = false,
        });
        // The process exits right after starting the new exe so that two prestarters don't
        // continue the update and launch in parallel.
        Environment.Exit(0);
    }

    private static async Task<string> EnsureOwnJreAsync(
        HttpClient http, JsonElement manifest, string host, StatusWindow window)
    {
        // Existing private Java is trusted by file presence alone; its version isn't re-checked.
        if (Directory.Exists(OwnJavaDir) && File.Exists(OwnJavawExe))
            return OwnJavawExe;

        await InstallJreAsync(http, manifest, host, window);
        return OwnJavawExe;
    }

    // Probes Japan and Finland in parallel, then decides in order: Japan is
    // used if it answered within the threshold, otherwise Finland under the
    // same rule, otherwise Germany. Content is identical on every relay, so
    // this is a pure transport preference.
    private static async Task<string> ResolveFastestHostAsync(HttpClient http)
    {
        var jp = ProbeAsync(http, Japan);
        var finlandProbe = ProbeAsync(http, Finland);
        long jpMs = await jp;
        // Japan wins whenever its probe succeeded within the threshold, even if Finland was
        // faster; Finland's probe is awaited only after Japan misses. A probe result of -1
        // (failure) never counts as fast.
        if (jpMs >= 0 && jpMs <= GoodSpeedThreshold.TotalMilliseconds)
            return Japan;

        long fiMs = await finlandProbe;
        if (fiMs >= 0 && fiMs <= GoodSpeedThreshold.TotalMilliseconds)
            return Finland;
        return Germany;
    }

    // Times a ranged request (first 512 KB) until the response headers arrive.
    // Returns elapsed ms for any response below 500; -1 on a server error,
    // timeout, or connection/DNS/TLS failure.
    private static async Task<long> ProbeAsync(HttpClient http, string host)
    {
        try
        {
            using var cts = new CancellationTokenSource(ProbeTimeout);
            var req = new HttpRequestMessage(HttpMethod.Get, $"{host}/downloads/LandeTra-windows.jar");
            // Range 0..524287 inclusive is exactly 512 KB (524288 bytes). Only headers are
            // awaited, so the timing measures time to first response, not throughput.
            req.Headers.Range = new RangeHeaderValue(0, 524287);
            var sw = Stopwatch.StartNew();
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            sw.Stop();
            // Any status below 500 counts as reachable, so a 404 or 416 still yields a timing;
            // only 5xx is treated as a failed relay.
            return (int)resp.StatusCode < 500 ? sw.ElapsedMilliseconds : -1;
        }
        catch { return -1; }
    }

    /// <summary>
    /// Returns the path to a suitable java (21+) if one is already installed.
    /// </summary>
    private static string? FindSuitableSystemJava()
    {
        var candidates = new List<string>();

        string? javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
        if (!string.IsNullOrEmpty(javaHome))
            candidates.Add(Path.Combine(javaHome, "bin", "javaw.exe"));

        // jdk*/jre* folders under the standard Java install locations.
        foreach (var root in new[]
        {
            @"C:\Program Files\Java",
            @"C:\Program Files (x86)\Java",
        })
        {
            if (!Directory.Exists(root)) continue;
            foreach (var dir in Directory.GetDirectories(root))
            {
                string name = Path.GetFileName(dir);
                if (name.StartsWith("jdk", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("jre", StringComparison.OrdinalIgnoreCase))
                {
                    candidates.Add(Path.Combine(dir, "bin", "javaw.exe"));
                }
            }
        }

        foreach (var candidate in candidates)
        {
            if (IsSuitableJava(candidate))
                return candidate;
        }
        return null;
    }

    private static bool IsSuitableJava(string javawExe)
    {
        if (!File.Exists(javawExe)) return false;

        try
        {
            // "java.exe -version" is a console command - can't read its
            // output through the windowless javaw.exe itself.
            string javaExe = Path.Combine(Path.GetDirectoryName(javawExe)!, "java.exe");
            if (!File.Exists(javaExe)) return false;

            var psi = new ProcessStartInfo(javaExe, "-version")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = Process.Start(psi)!;
            // stderr is read to the end before stdout. Both pipes are small for -version, and java
            // prints its version to stderr.
            string output = process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);

            // The leading number of the version string; old-style "1.8"
            // yields 1, which is below the minimum anyway.
            var match = Regex.Match(output, @"version ""(\d+)");
            // Only the first number after `version "` is read. For example, "21.0.2" gives 21,
            // which passes, and "1.8.0" gives 1, which is rejected.
            return match.Success && int.Parse(match.Groups[1].Value) >= RequiredJavaMajor;
        }
        catch
        {
            return false;
        }
    }

    private static async Task InstallJreAsync(
        HttpClient http, JsonElement manifest, string host, StatusWindow window)
    {
        var asset = manifest.GetProperty("jre").GetProperty("windows");
        string url = RehostUrl(asset.GetProperty("url").GetString()!, host);
        string expectedSha256 = asset.GetProperty("sha256").GetString()!;

        Log($"No suitable system Java found - downloading our own from {url}");
        window.SetStatus("Скачивание Java 21 с нашего сервера...");

        string tmpZip = Path.Combine(Root, "jre-download.zip.tmp");
        await DownloadAndVerifyAsync(http, url, expectedSha256, tmpZip, window);

        window.SetStatus("Установка Java 21...");
        window.SetProgress(0, 0);

        string extractTmp = Path.Combine(Root, "jre-extract.tmp");
        // Leftovers from an interrupted earlier extraction are removed first, so stale files can't
        // mix into the new image.
        if (Directory.Exists(extractTmp)) Directory.Delete(extractTmp, recursive: true);
        System.IO.Compression.ZipFile.ExtractToDirectory(tmpZip, extractTmp);
        File.Delete(tmpZip);

        // The zip's single top-level folder is the image root itself.
        string[] topLevel = Directory.GetDirectories(extractTmp);
        // If the zip has exactly one top-level folder, that folder is treated as the image root;
        // otherwise the whole extract folder is used. Either way, its contents become OwnJavaDir.
        string finalSource = topLevel.Length == 1 ? topLevel[0] : extractTmp;

        // Any existing private Java is removed before the move, because Directory.Move fails when
        // the destination already exists.
        if (Directory.Exists(OwnJavaDir)) Directory.Delete(OwnJavaDir, recursive: true);
        Directory.Move(finalSource, OwnJavaDir);

        if (Directory.Exists(extractTmp)) Directory.Delete(extractTmp, recursive: true);
    }

    private static async Task InstallJarAsync(
        HttpClient http, JsonElement manifest, string remoteVersion, string host, StatusWindow window)
    {
        var asset = manifest.GetProperty("jar").GetProperty("windows");
        string url = RehostUrl(asset.GetProperty("url").GetString()!, host);
        string expectedSha256 = asset.GetProperty("sha256").GetString()!;

        Log($"Downloading launcher jar {remoteVersion} from {url}");
        window.SetStatus($"Скачивание лаунчера {remoteVersion} с нашего сервера...");

        string tmpJar = Path.Combine(Root, "launcher.jar.tmp");
        await DownloadAndVerifyAsync(http, url, expectedSha256, tmpJar, window);

        // The jar is copied over the old one only after its hash has been verified, so a failed or
        // tampered download never replaces a working launcher.
        File.Copy(tmpJar, JarPath, overwrite: true);
        File.Delete(tmpJar);
        // The version file is written last, so if an earlier step fails, the next run sees the old
        // version and retries.
        File.WriteAllText(JarVersionFile, remoteVersion);
    }

    // Swaps whatever host the manifest hands us for our relay instead - the
    // path (/downloads/... or /jre/...) is the same either way.
    private static string RehostUrl(string url, string host)
    {
        return $"{host}{new Uri(url).PathAndQuery}";
    }

    private static async Task DownloadAndVerifyAsync(
        HttpClient http, string url, string expectedSha256, string dest, StatusWindow window)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        long total = response.Content.Headers.ContentLength ?? -1;
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        using (var fileStream = File.Create(dest))
        using (var httpStream = await response.Content.ReadAsStreamAsync())
        {
            var buffer = new byte[81920];
            long received = 0;
            var lastReport = DateTime.UtcNow;
            int read;
            while ((read = await httpStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await fileStream.WriteAsync(buffer, 0, read);
                sha256.TransformBlock(buffer, 0, read, null, 0);
                received += read;

                // Progress updates are throttled to roughly one per 120 ms, plus a final one when
                // received equals total. When the length is unknown, total is -1 and only the
                // timer triggers.
                if (received == total || (DateTime.UtcNow - lastReport).TotalMilliseconds > 120)
                {
                    window.SetProgress(received, total);
                    lastReport = DateTime.UtcNow;
                }
            }
        }
        // The hash is fed block by block during the download, so it must be finalised with an
        // empty block before Hash can be read; reading Hash earlier throws.
        sha256.TransformFinalBlock([], 0, 0);

        string actual = BitConverter.ToString(sha256.Hash!).Replace("-", "").ToLowerInvariant();
        // On a mismatch the downloaded file is deleted before throwing, so a failed check never
        // leaves a partial or foreign file at dest.
        if (!actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(dest);
            throw new InvalidOperationException($"Integrity check failed for {url} - refusing to install it.");
        }
    }

    /// <summary>
    /// Compares dotted versions part by part. Missing or non-numeric parts count as 0, so "1.2"
    /// equals "1.2.0" and "1.3" is newer than "1.2.9". Equal versions return false.
    /// </summary>
    private static bool IsNewer(string remote, string current)
    {
        var remoteParts = remote.Split('.');
        var currentParts = current.Split('.');
        int count = Math.Max(remoteParts.Length, currentParts.Length);
        for (int i = 0; i < count; i++)
        {
            int r = i < remoteParts.Length && int.TryParse(remoteParts[i], out var rv) ? rv : 0;
            int c = i < currentParts.Length && int.TryParse(currentParts[i], out var cv) ? cv : 0;
            if (r != c) return r > c;
        }
        return false;
    }

    private static void Log(string message)
    {
        try
        {
            File.AppendAllText(LogFile, $"[{DateTime.Now:O}] {message}{Environment.NewLine}");
        }
        catch { /* logging is best-effort and shouldn't ever block a launch */ }
    }
}

/// <summary>
/// A lightweight always-visible status window shown while the prestarter
/// checks for, downloads, and installs an update - so the user isn't left
/// staring at nothing while things download.
/// </summary>
internal sealed class StatusWindow : Form
{
    private readonly Label _status;
    private readonly ProgressBar _bar;
    private readonly Label _detail;
    private readonly Button _closeButton;

    public StatusWindow()
    {
        Text = "LandeTra";
        ClientSize = new Size(420, 150);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = ColorTranslator.FromHtml("#12141b");
        TopMost = true;

        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        var header = new Label
        {
            Text = "LandeTra",
            ForeColor = ColorTranslator.FromHtml("#eef0f5"),
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            AutoSize = false,
            Size = new Size(380, 24),
            Location = new Point(20, 18),
        };

        _status = new Label
        {
            Text = "Запуск...",
            ForeColor = ColorTranslator.FromHtml("#9498a8"),
            Font = new Font("Segoe UI", 9.5f),
            AutoSize = false,
            Size = new Size(380, 40),
            Location = new Point(20, 54),
        };

        _bar = new ProgressBar
        {
            Location = new Point(20, 92),
            Size = new Size(380, 8),
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30,
        };

        _detail = new Label
        {
            Text = "",
            ForeColor = ColorTranslator.FromHtml("#7f97a1"),
            Font = new Font("Segoe UI", 8.5f),
            AutoSize = false,
            Size = new Size(380, 18),
            Location = new Point(20, 106),
        };

        _closeButton = new Button
        {
            Text = "Закрыть",
            Location = new Point(300, 106),
            Size = new Size(100, 30),
            Visible = false,
            FlatStyle = FlatStyle.Flat,
            BackColor = ColorTranslator.FromHtml("#20232f"),
            ForeColor = ColorTranslator.FromHtml("#eef0f5"),
        };
        _closeButton.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#2b2f3d");
        _closeButton.Click += (_, _) => Close();

        Controls.Add(header);
        Controls.Add(_status);
        Controls.Add(_bar);
        Controls.Add(_detail);
        Controls.Add(_closeButton);
    }

    public void SetStatus(string text) => RunOnUi(() => _status.Text = text);

    public void SetProgress(long current, long total)
    {
        RunOnUi(() =>
        {
            // A zero or negative total (unknown length) switches to the marquee style and clears
            // the size text.
            if (total <= 0)
            {
                _bar.Style = ProgressBarStyle.Marquee;
                _detail.Text = "";
                return;
            }
            _bar.Style = ProgressBarStyle.Continuous;
            _bar.Minimum = 0;
            _bar.Maximum = 1000;
            // Progress is scaled to 0..1000 for finer steps. For example, 5 MB of 20 MB gives 250,
            // and the clamp keeps overshoot from throwing.
            _bar.Value = Math.Max(0, Math.Min(1000, (int)(current * 1000 / total)));
            _detail.Text = $"{current / 1024.0 / 1024.0:F1} МБ / {total / 1024.0 / 1024.0:F1} МБ";
        });
    }

    public void ShowError(string message) => RunOnUi(() =>
    {
        _status.Text = "Ошибка";
        _status.ForeColor = ColorTranslator.FromHtml("#ff6b6b");
        _bar.Visible = false;
        _detail.Text = message;
        _detail.ForeColor = ColorTranslator.FromHtml("#ff6b6b");
        _detail.Size = new Size(380, 60);
        _closeButton.Location = new Point(300, 116);
        _closeButton.Visible = true;
        _closeButton.BringToFront();
        ClientSize = new Size(420, 180);
        // TopMost is turned off on error so the window doesn't cover other windows while the user
        // reads the message.
        TopMost = false;
    });

    public void CloseWhenReady() => RunOnUi(Close);

    private void RunOnUi(Action action)
    {
        // Calls arriving after the window closed are dropped, because BeginInvoke on a disposed
        // form would throw.
        if (IsDisposed) return;
        // Background work calls in from other threads, so updates are marshalled onto the UI
        // thread asynchronously.
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }
}
