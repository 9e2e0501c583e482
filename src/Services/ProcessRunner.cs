/*
 * Starts an external program without a shell or window, passing each argument separately and
 * decoding stdout and stderr as UTF-8, then returns the exit code and both outputs. Cancellation
 * kills the whole process tree.
 */
using System.Diagnostics;
using System.Text;

namespace FpsAudioDemux.Services;

public static class ProcessRunner
{
    public static async Task<(int Code,string Output,string Error)> CaptureAsync(string executable,IEnumerable<string> arguments,CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var proc=NewProcess(executable,arguments);
        if(!proc.Start()) throw new IOException("Ni mogoče zagnati: "+executable);
        // The handler is registered only after Start succeeds. Any exception from Kill, such as
        // the process exiting in between, is swallowed.
        using var registration=cancellationToken.Register(() => { try { if(!proc.HasExited) proc.Kill(true); } catch { } });
        // Both pipes are read at once, before waiting, so a full buffer can't stall the child.
        var outputTask=proc.StandardOutput.ReadToEndAsync();
        var errorTask=proc.StandardError.ReadToEndAsync();
        await proc.WaitForExitAsync();
        var ioResults=await Task.WhenAll(outputTask,errorTask);
        // A cancelled run throws here instead of returning the killed process's partial output.
        cancellationToken.ThrowIfCancellationRequested();
        return (proc.ExitCode, ioResults[0], ioResults[1]);
    }
    public static Process NewProcess(string executable,IEnumerable<string> arguments)
    {
        var si=new ProcessStartInfo(executable){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};
        foreach(var a in arguments) si.ArgumentList.Add(a);
        // The process is returned unstarted, and the caller owns its disposal.
        return new(){StartInfo=si};
    }
}
