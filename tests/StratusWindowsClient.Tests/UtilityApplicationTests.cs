/*
 * Runs the program's utility mode twice. First it runs in process with no option, checking the
 * return value and the log. Then it runs as a child process inside a terminal, to see an RDP link
 * rejected.
 */
using System.Diagnostics;
using Stratus.WindowsClient;
using Stratus.WindowsClient.Resources;

namespace StratusWindowsClient.Tests;

public class UtilityApplicationTests
{
    [Fact]
    public void NoOptionReturnsMinusOne()
    {
        Assert.Equal(-1, Program.Main(["utility"]));
        // The utility log under the program's logs folder records why nothing ran.
        Assert.Contains("No valid utility option found.", File.ReadAllText(Path.Combine(ProgramPaths.GetLogsPath(), "utility.log")));
    }

    /// <summary>
    /// A failing action waits for a key, which needs a terminal: the program runs under script(1).
    /// </summary>
    [Fact]
    public void InvalidRdpUriPrintsNoValidParametersAndReturnsMinusOne()
    {
        // The child reads its system root from the systemroot variable, and an empty mstsc.exe is
        // written under that root before the run.
        var systemRoot = Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")!, "systemroot")).FullName + "/";
        File.WriteAllText(systemRoot + @"\system32\mstsc.exe", "");
        var program = Path.Combine(AppContext.BaseDirectory, "StratusWindowsClient");
        // script -qec runs the command quietly in a pseudo-terminal and passes on the child's exit
        // code. The script's own typescript goes to /dev/null.
        var startInfo = new ProcessStartInfo("script", ["-qec", $"{program} utility -r http://nohost", "/dev/null"])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            Environment = { ["systemroot"] = systemRoot }
        };

        using var process = Process.Start(startInfo)!;
        // The x answers the key prompt, and closing the input ends it.
        process.StandardInput.Write("x");
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        Assert.Contains("No valid parameters", output);
        Assert.Contains("Press any key to exit...", output);
        // The -1 from Main shows up as 255, because a process exit status keeps only the low eight
        // bits.
        Assert.Equal(255, process.ExitCode);
    }
}
