using System.Diagnostics;

namespace Program.Tests.Support;

/// <summary>
/// Runs a console program of the solution as its users run it, from its build output.
/// </summary>
public static class BuiltProgram
{
    public record Result(int ExitCode, string Output);

    public static Result Run(string projectFolder, string assemblyName, IDictionary<string, string> environment, params string[] args)
    {
        // tests/Program.Tests/bin/<Configuration>/<framework>/
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        string configuration = output.Parent!.Name;
        string root = output.Parent.Parent!.Parent!.Parent!.Parent!.FullName;
        string dll = Path.Combine(root, projectFolder, "src", "bin", configuration, "net10.0", assemblyName + ".dll");

        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        startInfo.ArgumentList.Add(dll);
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);
        foreach (var variable in environment)
            startInfo.Environment[variable.Key] = variable.Value;

        using var process = Process.Start(startInfo)!;
        string text = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(60000))
        {
            process.Kill();
            throw new TimeoutException($"{assemblyName} did not end");
        }
        return new Result(process.ExitCode, text);
    }

    /// <summary>
    /// The exit code as the system hands it on: off Windows only its low byte.
    /// </summary>
    public static int ExitCode(int code) => OperatingSystem.IsWindows() ? code : code & 0xFF;
}
