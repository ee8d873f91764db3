/*
 * Stand-in for Windows speech synthesis (SAPI through System.Speech), whose calls work on Windows
 * only. It holds only the members that 001 VoiceTest calls and does the real work by handing on to
 * espeak-ng: the installed voices are espeak-ng's voices (espeak-ng --voices), and speaking writes
 * espeak-ng's WAV for the text into the stream given to SetOutputToWaveStream.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace System.Speech.Synthesis
{
    public class SpeechSynthesizer
    {
        private const string ESPEAK = "espeak-ng";

        private VoiceInfo _voice;
        /// <summary>
        /// System.Speech speaks to the default audio device until an output is set; this stub
        /// discards the audio into Stream.Null instead.
        /// </summary>
        private Stream _output = Stream.Null;

        public event EventHandler<SpeakCompletedEventArgs> SpeakCompleted;

        /// <summary>
        /// espeak-ng --voices prints a header, then a voice a line: priority, language, age/gender,
        /// name, file and other languages, split by spaces.
        /// </summary>
        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            var startInfo = new ProcessStartInfo(ESPEAK, "--voices") { RedirectStandardOutput = true, UseShellExecute = false };
            using var process = Process.Start(startInfo);
            var voices = new List<InstalledVoice>();
            foreach (var line in process.StandardOutput.ReadToEnd().Split('\n').Skip(1))
            {
                var columns = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (columns.Length >= 5)
                {
                    voices.Add(new InstalledVoice(new VoiceInfo(columns[3], columns[4])));
                }
            }
            process.WaitForExit();
            return voices.AsReadOnly();
        }

        public void SelectVoice(string name)
        {
            _voice = GetInstalledVoices().Select(it => it.VoiceInfo).FirstOrDefault(it => it.Name == name)
                ?? throw new ArgumentException($"No installed voice is named [{name}]", nameof(name));
        }

        public void SetOutputToWaveStream(Stream audioDestination)
        {
            _output = audioDestination;
        }

        public Prompt SpeakAsync(string textToSpeak)
        {
            var wavFile = Path.GetTempFileName();
            var startInfo = new ProcessStartInfo(ESPEAK) { UseShellExecute = false };
            if (_voice != null)
            {
                startInfo.ArgumentList.Add("-v");
                startInfo.ArgumentList.Add(_voice.File);
            }
            startInfo.ArgumentList.Add("-w");
            startInfo.ArgumentList.Add(wavFile);
            startInfo.ArgumentList.Add(textToSpeak);

            var prompt = new Prompt(Process.Start(startInfo));
            // Each call starts its own espeak-ng process at once, while System.Speech queues
            // SpeakAsync prompts and speaks them one after another.
            var output = _output;
            Task.Run(async () =>
            {
                Exception error = null;
                try
                {
                    await prompt.Speaking.WaitForExitAsync();
                    if (!prompt.IsCancelled)
                    {
                        if (prompt.Speaking.ExitCode != 0)
                        {
                            throw new InvalidOperationException($"{ESPEAK} exited with {prompt.Speaking.ExitCode}");
                        }
                        await using var wav = File.OpenRead(wavFile);
                        await wav.CopyToAsync(output);
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                finally
                {
                    File.Delete(wavFile);
                }
                SpeakCompleted?.Invoke(this, new SpeakCompletedEventArgs(error, prompt.IsCancelled));
            });
            return prompt;
        }

        public void SpeakAsyncCancel(Prompt prompt)
        {
            prompt.IsCancelled = true;
            try
            {
                prompt.Speaking.Kill();
            }
            catch (InvalidOperationException)
            {
                // already done
            }
        }
    }

    public class Prompt
    {
        internal Process Speaking { get; }
        internal bool IsCancelled { get; set; }

        internal Prompt(Process speaking)
        {
            Speaking = speaking;
        }
    }

    public class SpeakCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal SpeakCompletedEventArgs(Exception error, bool cancelled) : base(error, cancelled, null)
        {
        }
    }

    public class InstalledVoice
    {
        public VoiceInfo VoiceInfo { get; }

        internal InstalledVoice(VoiceInfo voiceInfo)
        {
            VoiceInfo = voiceInfo;
        }
    }

    public class VoiceInfo
    {
        public string Name { get; }
        internal string File { get; }

        internal VoiceInfo(string name, string file)
        {
            Name = name;
            File = file;
        }
    }
}
