/*
 * Resolves the application's folders and runs external commands. The three folder properties cache
 * their paths in static fields on first read. TempFolder and CommonRootFolder also create their
 * directory at that point, and TempFolder sits inside CommonRootFolder. The three Call methods
 * each start a process with no window and differ in what they return: captured output with the
 * exit code, the exit code alone, or nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace LicenseManager3.Logic.Helpers
{
    public static class ConsoleHelper
    {
        /// <summary>
        /// Label inside the "[ExitCode: n]" prefix that CallCmd puts before the captured output.
        /// </summary>
        public const string EXIT_CODE_MSG = "ExitCode";

        private static string _root;
        private static string _commonRoot;
        private static string _tmpDirectory;

        private const string TEMP_FOLDER = "Temp";
        public const string BINARIES_FOLDER = "Binaries";

        public static string TempFolder
        {
            get
            {
                if (string.IsNullOrEmpty(_tmpDirectory))
                {
                    _tmpDirectory = Path.Combine(CommonRootFolder, TEMP_FOLDER);
                    if (!Directory.Exists(_tmpDirectory))
                    {
                        Directory.CreateDirectory(_tmpDirectory);
                    }
                }

                return _tmpDirectory;
            }
        }

        public static string RootFolder
        {
            get
            {
                if (string.IsNullOrEmpty(_root))
                {
                    // Directory of the running executable, taken from the main module of the
                    // current process.
                    _root = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                }

                return _root;
            }
        }

        public static string CommonRootFolder
        {
            get
            {
                if (string.IsNullOrEmpty(_commonRoot))
                {
                    var appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    // Per-user folder under the local application data directory, shared by the
                    // temp folder and the log folder.
                    _commonRoot = Path.Combine(appDataFolder, "PelmenexLicenseManager3");
                    if (!Directory.Exists(_commonRoot))
                    {
                        Directory.CreateDirectory(_commonRoot);
                    }
                }

                return _commonRoot;
            }
        }

        /// <summary>
        /// Example of the quoting below: args a b, c and "d e" join as "a b" c "d e". An argument
        /// that already starts with a quote is passed as it is.
        /// </summary>
        public static string CallCmd(string command, params string[] args)
        {
            //encapsulate spaces, unless already encapsulated
            var parms = string.Join(" ", args.Select(it => !it.Contains(" ") || it.StartsWith("\"") ? it : "\"" + it + "\""));


            // The working directory is the command's own folder, resolved against the current
            // directory when the command is a bare or relative name. Redirecting the streams
            // requires UseShellExecute false.
            var startInfo = new ProcessStartInfo(command, parms)
            {
                WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(command)),
                CreateNoWindow = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };

            using var process = Process.Start(startInfo);
            //both streams are read while waiting, so a full pipe can't block the process
            var errorReading = process.StandardError.ReadToEndAsync();
            var outputReading = process.StandardOutput.ReadToEndAsync();
            //waiting forever is risky because the script may deadlock
            if (process.WaitForExit(60000))
            {
                var error = errorReading.Result;
                var output = outputReading.Result;
                // Example: exit code 2 with output "ok" and error "warn" gives "[ExitCode:
                // 2]okwarn"; output and error are joined with no separator.
                return $"[{EXIT_CODE_MSG}: {process.ExitCode}]{output}{error}";
            }

            try
            {
                process.Kill();
            }
            catch (Exception)
            {
            }

            return "[ExitCode: -1] Timeout!";
        }

        public static int CallCmdForExitCode(string command, params string[] args)
        {
            // Arguments are joined unquoted, unlike in the other two Call methods, so an argument
            // containing spaces arrives as several.
            var parms = string.Join(" ", args);
            var startInfo = new ProcessStartInfo(command, parms);
            startInfo.WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(command));
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            using (var process = Process.Start(startInfo))
            {

                //waiting forever is risky because the script may deadlock
                if (process.WaitForExit(60000))
                {
                    return process.ExitCode;
                }

                try
                {
                    process.Kill();
                }
                catch (Exception)
                {
                }


                // -1 stands for a timeout, so it cannot be told apart from a process that itself
                // exits with -1.
                return -1;
            }
        }

        public static void CallSimpleCmd(string command, params string[] args)
        {
            //encapsulate spaces
            var quotedArgs = new List<string>();
            foreach (var str in args)
            {
                //if already encapsulated or contains no spaces
                if (!str.Contains((" ")) || str.StartsWith("\""))
                {
                    quotedArgs.Add(str);
                }
                else
                {
                    quotedArgs.Add("\"" + str + "\"");
                }
            }

            args = quotedArgs.ToArray();
            var parms = string.Join(" ", args);
            var startInfo = new ProcessStartInfo(command, parms)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
            };

            using var process = Process.Start(startInfo);
            // Waits at most 60000 * 60 ms, one hour, then returns without killing the process or
            // reading its exit code.
            process.WaitForExit(60000 * 60);
        }
    }
}
