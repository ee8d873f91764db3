/*
 * Runs the external sox executable on audio held in memory. The input bytes are written to a
 * uniquely named file in the temp folder, sox is called with arguments built for that input/output
 * file pair, and the output file is read back. Temp files are deleted in a finally block whether
 * or not sox succeeded. ChangeAudio turns rate and pitch into sox effect arguments through
 * SoxSettings, while AddWatermarkMusic mixes a fixed music file into the input and trims the
 * result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using LicenseManager3.Logic.Infrastructure;
using LicenseManager3.Logic.Helpers;

using static LicenseManager3.Logic.Helpers.ConsoleHelper;

namespace LicenseManager3.Logic.Entities
{
    public static class SoxWrapper
    {
        private static string _soxPath = null;
        public static ILogging Log { get; set; } = LogManager.Instance;

        /// <summary>
        /// Lazily resolves sox.exe under the Sox folder of the root folder and caches the path. A
        /// null or empty cached value is recomputed on the next read.
        /// </summary>
        private static string SoxPath
        {
            get
            {
                if (string.IsNullOrEmpty(_soxPath))
                {
                    _soxPath = System.IO.Path.Combine(ConsoleHelper.RootFolder, "Sox", "sox.exe");
                }
                return _soxPath;
            }
        }

        public static MemoryStream ChangeAudio(MemoryStream wav, int rate, int pitch)
        {
            var soxSettings = new SoxSettings { Rate = rate, Pitch = pitch };

            // Bass and treble stay zero in these settings, so their offsets still produce bass -6
            // and treble +6. With rate 0 and pitch 0 the effects become pitch 0 and tempo 1.2.
            return ConvertBySox(wav, (inputFile, outputFile) => $"\"{inputFile}\" \"{outputFile}\" pitch {soxSettings.PitchReal} tempo {soxSettings.RateReal} bass {soxSettings.BassReal} treble {soxSettings.TrebleReal}", ".wav");
        }

        private static MemoryStream ConvertBySox(MemoryStream data, Func<string, string, string> argsCreator, string extension = ".wav")
        {
            byte[] res = null;
            string tempFileName = Guid.NewGuid().ToString() + ".wav";
            var tmpInput = Path.Combine(ConsoleHelper.TempFolder, tempFileName);
            var tmpOutput = Path.Combine(ConsoleHelper.TempFolder, "out-" + tempFileName);
            try
            {
                File.WriteAllBytes(tmpInput, data.ToArray());
                var soxArgs = argsCreator(tmpInput, tmpOutput);



                // The built argument string is split on single spaces into separate arguments
                // before the call.
                var items = soxArgs.Split(' ');

                var output = ConsoleHelper.CallCmd(SoxPath, items);

                // Success is judged only by whether sox created the output file, and the console
                // output is kept for the error log. On failure res stays null, so the method
                // returns null.
                if (File.Exists(tmpOutput))
                {
                    res = File.ReadAllBytes(tmpOutput);
                }
                else
                {
                    Log.LogError("Sox problems", $"Unable to prepare file. {Environment.NewLine}Command line: {SoxPath} {soxArgs}. {Environment.NewLine} Output: {output} ");
                }
            }
            finally
            {
                // Cleanup errors are logged as info and swallowed, so they cannot replace the
                // result or an exception thrown from the try block.
                try
                {
                    if (File.Exists(tmpInput)) File.Delete(tmpInput);
                    if (File.Exists(tmpOutput)) File.Delete(tmpOutput);
                }
                catch (Exception ex)
                {
                    Log.LogInfo("Unable to delete tmp files after sox conversion", ex.Message);
                }
            }
            return res == null ? null : new MemoryStream(res);
        }

        public static byte[] AddWatermarkMusic(byte[] data, int duration)
        {
            byte[] res = null;

            var tmpFileIn = Path.Combine(ConsoleHelper.TempFolder, Guid.NewGuid().ToString() + ".wav");
            var tmpFileOut = Path.Combine(ConsoleHelper.TempFolder, Guid.NewGuid().ToString() + ".wav");
            var musicFile = Path.Combine(ConsoleHelper.RootFolder, "Sox", "watermark.wav");
            try
            {
                File.WriteAllBytes(tmpFileIn, data);
                // With -m sox mixes the input with the music file, and trim 0 duration keeps only
                // the first duration seconds of the mix.
                List<string> args = new List<string>() { "-m", tmpFileIn, musicFile, tmpFileOut, "trim", "0", duration.ToString() };
                ConsoleHelper.CallSimpleCmd(SoxPath, args.ToArray());
                if (File.Exists(tmpFileOut))
                {
                    res = File.ReadAllBytes(tmpFileOut);
                }
                else
                {
                    Log.LogError("Sox watermark problems", String.Join(" ", args));
                }
            }
            finally
            {
                // Unlike ConvertBySox, deletion failures here are not caught and reach the caller.
                if (File.Exists(tmpFileIn)) File.Delete(tmpFileIn);
                if (File.Exists(tmpFileOut)) File.Delete(tmpFileOut);
            }
            // Null when sox produced no output file.
            return res;
        }
    }
}
