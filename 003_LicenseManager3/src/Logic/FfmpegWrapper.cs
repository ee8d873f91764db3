/*
 * Converts audio bytes by writing them to a temporary file, running the ffmpeg.exe under the
 * binaries folder on it, and reading the output file back. The arguments depend on the target
 * encoding and the optional sample rate. When no argument set applies, the input bytes are
 * returned unchanged and ffmpeg is not run. Both temporary files are deleted whatever the outcome.
 */
using System;
using System.IO;
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Helpers;

namespace LicenseManager3.Logic
{
    public static class FfmpegWrapper
    {
        public static byte[] ConvertByFfmpeg(byte[] wav, EncodingType sourceEncoding, EncodingType targetEncoding,
            int? sampling)
        {
            var tempPath = ConsoleHelper.TempFolder;
            // GUID names keep concurrent conversions from sharing files; the extension is the
            // lower-cased enum name, e.g. Mp3 gives ".mp3".
            var source = Path.Combine(tempPath, Guid.NewGuid() + "." + sourceEncoding.ToString().ToLower());
            var target = Path.Combine(tempPath, Guid.NewGuid() + "." + targetEncoding.ToString().ToLower());
            byte[] result = null;
            try
            {
                string[] arguments = null;
                // Mp3 always uses libmp3lame at quality 0, and with a sampling rate the output is
                // also resampled to one channel. Example: sampling 22050 gives -i source -ar 22050
                // -ac 1 -acodec libmp3lame -q:a 0 target.
                if (targetEncoding == EncodingType.Mp3)
                {
                    if (sampling == null)
                    {
                        arguments = new string[]
                            {"-i", source, "-acodec", "libmp3lame", "-q:a", "0", target};
                    }
                    else
                    {
                        arguments = new string[]
                            {"-i", source, "-ar", sampling.Value.ToString(), "-ac", "1", "-acodec", "libmp3lame", "-q:a", "0", target};
                    }
                }
                else if (targetEncoding == EncodingType.Wav)
                {
                    if (sampling != null)
                    {
                        arguments = new string[] { "-i", source, "-ar", sampling.Value.ToString(), target };
                    }
                    else
                    {
                        arguments = new string[] { "-i", source, target };
                    }
                }
                else if (sampling != null)
                {
                    // Any other target is converted only when a rate is given, and is resampled to
                    // mono; with no rate, arguments stays null.
                    arguments = new[] { "-i", source, "-ar", sampling.ToString(), "-ac", "1", target };
                }
                if (arguments != null)
                {
                    File.WriteAllBytes(source, wav);

                    var resultConvertToMp3 =
                        ConsoleHelper.CallCmd(Path.Combine(ConsoleHelper.RootFolder, ConsoleHelper.BINARIES_FOLDER, "ffmpeg", "ffmpeg.exe"), arguments);
                    // Success is judged by whether the target file exists, not by the command
                    // result; that result is only added to the exception text.
                    if (!File.Exists(target))
                    {
                        throw new Exception("Unable to convert to mp3. " + resultConvertToMp3);
                    }
                    result = File.ReadAllBytes(target);
                }
                else
                {
                    // No conversion was chosen, so the caller gets the same array back.
                    result = wav;
                }
            }
            finally
            {
                // Runs even when the write, ffmpeg or the read throws, so no temporary audio files
                // are left behind.
                if (File.Exists(source))
                {
                    File.Delete(source);
                }

                if (File.Exists(target))
                {
                    File.Delete(target);
                }
            }
            return result;
        }
    }
}
