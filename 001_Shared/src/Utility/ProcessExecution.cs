/*
 * Launches external programs. OpenUrl hands a URL, or a browser path with the URL and extra
 * arguments, to the operating system shell and reports whether Process.Start returned a process.
 * RunProcessAndGetOutput reads both output streams asynchronously into StringBuilders and uses a
 * CountdownEvent of 2 to wait for both to end. It returns the trimmed stdout whatever the exit
 * code, while a run that outlasts the timeout is killed and gives null.
 */
using Shared.Debug;
using System.Diagnostics;
using System.Text;

namespace Shared.Utility;

public static class ProcessExecution
{
    /// <summary>
    /// With UseShellExecute the URL is opened by the system's default handler. The method returns
    /// false if Start returns no process or the program cannot be started, so callers can fall back.
    /// </summary>
    public static bool OpenUrl(string url)
    {
        // Only Win32Exception, raised when the target cannot be started, is caught; other
        // exceptions reach the caller.
        try
        {
            var procStartInfo = new ProcessStartInfo
            {
                FileName = url,
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                UseShellExecute = true,
                ErrorDialog = true,
            };
            return Process.Start(procStartInfo) != null;
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            Log.Error($"Something went wrong when launching URL '{url}' with message '{e.Message}'");
            return false;
        }
    }
    public static bool OpenUrl(string browserPath, string url, params string[] arguments)
    {
        try
        {
            var procStartInfo = new ProcessStartInfo
            {
                FileName = browserPath,
                ArgumentList = { url },
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                UseShellExecute = true,
                ErrorDialog = true,
            };
            foreach (var argument in arguments)
            {
                procStartInfo.ArgumentList.Add(argument);
            }

            return Process.Start(procStartInfo) != null;
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            Log.Error($"Something went wrong when launching URL '{string.Join(" ", arguments)}' with message '{e.Message}'");
            return false;
        }
    }

    public static string? RunProcessAndGetOutput(string path, string args, ProcessStartInfo? processInfo = null, int timeout = 5000, bool onlyLogError = false)
    {
        var timer = new Stopwatch();
        timer.Start();

        // A supplied ProcessStartInfo keeps its file and arguments, but its redirection, shell and
        // window settings are overwritten below; path and args then appear only in log lines.
        processInfo ??= new ProcessStartInfo(path, args);

        processInfo.RedirectStandardOutput = true;
        processInfo.RedirectStandardError = true;
        processInfo.UseShellExecute = false;
        processInfo.CreateNoWindow = true;

        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        using (var process = new Process { StartInfo = processInfo })
        {
            // Each handler signals once, on the null Data that ends its stream, so the count
            // reaches zero only after both streams close.
            var countdownEvent = new CountdownEvent(2);
            process.OutputDataReceived += (_, e) => {
                if (e.Data == null)
                {
                    countdownEvent.Signal();
                }
                else
                {
                    // Handlers run off the calling thread, so each buffer is locked on append and
                    // on read.
                    lock (stdout) stdout.AppendLine(e.Data);
                }
            };
            process.ErrorDataReceived += (_, e) => {
                if (e.Data == null)
                {
                    countdownEvent.Signal();
                }
                else
                {
                    lock (stderr) stderr.AppendLine(e.Data);
                }
            };

            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (process.WaitForExit(timeout))
            {
                // Waits up to half the timeout for both streams to end, so 5000 ms allows 2500 ms.
                // A stream still open then (held by a child process) may go on appending, so the
                // text is taken under its lock.
                countdownEvent.Wait(timeout/2);
                timer.Stop();
                string stdoutString, stderrString;
                lock (stdout) stdoutString = stdout.ToString().Trim();
                lock (stderr) stderrString = stderr.ToString().Trim();
                // Newlines become a literal \n to keep the log on one line. Output over 100
                // characters is cut, so 250 characters log as the first 100 plus "...[250]".
                var stdoutLog = stdoutString.Replace(Environment.NewLine, "\\n").Trim();
                Log.Debug($"Full stdout: {stdoutLog}");
                if (stdoutLog.Length > 100)
                {
                    var stdoutLength = stdoutLog.Length;
                    stdoutLog = $"{stdoutLog[..100]}...[{stdoutLength}]";
                }
                // onlyLogError drops stdout from the Info line; the full stdout was still logged
                // at Debug level.
                if (!onlyLogError)
                {
                    Log.Info($"'{path} {args}' finished with return code {process.ExitCode}. " +
                                $"stdout: \"{stdoutLog}\", " +
                                $"stderr: \"{stderrString}\", " +
                                $"elapsed: {timer.Elapsed.TotalMilliseconds}ms");
                }
                else
                {
                    Log.Info($"'{path} {args}' finished with return code {process.ExitCode}. " +
                                $"stderr: \"{stderrString}\", " +
                                $"elapsed: {timer.Elapsed.TotalMilliseconds}ms");
                }

                return stdoutString;
            }
            timer.Stop();

            Log.Warn($"Process '{path} {args}' took longer ({timer.Elapsed.TotalMilliseconds}ms) than the timeout of {timeout} milliseconds. Killing it.");
            try
            {
                // A failed kill is only logged; null is returned either way.
                process.Kill();
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to kill process '{path}'. {e.Message}");
            }
        }

        // A timed-out run gives null, unlike a run that printed nothing, which returns an empty
        // string.
        return null;
    }
}
