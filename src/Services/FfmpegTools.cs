/*
 * Locates, downloads, verifies and installs the FFmpeg and FFprobe executables that sit beside the
 * application, and reads the versions they report. FindRemoteAsync fetches the current stable
 * version number and the archive's published SHA-256 text into a RemoteBuild, which UpdateAsync
 * then consumes. UpdateAsync streams the archive into a fresh temporary folder and checks its
 * length and hash. It then extracts exactly one ffmpeg/ffprobe pair, confirms their version
 * output, backs up any existing tools, copies the new ones in and verifies them again, restoring
 * the previous state on failure. The public overloads share one static HttpClient, and progress is
 * reported as TaskStatus values.
 */
using FpsAudioDemux.Models;
using TaskStatus = FpsAudioDemux.Models.TaskStatus;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace FpsAudioDemux.Services;

/// <summary>
/// Sha256 is the 64-digit hex text that UpdateAsync compares, ignoring case, with the hash of the
/// downloaded archive; FindRemoteAsync always sets Bytes to 0.
/// </summary>
public sealed record RemoteBuild(string Version, string Name, Uri Url, string Sha256, long Bytes);

public sealed class FfmpegTools
{
    /// <summary>
    /// A single shared client serves every public call; the 30-minute timeout covers the whole
    /// archive download, and redirects are followed.
    /// </summary>
    private static readonly HttpClient Http;
    static FfmpegTools()
    {
        Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = TimeSpan.FromMinutes(30) };
        Http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("FPS-AudioDemux-WPF", "1.4"));
    }

    private const string GyanBuilds = "https://www.gyan.dev/ffmpeg/builds/";

    /// <summary>
    /// Both tools are expected directly in the application's base directory, so installing
    /// overwrites files there.
    /// </summary>
    public string DirectoryPath { get; } = AppContext.BaseDirectory;
    public string Ffmpeg => Path.Combine(DirectoryPath, "ffmpeg.exe");
    public string Ffprobe => Path.Combine(DirectoryPath, "ffprobe.exe");
    /// <summary>
    /// True only when both executables exist; their versions are not checked here.
    /// </summary>
    public bool AreInstalled => File.Exists(Ffmpeg) && File.Exists(Ffprobe);

    /// <summary>
    /// Runs the tool with -version and returns the version token, or null if the file is missing,
    /// the exit code is nonzero, no version line matches, or any non-cancellation error occurs.
    /// </summary>
    public static async Task<string?> VersionAsync(string file, string tool, CancellationToken token = default)
    {
        if (!File.Exists(file)) return null;
        try
        {
            var (code, output, _) = await ProcessRunner.CaptureAsync(file, new[] { "-version" }, token);
            if (code != 0) return null;
            // Multiline anchor: takes the first non-space token after "<tool> version " at the
            // start of any line, for example "7.1" plus any build suffix that follows it without a
            // space.
            var match = Regex.Match(output, "(?m)^" + Regex.Escape(tool) + " version (\\S+)", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller can stop; every other exception falls through
            // to the null result.
            throw;
        }
        catch
        {
            return null;
        }
    }

    internal static bool IsSameBuild(string? local, string remote)
    {
        // Exact match against the remote number plus the essentials-build suffix, so "7.1" matches
        // only a local string of "7.1" followed by that suffix, ignoring case.
        return string.Equals(local, remote + "-essentials_build-www.gyan.dev", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsNewerStable(string? local, string remote)
    {
        // Accepts a bare number or one with an essentials, full or full_shared build suffix; any
        // other local string, including null, yields false.
        var match = Regex.Match(local ?? "", @"^(\d+\.\d+(?:\.\d+)?)(?:-(?:essentials|full|full_shared)_build-www\.gyan\.dev)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return match.Success && StableVersion(match.Groups[1].Value) > StableVersion(remote);
    }

    private static Version StableVersion(string text)
    {
        // Version.Parse throws on malformed text, so callers must pass validated numbers.
        var version = Version.Parse(text);
        // A missing third part parses as -1 and is raised to 0, so "7.1" compares equal to
        // "7.1.0", and "7.1.1" counts as newer than "7.1".
        return new Version(version.Major, version.Minor, Math.Max(0, version.Build));
    }

    public Task<RemoteBuild> FindRemoteAsync(CancellationToken token) => FindRemoteAsync(Http, token);

    internal static async Task<RemoteBuild> FindRemoteAsync(HttpClient http, CancellationToken token)
    {
        var version = (await http.GetStringAsync(GyanBuilds + "release-version", token)).Trim();
        // Only 2 or 3 dot-separated groups of 1–4 digits are accepted, which keeps the value safe
        // to splice into the archive name and to parse later.
        if (!Regex.IsMatch(version, @"^\d{1,4}\.\d{1,4}(?:\.\d{1,4})?$", RegexOptions.CultureInvariant))
            throw new InvalidOperationException("Gyan.dev ni vrnil prepoznavne številke stabilne izdaje.");

        var name = $"ffmpeg-{version}-essentials_build.zip";
        var url = new Uri(GyanBuilds + "packages/" + name);
        // The checksum is read from the archive URL with ".sha256" appended and must be exactly 64
        // hex digits.
        var hash = (await http.GetStringAsync(url.AbsoluteUri + ".sha256", token)).Trim();
        if (!Regex.IsMatch(hash, "^[a-fA-F0-9]{64}$", RegexOptions.CultureInvariant))
            throw new InvalidOperationException("Gyan.dev ni vrnil preverljive kontrolne vsote SHA-256 za stabilni arhiv.");
        return new RemoteBuild(version, name, url, hash, 0);
    }

    public Task UpdateAsync(RemoteBuild release, IProgress<TaskStatus> progress, CancellationToken token)
        => UpdateAsync(release, progress, token, Http);

    /// <summary>
    /// The staging folder gets a GUID name, so it is new on every call and extraction never
    /// collides with old files.
    /// </summary>
    internal async Task UpdateAsync(RemoteBuild release, IProgress<TaskStatus> progress, CancellationToken token, HttpClient http)
    {
        var staging = Path.Combine(Path.GetTempPath(), "FPS-AudioDemux-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        // The timestamp with milliseconds gives each run its own backup folder; the folder is
        // created only if a tool already exists.
        var backup = Path.Combine(DirectoryPath, "ffmpeg_backup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
        var zipPath = Path.Combine(staging, "ffmpeg.zip");
        var unpackedFfmpeg = Path.Combine(staging, "ffmpeg.exe");
        var unpackedFfprobe = Path.Combine(staging, "ffprobe.exe");
        var hadFfmpeg = File.Exists(Ffmpeg);
        var hadFfprobe = File.Exists(Ffprobe);
        // Marks the window in which the installed files may already be overwritten; the catch
        // block restores the previous state only while it is true.
        var replaced = false;
        try
        {
            progress.Report(new TaskStatus(null, "Povezujem se z Gyan.dev …", "Povezujem se z Gyan.dev …", ProgressPhase.Other, null, null));
            // Reading headers first lets the body stream to disk in 256 KiB chunks instead of
            // being buffered whole in memory.
            using (var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                var length = response.Content.Headers.ContentLength;
                await using var input = await response.Content.ReadAsStreamAsync(token);
                await using var output = File.Create(zipPath);
                var buffer = new byte[256 * 1024];
                var total = 0L;
                var watch = Stopwatch.StartNew();
                var lastReport = TimeSpan.Zero;
                var lastLog = TimeSpan.Zero;
                progress.Report(DownloadStatus(0, length, TimeSpan.Zero, true));
                for (int read; (read = await input.ReadAsync(buffer, token)) > 0; )
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                    total += read;
                    var elapsed = watch.Elapsed;
                    // UI updates are throttled to one per 250 ms; within those, the log text is
                    // included at most once per second. The first and final reports always include
                    // it.
                    if (elapsed - lastReport < TimeSpan.FromMilliseconds(250)) continue;
                    var periodic = elapsed - lastLog >= TimeSpan.FromSeconds(1);
                    progress.Report(DownloadStatus(total, length, elapsed, periodic));
                    if (periodic) lastLog = elapsed;
                    lastReport = elapsed;
                }
                // When the server declared a length, any shortfall or excess fails the update; an
                // empty body fails even without a length.
                if (length is > 0 && length.Value != total) throw new InvalidOperationException("Prenos ni popoln.");
                if (total <= 0) throw new InvalidOperationException("Prenesena datoteka je prazna.");
                progress.Report(DownloadStatus(total, length, watch.Elapsed, true));
            }
            token.ThrowIfCancellationRequested();
            progress.Report(new TaskStatus(null, "Preverjam SHA-256 arhiva …", "Preverjam SHA-256 arhiva …", ProgressPhase.Other, null, null));
            await using (var input = File.OpenRead(zipPath))
            {
                // ToHexString yields uppercase digits, hence the case-insensitive comparison with
                // the published value.
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(input, token));
                if (!hash.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("SHA-256 se ne ujema s kontrolno vsoto paketa na Gyan.dev.");
            }

            progress.Report(new TaskStatus(null, "Razpakiram FFmpeg in FFprobe …", "Razpakiram FFmpeg in FFprobe …", ProgressPhase.Other, null, null));
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                // Backslashes are normalised so the "/bin/" suffix test works for either
                // separator; exactly one match of each tool is required.
                var candidates = archive.Entries.Where(x => x.FullName.Replace('\\', '/').EndsWith("/bin/ffmpeg.exe", StringComparison.OrdinalIgnoreCase)).ToArray();
                var probes = archive.Entries.Where(x => x.FullName.Replace('\\', '/').EndsWith("/bin/ffprobe.exe", StringComparison.OrdinalIgnoreCase)).ToArray();
                if (candidates.Length != 1 || probes.Length != 1)
                    throw new InvalidOperationException("Arhiv ne vsebuje natanko enega para FFmpeg/FFprobe.");
                candidates[0].ExtractToFile(unpackedFfmpeg);
                probes[0].ExtractToFile(unpackedFfprobe);
            }
            // The unpacked binaries are run before installation so a wrong build is rejected while
            // the existing tools are still untouched.
            var versionFfmpeg = await VersionAsync(unpackedFfmpeg, "ffmpeg", token);
            var versionFfprobe = await VersionAsync(unpackedFfprobe, "ffprobe", token);
            if (!IsSameBuild(versionFfmpeg, release.Version) || !IsSameBuild(versionFfprobe, release.Version))
                throw new InvalidOperationException("Različici v prenesenem paketu ne ustrezata pričakovani različici.");

            token.ThrowIfCancellationRequested();
            progress.Report(new TaskStatus(null, "Nameščam FFmpeg in FFprobe …", "Nameščam FFmpeg in FFprobe …", ProgressPhase.Other, null, null));
            if (hadFfmpeg || hadFfprobe)
            {
                Directory.CreateDirectory(backup);
                if (hadFfmpeg) File.Copy(Ffmpeg, Path.Combine(backup, "ffmpeg.exe"));
                if (hadFfprobe) File.Copy(Ffprobe, Path.Combine(backup, "ffprobe.exe"));
            }
            // Set before the first overwrite so that a failure partway through the two copies
            // still triggers the restore.
            replaced = true;
            File.Copy(unpackedFfmpeg, Ffmpeg, true);
            File.Copy(unpackedFfprobe, Ffprobe, true);
            progress.Report(new TaskStatus(null, "Preverjam nameščena FFmpeg in FFprobe …", "Preverjam nameščena FFmpeg in FFprobe …", ProgressPhase.Other, null, null));
            // Uses no token, so cancellation cannot interrupt the check once the installed files
            // have changed.
            var installedFF = await VersionAsync(Ffmpeg, "ffmpeg", CancellationToken.None);
            var installedFP = await VersionAsync(Ffprobe, "ffprobe", CancellationToken.None);
            if (!IsSameBuild(installedFF, release.Version) || !IsSameBuild(installedFP, release.Version))
                throw new InvalidOperationException("Preverjanje nameščenih različic ni uspelo.");
            // Confirms that the installed bytes equal the staged copies, comparing both tools.
            var installedFFmpegHash = await FileSha256Async(Ffmpeg);
            var expectedFFmpegHash = await FileSha256Async(unpackedFfmpeg);
            if (!string.Equals(installedFFmpegHash, expectedFFmpegHash, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(await FileSha256Async(Ffprobe), await FileSha256Async(unpackedFfprobe), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Kontrolni vsoti obeh nameščenih orodij se ne ujemata.");
            // Cleared only after every check passes, so a successful install is never rolled back.
            replaced = false;
            progress.Report(new TaskStatus(1, "FFmpeg in FFprobe sta pripravljena.", "FFmpeg in FFprobe sta nameščena in preverjena · " + release.Version, ProgressPhase.Other, null, null));
        }
        catch
        {
            if (replaced)
            {
                // Each tool is either restored from its backup or, if it did not exist before,
                // deleted so nothing half-installed remains.
                if (hadFfmpeg) File.Copy(Path.Combine(backup, "ffmpeg.exe"), Ffmpeg, true); else if (File.Exists(Ffmpeg)) File.Delete(Ffmpeg);
                if (hadFfprobe) File.Copy(Path.Combine(backup, "ffprobe.exe"), Ffprobe, true); else if (File.Exists(Ffprobe)) File.Delete(Ffprobe);
            }
            throw;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot mask the original exception or a
            // successful result; the backup folder is left in place.
            try { Directory.Delete(staging, true); } catch { }
        }
    }

    private static TaskStatus DownloadStatus(long received, long? length, TimeSpan elapsed, bool log)
    {
        // Progress stays null when the length is unknown or zero; otherwise the fraction is
        // clamped to 0–1 and shown floored, so 99.9 % displays as 99 %.
        double? progress = length is > 0 ? Math.Clamp((double)received / length.Value, 0, 1) : null;
        var receivedText = $"{received / 1048576.0:0.00} MiB";
        var downloadMessage = progress is { } p
            ? $"Prenos FFmpeg · {receivedText} / {length!.Value / 1048576.0:0.00} MiB · {Math.Floor(p * 100):0} %"
            : $"Prenos FFmpeg · {receivedText} · skupna velikost ni znana";
        // Rate is the average since the start. For example, 50 MiB of 100 MiB after 10 s gives
        // 5.00 MiB/s and about 10 s remaining.
        if (received > 0 && elapsed.TotalSeconds >= 0.25)
        {
            var rate = received / elapsed.TotalSeconds;
            downloadMessage += $" · {rate / 1048576.0:0.00} MiB/s";
            // The remaining-time estimate is added only when the total is known and larger than
            // what has been received, and when the estimate fits within TimeSpan.
            if (length is { } total && total > received && (total - received) / rate is { } seconds && seconds < TimeSpan.MaxValue.TotalSeconds) downloadMessage += $" · še približno {TimeSpan.FromSeconds(seconds):g}";
        }
        return new TaskStatus(progress, downloadMessage, log ? downloadMessage : null, ProgressPhase.Other, null, null);
    }

    /// <summary>
    /// Returns uppercase hex, so comparisons against it ignore case.
    /// </summary>
    private static async Task<string> FileSha256Async(string file)
    {
        await using var stream = File.OpenRead(file);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream));
    }

    /// <summary>
    /// Queries ffmpeg first and then ffprobe; either value is null if that tool is missing or
    /// unreadable.
    /// </summary>
    public async Task<(string? Ffmpeg, string? Ffprobe)> LocalVersionsAsync(CancellationToken token = default)
        => (await VersionAsync(Ffmpeg, "ffmpeg", token), await VersionAsync(Ffprobe, "ffprobe", token));
}
