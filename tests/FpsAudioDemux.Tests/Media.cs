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

    public void Dispose() => Directory.Delete(Folder, true);
}
