/*
 * Console check that a named speech voice works: it speaks a fixed digit string into an in-memory
 * WAV stream and saves the result under the user's local application data folder. Main waits on a
 * shared event that the completion handler sets, because speaking runs asynchronously. Each
 * failure returns its own negative code, and success returns 0. After each save, older WAV files
 * beyond a fixed limit are deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Speech.Synthesis;
using System.Threading;

namespace VoiceTest
{
    class Program
    {
        /// <summary>
        /// Set only by Synth_SpeakCompleted and never reset, so each run supports a single wait.
        /// </summary>
        static ManualResetEvent _isAudioGenerated = new ManualResetEvent(false);
        const int MAX_KEPT_RESULTS = 20;

        static string ResultFolder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PelmenexLicenseManager3",
                    "VoiceTest");
            }
        }

        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: LicenseManager2.VoiceTest <voiceNameForSapi>");
                return -1;
            }
            string voice = args[0];

            byte[] wavBytes;
            try
            {
                Console.WriteLine($"Generating audio for: [{voice}]");

                var synth = new SpeechSynthesizer();

                // Installed voice names are printed first, so a rejected name can be compared with
                // what is available.
                foreach (var singleInstalledVoice in synth.GetInstalledVoices())
                {
                    Console.WriteLine(singleInstalledVoice.VoiceInfo.Name);
                }

                // If no installed voice matches, this throws and Main returns -2 from the catch.
                synth.SelectVoice(voice);
                var ms = new MemoryStream();
                synth.SetOutputToWaveStream(ms);
                // The handler is attached before SpeakAsync starts, so the completion signal
                // cannot be missed.
                synth.SpeakCompleted += new EventHandler<SpeakCompletedEventArgs>(Synth_SpeakCompleted);
                var prompt = synth.SpeakAsync("123456");
                // Waits at most 30000 ms (30 s); on timeout the pending prompt is cancelled and -5
                // is returned.
                if (!_isAudioGenerated.WaitOne(30000))
                {
                    synth.SpeakAsyncCancel(prompt);
                    Console.WriteLine("Speak timeout");
                    return -5;
                }

                // Output of 1024 bytes or fewer is treated as a failed synthesis.
                if (ms.Length <= 1024)
                {
                    Console.WriteLine($"Too small audio: {ms.Length} bytes");
                    return -3;
                }
                wavBytes = ms.ToArray();
                Console.WriteLine($"Audio generated. Length: {wavBytes.Length} bytes");
            }
            catch (Exception exc)
            {
                Console.WriteLine("Unable to generate: " + exc.Message);
                return -2;
            }

            return SaveResult(voice, wavBytes);
        }

        /// <summary>
        /// Returns 0 after writing and pruning, or -4 if any step throws.
        /// </summary>
        static int SaveResult(string voiceName, byte[] audio)
        {
            try
            {
                Directory.CreateDirectory(ResultFolder);
                // The name is the local time then the sanitized voice, e.g. voice "a b" gives
                // "yyyyMMdd-HHmmss_a_b.wav".
                var output = Path.Combine(
                    ResultFolder,
                    string.Format(
                        "{0:yyyyMMdd-HHmmss}_{1}.wav",
                        DateTime.Now,
                        ToFileName(voiceName)));
                File.WriteAllBytes(output, audio);
                Console.WriteLine("Saved: " + output);

                // Pruning runs after the write, so the new file counts among the kept results.
                RemoveOldResults();
                return 0;
            }
            catch (Exception exc)
            {
                Console.WriteLine("Audio generated, but could not be saved: " + exc.Message);
                return -4;
            }
        }

        /// <summary>
        /// Avoids filling the End User's hard drive with try-error wav files.
        /// </summary>
        static void RemoveOldResults()
        {
            // Names begin with the timestamp, so descending name order puts the newest first and
            // Skip keeps the 20 newest. ToArray builds the list before any file is deleted.
            foreach (var toDelete in
                Directory.GetFiles(ResultFolder, "*.wav")
                    .OrderByDescending(it => Path.GetFileName(it))
                    .Skip(MAX_KEPT_RESULTS)
                    .ToArray())
            {
                try
                {
                    // A failed delete is ignored, so the remaining files are still processed.
                    File.Delete(toDelete);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Each invalid file-name character and each space becomes '_'.
        /// </summary>
        static string ToFileName(string voiceName)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string(
                voiceName.Select(it => invalid.Contains(it) || it == ' ' ? '_' : it).ToArray());
        }

        private static void Synth_SpeakCompleted(object sender, SpeakCompletedEventArgs e)
        {
            _isAudioGenerated.Set();
        }
    }
}
