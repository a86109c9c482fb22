/*
 * Runs an external program and returns its standard output as one string, with standard error
 * appended when asked. Execute and ExecuteShell build a ProcessStartInfo for
 * ExecuteWithProcStartInfo, while ExecuteWithStdErr passes each argument separately and always
 * appends stderr. Each path reads stdout synchronously to its end and reads stderr asynchronously
 * into a local string. A ManualResetEvent is set when stderr ends.
 */
using System.Diagnostics;

namespace Shared.Utility;

public static class ConsoleExecutor
{
    public static string Execute(string shellExecutor, string arguments, bool ignoreStdErr = false, bool collectStdErr = false)
    {
        var procStartInfo = new ProcessStartInfo(shellExecutor, arguments)
        {
            RedirectStandardError = ignoreStdErr || collectStdErr,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        return ExecuteWithProcStartInfo(procStartInfo, collectStdErr);
    }

    public static string ExecuteWithProcStartInfo(ProcessStartInfo procStartInfo, bool collectStdErr = false)
    {
        using var process = new Process();
        process.StartInfo = procStartInfo;

        ManualResetEvent stderrDone = new ManualResetEvent(false);
        string stderr = "";
        if (procStartInfo.RedirectStandardError) {
            process.ErrorDataReceived += (_, e) => {
                // Null Data marks the end of stderr; setting the event lets the caller wait until
                // every line has been added.
                if (e.Data == null) {
                    stderrDone.Set();
                    return;
                }

                stderr += e.Data;
                stderr += Environment.NewLine;
            };
        }

        process.Start();

        if (procStartInfo.RedirectStandardError) {
            process.BeginErrorReadLine();
        }
        // TrimEnd strips every trailing '\r' and '\n', so "a\r\n\r\n" becomes "a".
        var output = process.StandardOutput.ReadToEnd().TrimEnd(Environment.NewLine.ToCharArray());

        // On a timeout only a warning is logged; the stdout already read is still returned.
        var success = process.WaitForExit(10 * 1000);
        if (!success)
        {
            Debug.Log.Warn($"'{procStartInfo.FileName}' failed to complete in 10s");
        }

        if (collectStdErr)
        {
            // Waits up to 5 s for the end of stderr, then appends it right after stdout with no
            // separator.
            stderrDone.WaitOne(TimeSpan.FromSeconds(5));
            output += stderr.TrimEnd(Environment.NewLine.ToCharArray());
        }

        if (procStartInfo.RedirectStandardOutput && !procStartInfo.UseShellExecute)
        {
            process.StandardOutput.Close();
        }
        return output;
    }

    public static string ExecuteWithStdErr(string shellExecutor, IEnumerable<string> argumentList)
    {
        var procStartInfo = new ProcessStartInfo(shellExecutor)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        ManualResetEvent stderrDone = new ManualResetEvent(false);
        foreach (var arg in argumentList)
        {
            procStartInfo.ArgumentList.Add(arg);
        }

        using var process = new Process{StartInfo = procStartInfo};

        string stderr = "";
        process.ErrorDataReceived += (_, e) => {
            if (e.Data == null) {
                stderrDone.Set();
                return;
            }

            stderr += e.Data;
            stderr += Environment.NewLine;
        };

        process.Start();
        process.BeginErrorReadLine();

        var output = process.StandardOutput.ReadToEnd().TrimEnd(Environment.NewLine.ToCharArray());

        var success = process.WaitForExit(10 * 1000);
        if (!success)
        {
            Debug.Log.Warn($"'{procStartInfo.FileName}' failed to complete in 10s");
        }

        if (procStartInfo.RedirectStandardOutput && !procStartInfo.UseShellExecute)
        {
            stderrDone.WaitOne(TimeSpan.FromSeconds(5));
            process.StandardOutput.Close();
        }
        return output + stderr.TrimEnd(Environment.NewLine.ToCharArray());
    }

    public static string ExecuteShell(string arguments, bool ignoreStdErr = false, bool collectStdErr = false)
    {
        var shellExecutor = "/bin/sh";
        var shellArgsPrefix = "-c";
        if (Debug.PlatformInformation.DetectOs() == Debug.OperatingSystem.Windows)
        {
            shellExecutor = "cmd.exe";
            shellArgsPrefix = "/C";
        }
        // For example "ls -l" becomes -c "ls -l" under /bin/sh, or /C "ls -l" under cmd.exe on
        // Windows.
        var shellArguments = $"{shellArgsPrefix} \"{arguments}\"";
        return Execute(shellExecutor, shellArguments, ignoreStdErr, collectStdErr);
    }
}
