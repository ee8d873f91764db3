/*
 * Opens a URL in a browser by trying, in turn, the open command registered under each of two fixed
 * class keys and then the shell's default handler for the URL. StartChrome drives the chain:
 * TryStartByShellCommand returns success as a bool, so each fallback runs only when the previous
 * step failed. Every failure is logged instead of thrown.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using LicenseManager3.Logic.Infrastructure;
using Microsoft.Win32;

namespace LicenseManager3.Logic.Helpers
{
    public static class BrowserHelper
    {
        private const string CHROME_COMMAND_KEY = @"HKEY_CLASSES_ROOT\ChromeHTML\shell\open\command";
        private const string EDGE_COMMAND_KEY = @"HKEY_CLASSES_ROOT\MSEdgeHTM\shell\open\command";
        //"file.exe" -switch1body -switch2:"body"
        private const string SHELL_COMMAND_PATTERN = @"^""(?<fileName>.*?)""(?<args>.*?)$";

        public static void StartChrome(string url)
        {
            var result = TryStartByShellCommand(CHROME_COMMAND_KEY, "Chrome", url);
            if (!result)
            {
                result = TryStartByShellCommand(EDGE_COMMAND_KEY, "Edge", url);
            }

            if (!result)
            {
                StartDefaultBrowser(url);
            }
        }

        private static bool TryStartByShellCommand(string commandRegistryKey, string browserName, string url)
        {
            var result = false;
            try
            {
                // Reads the key's default (unnamed) value; a missing key or value gives null,
                // which is logged as not installed.
                var shellCommand = Registry.GetValue(commandRegistryKey, string.Empty, null) as string;
                if (string.IsNullOrEmpty(shellCommand))
                {
                    LogManager.Instance.LogInfo($"{browserName} is not installed", commandRegistryKey);
                }
                else
                {
                    // The %1 placeholder is replaced by the URL before matching. The pattern takes
                    // the first quoted run as fileName and everything after its closing quote,
                    // leading space included, as args. For example, "C:\B\b.exe" --new %1 yields
                    // C:\B\b.exe and " --new <url>". A command whose executable is not quoted does
                    // not match.
                    var match = Regex.Match(shellCommand.Replace("%1", url), SHELL_COMMAND_PATTERN);
                    if (match.Success)
                    {
                        Process.Start(match.Groups["fileName"].Value, match.Groups["args"].Value);
                        result = true;
                    }
                    else
                    {
                        LogManager.Instance.LogError($"Unable to parse {browserName} command", shellCommand);
                    }
                }
            }
            catch (System.Exception ex)
            {
                LogManager.Instance.LogError($"Unable to start {browserName}", ex);
            }

            return result;
        }

        public static void StartDefaultBrowser(string url)
        {
            try
            {
                // UseShellExecute true lets the shell open the URL with its registered handler,
                // since .NET Core defaults it to false.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (System.Exception ex)
            {
                LogManager.Instance.LogError("Unable to start default browser", $"Url: {url}, error: {ex.Message}");
            }
        }
    }
}
