// Runs the command-line tools that the stand-ins hand their work to.
using System.Diagnostics;

namespace Stubs;

internal static class Tool
{
    /// <summary>The tool's standard output; its error output is read and dropped so it cannot fill up.</summary>
    public static string Output(string tool, string arguments, CancellationToken token = default)
    {
        using var process = Process.Start(new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        using var kill = token.Register(process.Kill);
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        token.ThrowIfCancellationRequested();
        return output;
    }
}
