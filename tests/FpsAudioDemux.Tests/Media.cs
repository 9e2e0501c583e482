using FpsAudioDemux.Services;

namespace FpsAudioDemux.Tests;

/// <summary>Test media made with ffmpeg's lavfi sources in a temporary folder.</summary>
internal sealed class Media : IDisposable
{
    internal const string Ffmpeg = "/usr/bin/ffmpeg";
    internal const string Ffprobe = "/usr/bin/ffprobe";
    internal string Folder { get; } = Directory.CreateTempSubdirectory("fps-tests-").FullName;

    internal string Path(string name) => System.IO.Path.Combine(Folder, name);

    /// <summary>Runs ffmpeg with the given arguments, writing the last one as a file in the folder.</summary>
    internal string Make(string name, params string[] arguments)
    {
        var output = Path(name);
        var (code, _, error) = ProcessRunner.CaptureAsync(Ffmpeg, ["-hide_banner", "-v", "error", "-y", .. arguments, output]).GetAwaiter().GetResult();
        Assert.True(code == 0, error);
        return output;
    }

    internal async Task<AudioSource> SourceAsync(string file, int track = 0) =>
        new(file, (await MediaProbe.ReadAsync(Ffprobe, file)).Tracks[track]);

    /// <summary>SHA-256 of the decoded float samples of one channel (or all) between two sample offsets.</summary>
    internal static async Task<string> HashAsync(string file, long start, long end, int? channel = null)
    {
        var pan = channel is { } c ? $",pan=mono|c0=c{c}" : "";
        var (code, output, error) = await ProcessRunner.CaptureAsync(Ffmpeg, ["-v", "error", "-i", file, "-af",
            $"aformat=sample_fmts=flt,atrim=start_sample={start}:end_sample={end}{pan}", "-f", "hash", "-hash", "sha256", "-"]);
        Assert.True(code == 0, error);
        return output.Trim();
    }

    public void Dispose() => Directory.Delete(Folder, true);
}

/// <summary>Keeps every report, in order, on the reporting thread.</summary>
internal sealed class Collect<T> : IProgress<T>
{
    internal List<T> Reports { get; } = [];
    public void Report(T value) { lock (Reports) Reports.Add(value); }
}

/// <summary>A clock that only moves when told to.</summary>
internal sealed class ManualClock : TimeProvider
{
    private long _ticks;
    public override long TimestampFrequency => TimeSpan.TicksPerSecond;
    public override long GetTimestamp() => _ticks;
    internal void Advance(double seconds) => _ticks += TimeSpan.FromSeconds(seconds).Ticks;
}
